using System.ServiceProcess;
using DravoRia.Platform;
using Zennerix.Core.Updates;

namespace DravoRia;

/// <summary>OS 행위를 Zennerix.Core.Updates 쪽에 주입. Core는 Windows API를 직접 부르지 않는다.</summary>
internal sealed class WindowsUpdateHost : IAgentUpdateHost
{
    /// <summary>
    /// Set only by StartService, so Healthy checks the running service only when this host started
    /// it.
    /// </summary>
    private bool _started;

    public bool ServiceRunning()
    {
        if (!OperatingSystem.IsWindows() || !Installer.ServiceExists()) return false;
        using var sc = new ServiceController("DravoRia");
        var s = sc.Status;
        // Paused counts as running.
        return s == ServiceControllerStatus.Running || s == ServiceControllerStatus.Paused;
    }

    public void StopService()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var sc = new ServiceController("DravoRia");
        sc.Refresh();
        // Stop is skipped when the service is already stopped or stopping. WaitForStatus then
        // throws after 60 s if Stopped is not reached.
        if (sc.Status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
            sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
        Thread.Sleep(1500);
    }

    public void StartService()
    {
        if (!OperatingSystem.IsWindows()) return;
        using var sc = new ServiceController("DravoRia");
        sc.Refresh();
        // A service that is already starting is only waited on. If it does not reach Running
        // within 60 s, WaitForStatus throws and _started stays false.
        if (sc.Status == ServiceControllerStatus.Stopped) sc.Start();
        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
        _started = true;
    }

    public bool Healthy(string targetDir, string version, out string why)
    {
        var exe = Path.Combine(targetDir, "DravoRia.exe");
        var actual = Installer.VersionOf(exe);
        // Build is -1 when the file version has none, so it is clamped to 0. For example, 2.3
        // becomes "2.3.0". Revision is ignored, giving the same form as AgentPaths.AppVersion.
        var expect = $"{actual?.Major}.{actual?.Minor}.{Math.Max(0, actual?.Build ?? 0)}";
        if (actual is null || expect != version)
        {
            why = $"새 exe 버전 {actual?.ToString() ?? "읽기 실패"} ≠ 공지 {version}";
            return false;
        }
        try
        {
            var si = new System.Diagnostics.ProcessStartInfo(exe, "version")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                CreateNoWindow = true, WorkingDirectory = targetDir,
            };
            using var p = System.Diagnostics.Process.Start(si)!;
            // Standard output is read asynchronously while waiting, so a full pipe cannot block the
            // child's exit and the timeout still applies.
            var readTask = p.StandardOutput.ReadToEndAsync();
            var exited = p.WaitForExit(30_000);
            if (!exited)
            {
                try { p.Kill(); }
                catch (System.ComponentModel.Win32Exception) { }
                catch (InvalidOperationException) { }
            }
            var outText = exited ? readTask.Result : "";
            if (!exited || p.ExitCode != 0 || !outText.Contains(version, StringComparison.Ordinal))
            {
                why = $"새 exe 가 정상 실행되지 않음: {outText.Trim()}";
                return false;
            }
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            why = $"새 exe 실행 실패: {e.Message}";
            return false;
        }
        if (_started)
        {
            // Gives the restarted service 15 s to fail on startup before it is judged Running.
            Thread.Sleep(TimeSpan.FromSeconds(15));
            using var sc = new ServiceController("DravoRia");
            sc.Refresh();
            if (sc.Status != ServiceControllerStatus.Running)
            {
                why = $"새 버전 서비스가 15초 안에 멈춤 ({sc.Status})";
                return false;
            }
        }
        why = "";
        return true;
    }

    public void Pause(int attempt) => Thread.Sleep(1000);
}
