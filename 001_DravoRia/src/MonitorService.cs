using System.Threading.Tasks;
using DravoRia.Platform;
using Zennerix.Core.Licensing;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DravoRia;

/// <summary>
/// 서비스 동작 — 시스템 자원을 주기적으로 측정해 이상이 이어지면 화면 알림 + 기록.
/// 하루에 한 번 무료판 갱신 안내와 월간 보고서를 확인합니다.
/// </summary>
public sealed class MonitorService : BackgroundService
{
    private readonly ILogger<MonitorService> _log;
    private readonly MonitorOptions _opt;
    private readonly SecurityOptions _sec;
    private readonly HealthOptions _health;
    private readonly IClock _clock = new SystemClock();

    /// <summary>데이터 폴더 — 없으면 기본 위치 (시험에서 임시 폴더를 준다).</summary>
    internal AgentPaths? Paths { get; init; }

    public MonitorService(ILogger<MonitorService> log, IOptions<MonitorOptions> opt,
        IOptions<SecurityOptions> sec, IOptions<HealthOptions> health)
    {
        _health = health.Value;
        _log = log;
        _opt = opt.Value;
        _sec = sec.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Health, security, test-alert and daily checks all live in this loop, so disabling
        // monitoring stops them too.
        if (!_opt.Enabled)
        {
            _log.LogInformation("실시간 모니터링 꺼짐 (설정 Zennerix:Monitor:Enabled = false)");
            return;
        }
        var paths = Paths ?? new AgentPaths();
        paths.Ensure();
        var stateFile = Path.Combine(paths.LogDir, "monitor_state.json");
        var collector = new MonitorCollector(paths);
        var log = new MonitorLog(paths.LogDir);
        var state = MonitorState.Load(stateFile, MonitorCollector.BootTime(_clock.Now));
        // Example: a setting of 10 gives a 30-second interval and 7200 gives 3600, so a bad value
        // can neither spin the loop nor stall it for hours.
        var interval = TimeSpan.FromSeconds(Math.Clamp(_opt.IntervalSeconds, 30, 3600));
        // This is not persisted, so the daily block runs on the first measurement after every
        // service start as well as on each new local date.
        var lastReportDay = DateTime.MinValue;
        var secFile = Path.Combine(paths.LogDir, "security_state.json");
        var secState = SecurityState.Load(secFile, MonitorCollector.BootTime(_clock.Now));
        var healthFile = Path.Combine(paths.LogDir, "health_state.json");
        var healthState = HealthState.Load(healthFile, MonitorCollector.BootTime(_clock.Now));
        if (_health.Enabled)
        {
            _log.LogInformation("장애 감시 시작: 프로그램 반복 충돌, 하드웨어 오류, 비정상 종료, 업데이트 실패, 핵심 서비스 {N}개, 디스크(30분마다), 인터넷 연결",
                _health.Services.Count);
        }
        if (_sec.Enabled)
        {
            _log.LogInformation("보안 신호 감시 시작: Defender 탐지, 로그온 실패 {N}회 이상, 원격 로그온, 새 서비스, 관리자 계정 추가, 새 시작 프로그램",
                _sec.FailedLogonLimit);
        }
        _log.LogInformation("실시간 모니터링 시작: {Sec}초마다 측정, CPU {Cpu}% · 메모리 {Mem}% · 디스크 {Busy}% 이상 {N}회 연속이면 알림",
            (int)interval.TotalSeconds, _opt.CpuLimit, _opt.MemLimit, _opt.BusyLimit, _opt.Streak);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var now = _clock.Now;
                var sample = collector.Sample(now);
                log.WriteSample(sample, paths.SystemLetter);
                // 보강 — Defender 가 꺼졌는지는 확인할 차례인 측정에서만 본다.
                // 확인하지 않은 측정은 null 로 넘긴다.
                var evts = collector.EventsSince(state.LastEventCheck, now);
                var avOff = MonitorRules.ShouldCheckAntivirus(state.Tick + 1, _opt)
                    ? collector.DefenderOffWithoutOtherAv() : null;
                var alerts = MonitorRules.Evaluate(state, sample, evts, avOff, _opt,
                    paths.SystemDrive, collector.TopConsumers);
                IncidentRecorder.Tick(paths, now);  // 만료된 모니터 조치 검증
                foreach (var a in alerts)
                {
                    log.WriteAlert(now, a);
                    var inc = IncidentRecorder.Alert(paths, now, a);
                    _log.LogWarning("알림 [{Title}] {Text}", a.Title, a.Text);
                    // 백업이 진행 중이면 디스크 알림은 화면에 띄우지 않고 기록만 남깁니다.
                    if (a.Type == "DISKGONE" && BackupLock.IsHeld())
                    {
                        _log.LogInformation("백업 진행 중이라 화면 알림 생략: {Text}", a.Text);
                        continue;
                    }
                    // inc may be null, and concatenating null adds nothing, so the text is sent
                    // without a suffix.
                    if (!UserNotifier.Show("Zennerix: " + a.Title, a.Text + inc?.NoticeSuffix, 60))
                    {
                        _log.LogInformation("로그인한 사용자가 없어 화면 알림은 보내지 못함 (기록에는 남김)");
                    }
                }
                // Only reached if nothing above threw. A failed measurement leaves the previous
                // saved state on disk.
                state.Save(stateFile);
                // 장애 감시 — 매 측정.
                if (_health.Enabled)
                {
                    // Tick % 6 == 1 is about every 30 minutes only at a 300-second interval. At 30
                    // seconds disks are checked every 3 minutes, and at 3600 seconds every 6
                    // hours.
                    var h = HealthCollector.Collect(healthState.LastCheck, _health.Services,
                        disks: state.Tick % 6 == 1,
                        net: _health.ProbeAddresses);  // 디스크: 매 30분째 (측정 주기×6)
                    // 관측된 앱 충돌/멈춤을 이력에 기록 — "이 프로그램은 3일 동안 9번
                    // 멈췄다" 같은 패턴을 읽게 하려면 알림으로 보낸 것만 쌓이면 안 된다
                    // (같은 앱의 반복 충돌은 알림이 한 번만 나간다).
                    log.WriteAppProblems(now, h.AppCrashes, h.AppHangs);
                    foreach (var a in HealthRules.Evaluate(healthState, h, _health, now))
                    {
                        log.WriteAlert(now, a);
                        var inc = IncidentRecorder.Alert(paths, now, a);
                        _log.LogWarning("장애 알림 [{Sev}] [{Title}] {Text}", a.Severity, a.Title, a.Text);
                        // Health alerts are shown even during a backup, and a failed display is
                        // not logged, unlike monitor alerts.
                        UserNotifier.Show("Zennerix " + a.Severity + ": " + a.Title, a.Text + inc?.NoticeSuffix, 60);
                    }
                    healthState.Save(healthFile);
                    // 자동 복구 — 설정 켬 + 무료판 활성일 때.
                    var fix = AutoFixConfig.Load(AutoFixFile(paths));
                    // DryRun is replaced by the effective value first, so the lock check and
                    // ChangeExecutor below both see the same mode.
                    fix.DryRun = fix.EffectiveDryRun;
                    // The licence lock is only checked for real runs. A dry run goes ahead even
                    // when the free licence is inactive.
                    var lockReason = fix.Enabled && !fix.DryRun
                        ? FreeLicense.Locked(paths, now) : null;
                    if (lockReason != null)
                    {
                        _log.LogInformation("자동 복구 건너뜀: {Why}", lockReason);
                    }
                    if (fix.Enabled && lockReason == null)
                    {
                        var fixStatePath = Path.Combine(paths.LogDir, "autofix_state.json");
                        var fixState = AutoFixState.Load(fixStatePath);
                        var dec = AutoFixRules.Decide(fix, fixState, h, sample.FreePct, _opt.FreeLimit, now);
                        var runner = new AutoFixRunner(
                            new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, _clock), fix.DryRun),
                            paths, _clock);
                        // Decision alerts come first, followed by action results in run order,
                        // then maintenance results.
                        var results = new List<MonitorAlert>(dec.Alerts);
                        foreach (var act in dec.Run)
                        {
                            fixState.Record(act.Key, now);  // 실행 직전에 표시 (측정이 겹쳐도 한 번만)
                            // Saved to disk before the await, so an action that throws or is cut
                            // off by shutdown still counts as done and is not started again on the
                            // next measurement.
                            fixState.Save(Path.Combine(paths.LogDir, "autofix_state.json"));
                            var res = await runner.RunAsync(act, stoppingToken).ConfigureAwait(false);
                            IncidentRecorder.AutoFix(paths, now, act, res);  // 결과 기록
                            results.Add(res);
                        }
                        // 유지보수 — 실행할 조치가 없어도 돌린다
                        try
                        {
                            results.AddRange(await MaintenanceRunner.TickAsync(
                                paths, _clock, fix, fixState, stoppingToken).ConfigureAwait(false));
                        }
                        catch (Exception me) when (!stoppingToken.IsCancellationRequested)
                        {
                            _log.LogWarning(me, "유지보수 자동 조치 실패 (다음 측정에 계속)");
                        }
                        // Saved again because maintenance receives fixState and may record its own
                        // runs in it.
                        fixState.Save(Path.Combine(paths.LogDir, "autofix_state.json"));
                        foreach (var a in results)
                        {
                            log.WriteAlert(now, a);
                            IncidentRecorder.Alert(paths, now, a);
                            _log.LogWarning("자동 복구 [{Sev}] [{Title}] {Text}", a.Severity, a.Title, a.Text);
                            UserNotifier.Show("Zennerix " + a.Severity + ": " + a.Title, a.Text, 60);
                        }
                    }
                }
                // 일별 수치 — 기록할 때가 되었으면 남긴다
                try
                {
                    if (DailyMetricsCollector.CollectIfDue(paths, now, _health.Services, out var mnote))
                        _log.LogInformation("일별 수치 기록: {S}", mnote);
                }
                catch (Exception me) when (!stoppingToken.IsCancellationRequested)
                {
                    _log.LogWarning(me, "일별 수치 기록 실패 (내일 다시)");
                }
                // 원격 감시 — 결과가 없으면 기록하지 않음
                var remote = await RemoteAgent.TickAsync(paths, _clock, stoppingToken).ConfigureAwait(false);
                if (remote != null) _log.LogInformation("원격 서버 {Result}", remote);
                // 보안 신호 감시 — 매 측정
                if (_sec.Enabled)
                {
                    var sig = SecurityCollector.Collect(secState.LastCheck);
                    foreach (var a in SecurityRules.Evaluate(secState, sig, _sec, now))
                    {
                        log.WriteAlert(now, a);
                        IncidentRecorder.Alert(paths, now, a);  // 조치 결과 연결
                        _log.LogWarning("보안 알림 [{Title}] {Text}", a.Title, a.Text);
                        UserNotifier.Show("Zennerix 보안: " + a.Title, a.Text, 60);
                    }
                    secState.Save(secFile);
                }
                // 하루에 한 번 — 무료판 갱신 안내와 월간 보고서
                if (now.Date != lastReportDay)
                {
                    // The monthly report check below sits outside the ServerManaged test, so it
                    // runs daily on server-managed PCs too.
                    lastReportDay = now.Date;
                    // 서버가 관리하는 PC는 여기서 갱신 안내를 보내지 않음.
                    if (!FreeLicense.ServerManaged(paths))
                    {
                        // 갱신 요청을 보냈으면 답신을 확인
                        var reqId = FreeLicense.State(paths, now).RequestId;
                        // A non-empty RequestId means a renewal request was sent and its reply is
                        // still being awaited.
                        if (reqId.Length > 0)
                        {
                            var reply = await FreeLicense.CheckAskAsync(paths, now, stoppingToken);
                            if (reply != null) UserNotifier.Show("Zennerix 무료판 갱신", reply, 60);
                        }
                        var st = FreeLicense.Status(paths, now);
                        // 관리 창이 열려 있지 않아도 만료되었거나 갱신일이 가까우면 알린다.
                        if (!st.Active || st.RenewSoon)
                        {
                            UserNotifier.Show("Zennerix 무료판 갱신",
                                st.Text + "\nZennerix 창 > 무료판 갱신에서 보낼 내용을 확인하고 갱신하세요.", 60);
                        }
                    }
                        // 월간 보고서 — 만들 때가 되었으면 만든다
                        var monthly = new AgentEngine(paths, _clock, false, _ => { }).EnsureMonthlyReport(now);
                        if (monthly != null) _log.LogInformation("월간 보고서를 만들었습니다: {File}", monthly);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets exceptions raised during shutdown leave the loop instead of
                // being logged as a failed measurement.
                _log.LogError(ex, "모니터링 측정 실패 (다음 측정은 계속)");
            }
            // 측정 간격을 5초씩 나눠 대기 — 사용자가 낸 시험 요청을 빨리 받기 위해서
            var next = DateTime.UtcNow + interval;
            try
            {
                while (DateTime.UtcNow < next)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken).ConfigureAwait(false);
                    if (TakeTestRequest(paths)) SendTestAlert(paths);
                }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>자동 복구 설정 파일 경로.</summary>
    public static string AutoFixFile(AgentPaths p) => Path.Combine(p.BaseDir, "autofix.json");

    // ─── 알림 시험 지원 (프로토콜은 Zennerix 창 쪽 주석 참고) ───

    public static string TestRequestFile(AgentPaths p) => Path.Combine(p.BaseDir, "test_alert.request");
    public static string TestResultFile(AgentPaths p) => Path.Combine(p.BaseDir, "test_alert.result");

    /// <summary>시험 요청을 가져온다 (있으면 지운다 — 지우는 데 성공한 쪽만 요청을 처리한다).</summary>
    private static bool TakeTestRequest(AgentPaths p)
    {
        var f = TestRequestFile(p);
        if (!File.Exists(f)) return false;
        // If the file cannot be deleted yet, the request stays in place and is retried on the next
        // 5-second wait step.
        try { File.Delete(f); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        return true;
    }

    /// <summary>구독을 타지 않고 보냅니다 (알림 켬에 묶이면 꺼진 상태를 시험할 수 없음).</summary>
    private void SendTestAlert(AgentPaths p)
    {
        var ok = UserNotifier.Show("Zennerix: 알림 시험 (서비스)",
            "서비스가 보낸 시험 알림입니다. 실제 문제는 없습니다. (60초 뒤 자동으로 닫힘)", 60);
        var result = $"{_clock.Now:yyyy-MM-dd HH:mm:ss} {(ok ? "보냄" : "보내지 못함 (로그인한 사용자 세션을 찾지 못함)")}";
        _log.LogInformation("서비스 시험 알림: {Text}", result);
        // The result file holds one line: a yyyy-MM-dd HH:mm:ss timestamp followed by the outcome.
        try { File.WriteAllText(TestResultFile(p), result); }
        // 결과 쓰기 실패가 모니터링을 멈추게 하지 않음 — 위의 로그가 흔적을 남긴다
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
