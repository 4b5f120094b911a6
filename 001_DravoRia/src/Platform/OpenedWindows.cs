using System.Diagnostics;

namespace DravoRia.Platform;

/// <summary>
/// 조치하면서 Zennerix 가 연 창(Windows 설정·보안·관리 콘솔)을 기억했다가 끝나면 닫는다.
/// <see cref="Begin"/> 때 이미 떠 있던 프로세스는 건드리지 않고, 그 뒤에 새로 뜬 창 가운데
/// <see cref="Opened"/> 로 적어 둔 주소를 여는 프로그램의 창만 닫기를 요청한다(강제 종료 아님).
/// </summary>
public sealed class OpenedWindows
{
    private readonly HashSet<int> _before;
    private readonly List<string> _uris = [];

    private OpenedWindows(HashSet<int> before) => _before = before;

    /// <summary>지금 떠 있는 프로세스를 기억한다.</summary>
    public static OpenedWindows Begin()
    {
        var ids = new HashSet<int>();
        foreach (var p in Process.GetProcesses())
            using (p) ids.Add(p.Id);
        return new OpenedWindows(ids);
    }

    /// <summary>Zennerix 가 연 주소(ms-settings:…, windowsdefender:…, *.msc).</summary>
    public void Opened(string uri)
    {
        lock (_uris) _uris.Add(uri);
    }

    /// <summary>이 세션에서 연 주소가 있는가.</summary>
    public bool Any
    {
        get { lock (_uris) return _uris.Count > 0; }
    }

    /// <summary>
    /// 새로 뜬 해당 창에 닫기를 요청하고 잠시(최대 3초) 닫히기를 기다린다. 닫기를 요청한 창의 제목 목록.
    /// </summary>
    public async Task<List<string>> CloseAsync(CancellationToken ct)
    {
        HashSet<string> hosts;
        lock (_uris) hosts = new(_uris.Select(HostOf).OfType<string>(), StringComparer.OrdinalIgnoreCase);
        var closed = new List<string>();
        var asked = new List<Process>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // A window without a handle (or any process seen at Begin) is left alone.
                if (!_before.Contains(p.Id) && hosts.Contains(p.ProcessName) && p.MainWindowHandle != IntPtr.Zero)
                {
                    var title = p.MainWindowTitle;
                    if (p.CloseMainWindow()) { closed.Add(title.Length > 0 ? title : p.ProcessName); asked.Add(p); continue; }
                }
            }
            // The process may end between the listing and the reads.
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            p.Dispose();
        }
        try
        {
            for (var waited = 0; waited < 3000 && asked.Any(p => !HasExited(p)); waited += 200)
                await Task.Delay(200, ct).ConfigureAwait(false);
        }
        finally
        {
            foreach (var p in asked) p.Dispose();
        }
        lock (_uris) _uris.Clear();
        return closed;
    }

    private static bool HasExited(Process p)
    {
        try { return p.HasExited; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return true; }
    }

    /// <summary>주소를 여는 프로그램의 프로세스 이름. 모르는 주소면 null.</summary>
    private static string? HostOf(string uri) =>
        uri.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase) ? "SystemSettings"
        : uri.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase) ? "SecHealthUI"
        : uri.EndsWith(".msc", StringComparison.OrdinalIgnoreCase) ? "mmc"
        : null;
}
