namespace DravoRia;

using DravoRia.Platform;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Insight;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>서비스 본체: 다음 정기 점검 시각까지 기다렸다가 정기 점검을 한 번씩 돈다.</summary>
public sealed class AgentService(ILogger<AgentService> log, IOptions<AgentOptions> opt) : BackgroundService {
    private readonly ILogger<AgentService> _log = log;
    private readonly AgentOptions _opt = opt.Value;
    private readonly IClock _clock = new SystemClock();

    /// <summary>점검 시각·설정을 다시 보는 최대 간격 (시험에서 짧게 준다).</summary>
    internal TimeSpan Recheck { get; init; } = TimeSpan.FromHours(1);
    /// <summary>시작 뒤 첫 학습팩·업데이트 확인까지 (시험에서 짧게 준다).</summary>
    internal TimeSpan PackFirst { get; init; } = TimeSpan.FromMinutes(10);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        // Isolated validation only. The explicit environment gate
        // also requires a fully qualified Validation_Phase11_ path other than the default data directory.
        var isolatedBaseDir = Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_ISOLATED_AGENT_BASEDIR");
        // Isolation needs both variables to hold these exact case-sensitive values. The directory
        // must be fully qualified, must have a segment starting with Validation_Phase11_, and must
        // not be the default data directory. If any test fails, the default paths are used.
        var isolatedOverride = string.Equals(
            Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_7C3_DEV_OPT_IN"),
            "DEV_ONLY_ACKNOWLEDGED", StringComparison.Ordinal)
            && string.Equals(
                Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_AGENT_RECOVERY_DEV_ONLY"),
                "ISOLATED_TEST_ONLY", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(isolatedBaseDir)
            && System.IO.Path.IsPathFullyQualified(isolatedBaseDir)
            && System.IO.Path.GetFullPath(isolatedBaseDir).Split(
                System.IO.Path.DirectorySeparatorChar,
                System.IO.Path.AltDirectorySeparatorChar)
                .Any(segment => segment.StartsWith("Validation_Phase11_", StringComparison.OrdinalIgnoreCase))
            && !System.IO.Path.GetFullPath(isolatedBaseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar).Equals(
                System.IO.Path.GetFullPath(new AgentPaths().BaseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        var paths = isolatedOverride
            ? new AgentPaths(System.IO.Path.GetFullPath(isolatedBaseDir!))
            : new AgentPaths();
        _log.LogInformation("Zennerix 에이전트 시작. 데이터 위치: {Dir}", paths.BaseDir);

        // The recovery loop needs everything the isolated override needs, and the variable must
        // also match the full base path with its trailing separator trimmed. A value written as
        // "C:\v\Validation_Phase11_a\" still isolates the data directory, but it leaves this loop
        // off.
        var recoveryOverride = string.Equals(
            Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_7C3_DEV_OPT_IN"),
            "DEV_ONLY_ACKNOWLEDGED", StringComparison.Ordinal)
            && string.Equals(
                Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_AGENT_RECOVERY_DEV_ONLY"),
                "ISOLATED_TEST_ONLY", StringComparison.Ordinal)
            && string.Equals(
                Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_ISOLATED_AGENT_BASEDIR"),
                System.IO.Path.GetFullPath(paths.BaseDir).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase)
            && isolatedOverride;
        Task? recoveryTask = null;
        if (recoveryOverride) {
            _log.LogInformation("Phase11 isolated development recovery loop enabled");
            recoveryTask = RunIsolatedRecoveryLoopAsync(paths, stoppingToken);
        }

        // 새 학습팩과 업데이트를 주기적으로 확인한다.
        var packTask = PackLoopAsync(paths, stoppingToken);
        try {
            while (!stoppingToken.IsCancellationRequested) {
                // 설정(점검 끔/요일·시각)을 매 바퀴 다시 읽는다
                var sched = Sched();
                var next = sched.Next(_clock.Now);
                _log.LogInformation("다음 정기 점검: {Next}", next?.ToString("yyyy-MM-dd HH:mm") ?? "꺼짐");
                try {
                    // 시각까지 최대 1시간마다 시계와 설정을 다시 확인한다
                    while (next is null || _clock.Now < next.Value) {
                        // When checks are off, the settings are polled again every hour.
                        var wait = next is null ? Recheck : next.Value - _clock.Now;
                        // The wait is clamped to between zero and one hour. A negative span would
                        // make Task.Delay throw, so a time already past is waited as zero.
                        await Task.Delay(wait < Recheck ? (wait < TimeSpan.Zero ? TimeSpan.Zero : wait) : Recheck,
                                         stoppingToken).ConfigureAwait(false);
                        var later = Sched();
                        // Looking one minute back lets a time that has just passed count, when the
                        // settings changed within the same minute. The loop ends once the clock
                        // reaches the new time.
                        var n2 = later.Next(_clock.Now - TimeSpan.FromMinutes(1)); // 막 지난 시각(설정이 같은 분 안에 바뀐 경우)은 받는다
                        if (n2 != next) { sched = later; next = n2; _log.LogInformation("정기 점검 설정 바뀜 → 다음: {Next}", next?.ToString("yyyy-MM-dd HH:mm") ?? "꺼짐"); }
                    }
                    var engine = new AgentEngine(paths, _clock, _opt.DryRun, s => _log.LogDebug("{Msg}", s));
                    var o = await engine.DiagnoseAsync(stoppingToken).ConfigureAwait(false);
                    var d = o.Results.Count(Status.Danger);
                    var w = o.Results.Count(Status.Warn);
                    _log.LogInformation("정기 점검 완료: 점수 {Score}, 위험 {D}건, 주의 {W}건, 수정 제안 {P}건, 보고서 {File}",
                                       o.Results.Score, d, w, o.Plan.Items.Count, o.ReportFile);
                    var summary = $"점수 {o.Results.Score} · 위험 {d} · 주의 {w} · 수정 제안 {o.Plan.Items.Count}건 — Zennerix [점검·조치]에서 결과를 보고 고치세요";
                    new MonitorLog(paths.LogDir).WriteAlert(_clock.Now, new MonitorAlert("SCAN_DONE", "정기 점검 완료", summary,
                                                                                          d > 0 ? "경고" : "정보"));
                    if (sched.Notify) // 점검 알림은 점검 설정의 알림 켬/끔을 따른다
                        UserNotifier.Show("Zennerix: 정기 점검 완료", summary, 60);
                    RunJournal.Write(paths.LogDir, new RunEvent {
                        At = DateTime.Now, Source = "service", Title = "정기 점검 (서비스)",
                        Result = "완료", Lines = { summary },
                    });
                    await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken).ConfigureAwait(false); // 연달아(경계 조건) 다시 도는 일을 막는다
                } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                    return;
                } catch (Exception ex) {
                    _log.LogError(ex, "정기 점검 실패");
                    RunJournal.Write(paths.LogDir, new RunEvent {
                        At = DateTime.Now, Source = "service", Title = "정기 점검 (서비스)", Result = "오류",
                        Error = ex.GetType().Name + ": " + ex.Message,
                    });
                    // A stop during this wait leaves ExecuteAsync through the finally block.
                    await Task.Delay(TimeSpan.FromMinutes(30), stoppingToken).ConfigureAwait(false); // 실패해도 에이전트는 살아 있다
                }
            }
        } finally {
            // Waiting here keeps both background loops running until they end. Only cancellation
            // on stop is swallowed.
            try { await packTask.ConfigureAwait(false); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            if (recoveryTask is not null) { try { await recoveryTask.ConfigureAwait(false); } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { } }
        }

        ScanSchedule Sched() => ScanSchedule.Load(
            paths.BaseDir, _opt.WeeklyDay, _opt.WeeklyHour, _opt.WeeklyMinute);
    }

    /// <summary>학습팩·업데이트 자동 확인: 시작 후 약 10분에 1번, 그리고 1시간마다 새 팩과 업데이트가 있는지 확인한다.</summary>
    private async Task PackLoopAsync(AgentPaths paths, CancellationToken ct) {
        // The first check comes about ten minutes after start. A stop during that wait ends the
        // loop quietly.
        try { await Task.Delay(PackFirst, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
        while (!ct.IsCancellationRequested) {
            try {
                var pack = await new AiCenter(paths, new SystemClock(), _opt.DryRun, s => _log.LogDebug("{Msg}", s)).PackTickAsync().ConfigureAwait(false);
                if (pack.Length > 0) _log.LogInformation("학습팩 자동 확인: {Note}", pack);
                // The update check runs only if the pack check did not throw in that round.
                var upd = await new UpdateClient(paths, new SystemClock(), _opt.DryRun, s => _log.LogDebug("{Msg}", s)).TickAsync().ConfigureAwait(false);
                if (upd.Length > 0) _log.LogInformation("업데이트 확인: {Note}", upd);
            } catch (Exception ex) when (!ct.IsCancellationRequested) {
                _log.LogWarning("학습팩 자동 확인 실패: {Msg}", ex.Message);
            }
            try { await Task.Delay(TimeSpan.FromHours(1), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One-minute recovery heartbeat in isolated validation mode only.</summary>
    private async Task RunIsolatedRecoveryLoopAsync(AgentPaths paths, CancellationToken ct) {
        // The do-while runs the first tick at once, then once a minute.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
        try {
            do {
                try {
                    // An OperationCanceledException that is not caused by stopping is logged as a
                    // warning. The loop then retries on the next tick.
                    var result = await RemoteAgent.TickAsync(paths, _clock, ct, true).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(result)) _log.LogInformation("Phase11 dev recovery: {Result}", result);
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    return;
                } catch (Exception ex) {
                    _log.LogWarning(ex, "Phase11 dev recovery retry deferred");
                }
            } while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }
}
