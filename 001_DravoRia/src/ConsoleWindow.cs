using System.Runtime.InteropServices;

namespace DravoRia;

/// <summary>
/// 콘솔 창 처리. 단일 파일(exe) 배포에서 exe를 직접 실행하면 Windows가 자체 콘솔 창을
/// 띄운다. ①서비스(세션0)는 보이지 않아도 되니 창을 가린다 ②exe를 이중 클릭해 띄운
/// 창은 놔둔다(결과를 읽어야 함). 판단: 콘솔에 붙은 프로세스가 자기 하나뿐이면(자체 창) 서비스로,
/// 그 이상이면(cmd에서 실행) 사용자 실행으로 본다.
/// </summary>
internal static class ConsoleWindow
{
    [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
    [DllImport("kernel32.dll")] private static extern uint GetConsoleProcessList(uint[] list, uint count);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);

    /// <summary>
    /// A 4-slot buffer is enough: only whether the count exceeds one matters, and a failed call
    /// returning zero also counts as owning the console.
    /// </summary>
    public static bool OwnedByThisProcess() => GetConsoleProcessList(new uint[4], 4) <= 1;
    /// <summary>
    /// Command 0 hides the window; nothing happens when the process has no console.
    /// </summary>
    public static void Hide() { var h = GetConsoleWindow(); if (h != IntPtr.Zero) ShowWindow(h, 0); }
}
