using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DravoRia.Platform;

/// <summary>
/// 콘솔 사용자의 데스크톱에 이 프로그램의 창을 띄운다. 서비스는 세션 0 에서 돌아 화면이 없으므로
/// 로그인한 사용자의 토큰(WTSQueryUserToken)으로 그 세션에 새 프로세스를 만든다(CreateProcessAsUser).
/// </summary>
public static class UserSession
{
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment,
        string? currentDirectory, ref STARTUPINFO startup, out PROCESS_INFORMATION info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// 이 실행 파일을 mode 인자로 콘솔 사용자 세션에 띄운다(예: "remote-progress" 진행 창).
    /// 콘솔에 로그인한 사람이 없거나, 토큰을 얻지 못하거나(서비스가 아닌 실행), 실행이 실패하면 false.
    /// </summary>
    public static bool LaunchViewer(string mode)
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        try
        {
            var session = WTSGetActiveConsoleSessionId();
            if (session == uint.MaxValue) return false;
            // 이미 그 사용자 세션에서 도는 실행(서비스가 아님)이면 토큰 없이 그대로 띄운다.
            using (var self = Process.GetCurrentProcess())
                if (self.SessionId == session)
                {
                    using var p = Process.Start(new ProcessStartInfo(exe, mode) { UseShellExecute = false });
                    return p is not null;
                }

            // 로컬 시스템 계정(서비스)만 다른 사용자의 토큰을 얻을 수 있다.
            if (!WTSQueryUserToken(session, out var token)) return false;
            var env = IntPtr.Zero;
            try
            {
                // 사용자 환경(TEMP·프로필 경로)으로 띄운다. 만들지 못하면 서비스의 환경을 물려받는다.
                if (!CreateEnvironmentBlock(out env, token, false)) env = IntPtr.Zero;
                var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                var cmd = new StringBuilder($"\"{exe}\" {mode}");
                if (!CreateProcessAsUser(token, exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                        CREATE_NO_WINDOW | (env == IntPtr.Zero ? 0 : CREATE_UNICODE_ENVIRONMENT), env,
                        Path.GetDirectoryName(exe), ref si, out var pi))
                    return false;
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                CloseHandle(token);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
