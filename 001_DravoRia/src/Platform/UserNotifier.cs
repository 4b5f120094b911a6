using System.Runtime.InteropServices;

namespace DravoRia.Platform;

/// <summary>
/// 사람에게 알리거나 묻기. 서비스는 세션 0에서 돌기 때문에
/// 콘솔 세션의 데스크톱에 메시지 박스를 띄우려면 WTSSendMessage 가 필요하다. 답을 기다릴 때는
/// 메시지 박스가 닫히거나 타임아웃될 때까지 돌아오지 않으므로 반드시 타임아웃을 둔다.
/// </summary>
public static class UserNotifier
{
    public enum Answer
    {
        Yes,
        No,
        /// <summary>다시 묻기(다시 묻기 경로가 있을 때만 허용한다).</summary>
        Defer,
        /// <summary>응답 없음(시간 초과).</summary>
        Timeout,
        /// <summary>묻지 못함(콘솔 세션 없음 또는 전송 실패).</summary>
        NoUser
    }

    // MessageBox 스타일
    private const uint MB_ICONWARNING = 0x30;
    private const uint MB_SETFOREGROUND = 0x10000;
    private const uint MB_TOPMOST = 0x40000;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSSendMessage(
        IntPtr hServer, uint sessionId, string title, uint titleLength,
        string message, uint messageLength, uint style, uint timeout,
        out uint response, bool wait);

    /// <summary>답을 기다리지 않는 경고 알림. 콘솔 세션이 없거나 전송에 실패하면 false.</summary>
    public static bool Show(string title, string text, int timeoutSeconds = 60)
    {
        var session = WTSGetActiveConsoleSessionId();
        // uint.MaxValue means no session is attached to the console, so no one could see the
        // message.
        if (session == uint.MaxValue)
        {
            return false;
        }

        // Lengths are in bytes, two per UTF-16 character, so a 10-character title passes 20. With
        // wait false the call returns at once and the response is discarded.
        return WTSSendMessage(IntPtr.Zero, session, title, (uint)(title.Length * 2), text, (uint)(text.Length * 2),
            MB_ICONWARNING | MB_SETFOREGROUND | MB_TOPMOST, (uint)timeoutSeconds, out _, false);
    }

    /// <summary>활성 콘솔 세션이 있는가.</summary>
    public static bool UserPresent() => WTSGetActiveConsoleSessionId() != uint.MaxValue;

    /// <summary>타임아웃을 둔 질문. 답이 없으면 Timeout,
    /// 콘솔 세션이 없거나 전송에 실패하면 NoUser.</summary>
    public static Answer Ask(string title, string text, int timeoutSeconds, bool allowDefer)
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue)
        {
            return Answer.NoUser;
        }

        // 다른 창 뒤로 숨지 않도록 맨 위로 올리고 전경으로 띄운다.
        var style = (allowDefer ? 3u : 4u) | 0x20 | 0x100 | MB_SETFOREGROUND | MB_TOPMOST;
        // The timeout is raised to at least one second so that zero cannot mean an unbounded wait.
        // Without this, -1 would cast to uint.MaxValue.
        if (!WTSSendMessage(IntPtr.Zero, session, title, (uint)(title.Length * 2), text, (uint)(text.Length * 2),
            style, (uint)Math.Max(1, timeoutSeconds), out var response, true))
        {
            return Answer.NoUser;
        }

        // IDYES→Yes / IDNO→No / IDCANCEL→Defer(다시 묻기가 없으면 No) / IDTIMEOUT→Timeout, 그 외 → NoUser
        return response switch
        {
            6 => Answer.Yes,
            7 => Answer.No,
            2 => allowDefer ? Answer.Defer : Answer.No,
            32000 => Answer.Timeout,
            _ => Answer.NoUser
        };
    }
}
