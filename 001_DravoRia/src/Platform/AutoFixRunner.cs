using System.Runtime.InteropServices;
using System.ServiceProcess;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

/// <summary>허용 목록에 있는 안전 동작만 실행한다 — 허용 목록에 없는 값은 아예 안 받는다.</summary>
public sealed class AutoFixRunner
{
    private static readonly TimeSpan Short = TimeSpan.FromMinutes(3);
    private readonly IChangeExecutor _exec;
    private readonly AgentPaths _paths;
    private readonly TempCleaner _cleaner;

    public AutoFixRunner(IChangeExecutor exec, AgentPaths paths, IClock clock)
    {
        _exec = exec;
        _paths = paths;
        // The cleaner gets the protected roots once and never deletes under them.
        _cleaner = new TempCleaner(exec, clock, paths.ProtectedRoots());
    }

    public async Task<MonitorAlert> RunAsync(AutoFixAction a, CancellationToken ct)
    {
        // Dry run returns before a kind is chosen, so no service, file or setting is touched and
        // the result is never resolved.
        if (_exec.DryRun)
        {
            _exec.Note("자동 복구 (모의): " + AutoFixRules.Label(a), "실제 변경 없음 - " + a.Reason);
            return AutoFixRules.ResultAlert(a, true, false, string.Empty);
        }

        return a.Kind switch
        {
            AutoFixKind.StartService => await StartServiceAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.ResetPrintQueue => await ResetPrintQueueAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.Cleanup => await CleanupAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.FlushDns => await FlushDnsAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.TimeSync => await TimeSyncAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.DefenderSignature => await DefenderSignatureAsync(a, ct).ConfigureAwait(false),
            AutoFixKind.FirewallOn => await FirewallOnAsync(a, ct).ConfigureAwait(false),
            _ => AutoFixRules.ResultAlert(a, false, false, "알 수 없는 동작"),
        };
    }

    /// <summary>시간 서비스를 시작하고 시간 서버와 다시 맞춘다.</summary>
    private async Task<MonitorAlert> TimeSyncAsync(AutoFixAction a, CancellationToken ct)
    {
        using (var svc = new ServiceController("W32Time"))
        {
            try
            {
                // This check runs before the executor is called, so a disabled or missing service
                // is refused without recording any change.
                if (svc.StartType == ServiceStartMode.Disabled)
                {
                    return AutoFixRules.ResultAlert(a, false, false, "Windows 시간 서비스가 '사용 안 함' (회사 정책일 수 있어 바꾸지 않음)");
                }
            }
            catch (InvalidOperationException)
            {
                // Reading StartType on a service that does not exist throws this.
                return AutoFixRules.ResultAlert(a, false, false, "Windows 시간 서비스를 찾지 못함");
            }
        }

        await _exec.RunAsync(
            "자동 복구: 시간 서비스 시작 → 시간 서버와 다시 맞추기 (w32tm /resync /force, " + a.Reason + ")",
            async c =>
            {
                // A new controller reads the current status. The earlier one was already disposed.
                using (var svc = new ServiceController("W32Time"))
                {
                    if (svc.Status == ServiceControllerStatus.Stopped)
                    {
                        svc.Start();
                    }

                    try
                    {
                        // The timeout is swallowed so w32tm still runs and succeeds or fails on
                        // its own. The measurement below decides the outcome.
                        svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                }

                await Native.RunChangeAsync("w32tm.exe", "/resync /force", Short, c).ConfigureAwait(false);
            },
            ct).ConfigureAwait(false);

        // 결과는 같은 측정으로 확인한다 — 시간을 고쳤다는 주장은 차이를 실제로 다시 재서 판단한다.
        double? offset = await SnapshotCollector.NtpOffsetAsync("time.windows.com", ct).ConfigureAwait(false);
        // Only a fresh measurement under 60 seconds either way counts as fixed. For example, -75.2
        // s stays unresolved. A null offset (server not reached) is also unresolved.
        bool resolved = offset is { } v && Math.Abs(v) < 60;
        return AutoFixRules.ResultAlert(a, false, resolved, offset is { } o
            ? $"다시 잰 차이 {o:0.#}초"
            : "시간 서버에 다시 연결하지 못해 확인 못 함");
    }

    /// <summary>Defender 백신 정의를 한 번 다시 받는다 (MpCmdRun.exe: Windows Defender 서비스의 명령줄 도구).</summary>
    private async Task<MonitorAlert> DefenderSignatureAsync(AutoFixAction a, CancellationToken ct)
    {
        string mp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        if (!File.Exists(mp))
        {
            return AutoFixRules.ResultAlert(a, false, false, "MpCmdRun.exe 가 없음");
        }

        await _exec.RunAsync(
            "자동 복구: Defender 백신 정의 업데이트 (MpCmdRun -SignatureUpdate, " + a.Reason + ")",
            async c => await Native.RunChangeAsync(mp, "-SignatureUpdate", Short, c).ConfigureAwait(false),
            ct).ConfigureAwait(false);

        // 결과는 들었던 신호로 다시 확인한다: 정의 나이가 3일 미만이면 해결.
        HealthSignals after = new();
        HealthCollector.Posture(after);
        // Age 3 days or more, or an unreadable age, stays unresolved.
        bool resolved = after.DefenderSignatureAgeDays is { } age && age < AutoFixRules.SignatureStaleDays;
        return AutoFixRules.ResultAlert(a, false, resolved, after.DefenderSignatureAgeDays is { } days
            ? $"다시 잰 정의 나이 {days}일"
            : "다시 읽지 못함");
    }

    /// <summary>꺼진 방화벽 프로필을 다시 켠다.</summary>
    private async Task<MonitorAlert> FirewallOnAsync(AutoFixAction a, CancellationToken ct)
    {
        HealthSignals preFix = new();
        HealthCollector.Posture(preFix);
        // Values set by policy are left as they are, and nothing is run.
        if (preFix.FirewallPolicyManaged)
        {
            return AutoFixRules.ResultAlert(a, false, false, "회사·그룹 정책으로 정한 값이 있어 바꾸지 않음");
        }

        await _exec.RunAsync(
            "자동 복구: 방화벽 켜기 (netsh advfirewall set allprofiles state on, " + a.Reason + ")",
            async c => await Native.RunChangeAsync("netsh.exe", "advfirewall set allprofiles state on", Short, c).ConfigureAwait(false),
            ct).ConfigureAwait(false);

        HealthSignals after = new();
        HealthCollector.Posture(after);
        // Only a read, empty list counts as resolved. A null list means unreadable, and the
        // message then names no profiles.
        bool resolved = after.FirewallOffProfiles is { Count: 0 };
        return AutoFixRules.ResultAlert(a, false, resolved,
            resolved ? "모든 프로필 켜짐"
                : "아직 꺼진 프로필: " + string.Join("·", after.FirewallOffProfiles ?? []));
    }

    private async Task<MonitorAlert> StartServiceAsync(AutoFixAction a, CancellationToken ct)
    {
        // The allowlist check comes before any ServiceController is opened on the target.
        if (!AutoFixRules.RestartableServices.Contains(a.Target))
        {
            return AutoFixRules.ResultAlert(a, false, false, "허용 목록에 없는 서비스라 하지 않음");
        }

        await _exec.RunAsync(
            $"자동 복구: {a.Target} 서비스 시작 ({a.Reason})",
            c =>
            {
                using var svc = new ServiceController(a.Target);
                if (svc.Status == ServiceControllerStatus.Stopped)
                {
                    svc.Start();
                }
                return Task.CompletedTask;
            },
            ct).ConfigureAwait(false);

        // The wait happens outside the executor. A timeout or a missing service both give false.
        bool running = WaitRunning(a.Target, TimeSpan.FromSeconds(30));
        return AutoFixRules.ResultAlert(a, false, running,
            running ? "서비스가 실행 중입니다." : "30초 안에 실행 상태가 되지 않았습니다.");
    }

    /// <summary>인쇄 대기열(스풀)에 남은 작업 파일만 지우고 스풀러를 켠다.</summary>
    private async Task<MonitorAlert> ResetPrintQueueAsync(AutoFixAction a, CancellationToken ct)
    {
        string spool = Path.Combine(_paths.WindowsDir, "System32", "spool", "PRINTERS");
        int removed = 0;
        await _exec.RunAsync(
            $"자동 복구: 인쇄 대기열 비우고 스풀러 시작 ({spool}, {a.Reason})",
            c =>
            {
                using (var svc = new ServiceController("Spooler"))
                {
                    var status = svc.Status;
                    // Stop is only called when the service is not already stopped or stopping.
                    if (status is not (ServiceControllerStatus.Stopped or ServiceControllerStatus.StopPending))
                    {
                        svc.Stop();
                    }

                    try
                    {
                        // Wait until stopped so the spooler releases the job files before they are
                        // deleted.
                        svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                }

                if (Directory.Exists(spool))
                {
                    foreach (var f in SafePaths.EnumerateFilesNoLinks(spool))
                    {
                        var ext = f.Extension.ToLowerInvariant();
                        // Only print job files (.spl, .shd) are removed. Anything else in the
                        // folder stays.
                        if (ext is not (".spl" or ".shd"))
                        {
                            continue;
                        }

                        // Locked or denied files are skipped and not counted in removed.
                        try
                        {
                            f.Delete();
                            removed++;
                        }
                        catch (IOException)
                        {
                        }
                        catch (UnauthorizedAccessException)
                        {
                        }
                    }
                }

                // Restart only from Stopped. The running check after the executor reports whether
                // it came back.
                using (var svc = new ServiceController("Spooler"))
                {
                    if (svc.Status == ServiceControllerStatus.Stopped)
                    {
                        svc.Start();
                    }
                }

                return Task.CompletedTask;
            },
            ct).ConfigureAwait(false);

        bool running = WaitRunning("Spooler", TimeSpan.FromSeconds(30));
        return AutoFixRules.ResultAlert(a, false, running,
            string.Concat(
                $"대기 중이던 인쇄 작업 파일 {removed}개 삭제. ",
                running ? "스풀러 실행 중." : "스풀러가 실행되지 않았습니다."));
    }

    /// <summary>임시 파일만 지운다. 비우기 전후로 디스크 여유 공간을 잰다.</summary>
    private async Task<MonitorAlert> CleanupAsync(AutoFixAction a, CancellationToken ct)
    {
        double? before = FreePct();
        long bytes = 0;
        // systemprofile 임시 폴더는 TEMP 가 가리킬 수 있어 함께 들어가므로 중복을 없앤다.
        var targets = new[] { Path.Combine(_paths.WindowsDir, "Temp"), Path.GetTempPath() }
            .Select(d => Path.GetFullPath(d).TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d => SafePaths.IsSafeTempPath(d, _paths.ProtectedRoots()));
        foreach (var d in targets)
        {
            long b = await _cleaner.RemoveOldFilesAsync(d, 1, ct).ConfigureAwait(false);
            // Non-positive returns are not added, so bytes never goes down.
            if (b > 0)
            {
                bytes += b;
            }
        }

        double? after = FreePct();
        string result = $"{Units.FormatSize(bytes)} 정리, 남은 공간 {Pct(before)}% → {Pct(after)}%.";
        // Resolved needs some bytes freed and a free percentage no lower than before, for example
        // 12.3% → 12.3%. If either reading is null, the result is unresolved.
        bool resolved = bytes > 0 && after is { } af && before is { } bf && af >= bf;
        return AutoFixRules.ResultAlert(a, false, resolved,
            result + (resolved ? string.Empty : " 임시 파일만으로는 부족합니다. 큰 파일·프로그램 정리를 직접 하세요."));
    }

    /// <summary>DNS 캐시를 비우고 이름 풀이가 다시 되는지 확인한다(복원 없는 소프트 동작).</summary>
    private async Task<MonitorAlert> FlushDnsAsync(AutoFixAction a, CancellationToken ct)
    {
        await _exec.RunAsync(
            "자동 복구: DNS 캐시 비우기 (ipconfig /flushdns, " + a.Reason + ")",
            async c => await Native.RunChangeAsync("ipconfig.exe", "/flushdns", TimeSpan.FromMinutes(1), c).ConfigureAwait(false),
            ct).ConfigureAwait(false);

        var net = HealthCollector.CheckNetwork(AppSettings.Health().ProbeAddresses);
        // Null (not checked) counts as failure, the same as false.
        bool resolved = net.DnsOk == true;
        return AutoFixRules.ResultAlert(a, false, resolved, resolved
            ? "다시 확인: 주소 찾기(DNS) 정상."
            : "다시 확인해도 DNS 실패. 공유기·인터넷 회선 또는 DNS 설정을 확인하세요.");
    }

    /// <summary>서비스가 실행 상태가 될 때까지 기다린다.</summary>
    private static bool WaitRunning(string name, TimeSpan timeout)
    {
        try
        {
            using var svc = new ServiceController(name);
            svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            return true;
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    private double? FreePct()
    {
        try
        {
            var d = new DriveInfo(_paths.SystemDrive);
            // A zero total gives null instead of dividing by zero. For example, 50 GB free of 200
            // GB gives 25.0.
            return d.TotalSize > 0 ? 100.0 * d.AvailableFreeSpace / d.TotalSize : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>비우기 전후 디스크 여유를 한 줄로 보여 주는 수치.</summary>
    private static string Pct(double? v) => v is { } x ? x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) : "?";
}
