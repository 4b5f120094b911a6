using System.Runtime.InteropServices;

namespace DravoRia.Platform;

/// <summary>
/// 지금 PC 를 쓰는 사람이 있는가. 로그인해 화면이 잠기지 않은 세션(콘솔·원격 데스크톱)이 하나라도 있으면
/// 사람이 있는 것으로 본다. 로그아웃·잠금 화면·연결 끊긴 세션만 있으면 없는 것.
/// </summary>
public static class UserPresence
{
    private const int WTSActive = 0;
    private const int WTSUserName = 5;
    private const int WTSSessionInfoEx = 25;
    private const int WTS_SESSIONSTATE_LOCK = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>true = 쓰는 사람 없음, false = 있음, null = 알 수 없음(세션 목록을 못 읽음).</summary>
    public static bool? NoUser()
    {
        try
        {
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var list, out var count)) return null;
            try
            {
                var size = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (var i = 0; i < count; i++)
                {
                    var s = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                    if (s.State == WTSActive && UserName(s.SessionId).Length > 0 && !Locked(s.SessionId)) return false;
                }
                return true;
            }
            finally { WTSFreeMemory(list); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    private static string UserName(uint session)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WTSUserName, out var buf, out _)) return "";
        try { return Marshal.PtrToStringUni(buf) ?? ""; }
        finally { WTSFreeMemory(buf); }
    }

    /// <summary>잠금 화면인가. WTSINFOEX(Level 1)의 SessionFlags 를 본다 — 읽지 못하면 잠기지 않은 것으로 둔다.</summary>
    private static bool Locked(uint session)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, WTSSessionInfoEx, out var buf, out var bytes)) return false;
        try
        {
            // WTSINFOEXW: DWORD Level, then the 8-byte aligned WTSINFOEX_LEVEL1_W
            // (SessionId @8, SessionState @12, SessionFlags @16).
            return bytes >= 20 && Marshal.ReadInt32(buf, 0) == 1 && Marshal.ReadInt32(buf, 16) == WTS_SESSIONSTATE_LOCK;
        }
        finally { WTSFreeMemory(buf); }
    }
}
