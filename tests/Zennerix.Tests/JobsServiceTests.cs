using System.Collections.Concurrent;
using DravoRia;
using DravoRia.Platform;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zennerix.Core.Backup;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;

namespace Zennerix.Tests;

/// <summary>
/// "DravoRia.exe service": each of the five hosted services Program.cs registers, run through its own
/// loop (StartAsync … StopAsync) with short waits and a scratch data folder. Health checks stay off
/// here: every health tick probes the internet (1.1.1.1, 8.8.8.8) and that may not run in tests.
/// These tests set environment variables and wait on the clock, so they run alone.
/// </summary>
[CollectionDefinition(nameof(JobsServiceTests), DisableParallelization = true)]
public class JobsServiceCollection;

[Collection(nameof(JobsServiceTests))]
public sealed class JobsServiceTests : IDisposable
{
    private sealed class Captured<T> : ILogger<T>
    {
        public readonly ConcurrentQueue<string> Lines = new();
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level) => true;
        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> format)
            => Lines.Enqueue(format(state, ex) + (ex is null ? "" : " | " + ex.GetType().Name + ": " + ex.Message));
        public bool Has(string text) => Lines.Any(l => l.Contains(text));
        public override string ToString() => string.Join("\n", Lines);
    }

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-j15-" + Guid.NewGuid().ToString("N"));
    private readonly AgentPaths _paths;

    public JobsServiceTests() => _paths = new AgentPaths(Path.Combine(_dir, "data"));

    public void Dispose()
    {
        foreach (var v in new[] { "ZENNERIX_PHASE11_7C3_DEV_OPT_IN", "ZENNERIX_PHASE11_AGENT_RECOVERY_DEV_ONLY", "ZENNERIX_PHASE11_ISOLATED_AGENT_BASEDIR" })
            Environment.SetEnvironmentVariable(v, null);
        // A report starts the Windows Update cache scan in the background; it may still be writing its file.
        for (var i = 0; Directory.Exists(_dir); i++)
            try { Directory.Delete(_dir, true); }
            catch (IOException) when (i < 20) { Thread.Sleep(100); }
    }

    private static async Task Until(Func<bool> done, object why, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "기다린 일이 일어나지 않음:\n" + why);
            await Task.Delay(100);
        }
    }

    private static string Read(string dir, string pattern) =>
        string.Join("\n", Directory.GetFiles(dir, pattern).Select(File.ReadAllText));

    /// <summary>AgentService: the schedule set within the current minute is taken at the next look
    /// (the minute just passed counts), then check → report, SCAN_DONE alert and run journal; the pack
    /// and update check runs beside it (no online address here).</summary>
    [Fact]
    public async Task Agent_service_runs_the_scheduled_check_and_the_pack_and_update_check()
    {
        // The code's own isolation switch for the agent's data folder (a trailing separator leaves
        // its recovery loop off).
        var data = Path.Combine(_dir, "Validation_Phase11_j15") + Path.DirectorySeparatorChar;
        Environment.SetEnvironmentVariable("ZENNERIX_PHASE11_7C3_DEV_OPT_IN", "DEV_ONLY_ACKNOWLEDGED");
        Environment.SetEnvironmentVariable("ZENNERIX_PHASE11_AGENT_RECOVERY_DEV_ONLY", "ISOLATED_TEST_ONLY");
        Environment.SetEnvironmentVariable("ZENNERIX_PHASE11_ISOLATED_AGENT_BASEDIR", data);
        var paths = new AgentPaths(data);
        paths.Ensure();
        while (DateTime.Now.Second >= 50) await Task.Delay(500);
        var now = DateTime.Now;
        new Zennerix.Core.Diagnostics.ScanSchedule { Days = "매일", Hour = now.Hour, Minute = now.Minute }.Save(paths.BaseDir);

        var log = new Captured<AgentService>();
        var service = new AgentService(log, Options.Create(new AgentOptions()))
        { Recheck = TimeSpan.FromSeconds(1), PackFirst = TimeSpan.FromSeconds(1) };
        await service.StartAsync(default);
        try { await Until(() => log.Has("정기 점검 완료") && log.Has("업데이트 확인"), log); }
        finally { await service.StopAsync(default); }

        Assert.True(log.Has("Zennerix 에이전트 시작. 데이터 위치: " + Path.GetFullPath(data).TrimEnd('/')), log.ToString());
        Assert.True(log.Has($"정기 점검 설정 바뀜 → 다음: {now:yyyy-MM-dd HH:mm}"), log.ToString());
        Assert.True(log.Has("학습팩 자동 확인: 배포 서버 주소가 없습니다"), log.ToString());
        Assert.True(log.Has("업데이트 확인: 업데이트 서버 주소가 없습니다"), log.ToString());
        Assert.Single(Directory.GetFiles(paths.ReportDir, "점검보고서_*.html"));
        Assert.Contains("\"정기 점검 완료\",\"점수 ", File.ReadAllText(Path.Combine(paths.LogDir, "monitor_alerts.csv")));
        Assert.Contains("\"Title\":\"정기 점검 (서비스)\"", Read(paths.LogDir, "조치일지_*.jsonl"));
        Assert.False(log.Has("정기 점검 실패"), log.ToString());
    }

    /// <summary>MonitorService: one tick samples (free space read through SystemDrive), raises the
    /// low-space alert and its incident, records the day's metrics and security state, makes last
    /// month's report; between ticks it answers "monitor test-alert --service".</summary>
    [Fact]
    public async Task Monitor_service_tick_records_alert_incident_metrics_and_report_then_answers_the_test_alert()
    {
        var old = Environment.GetEnvironmentVariable("SystemDrive");
        Environment.SetEnvironmentVariable("SystemDrive", Path.GetTempPath().TrimEnd('/'));   // a drive Mono can measure
        AgentPaths paths;
        try { paths = new AgentPaths(Path.Combine(_dir, "data")); }
        finally { Environment.SetEnvironmentVariable("SystemDrive", old); }
        paths.Ensure();
        var lastMonth = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 15, 9, 0, 0).AddMonths(-1);
        new Zennerix.Core.Reporting.HistoryStore(paths.HistoryDir).Save(new ResultSet(), lastMonth, "1.0");

        var log = new Captured<MonitorService>();
        var service = new MonitorService(log, Options.Create(new MonitorOptions { IntervalSeconds = 30, FreeLimit = 101 }),
            Options.Create(new SecurityOptions()), Options.Create(new HealthOptions { Enabled = false })) { Paths = paths };
        await service.StartAsync(default);
        try
        {
            await Until(() => log.Has("월간 보고서를 만들었습니다"), log);
            File.WriteAllText(MonitorService.TestRequestFile(paths), "");
            await Until(() => File.Exists(MonitorService.TestResultFile(paths)), log, 15);
        }
        finally { await service.StopAsync(default); }

        Assert.True(log.Has("알림 [저장 공간 부족]"), log.ToString());
        Assert.True(log.Has("로그인한 사용자가 없어 화면 알림은 보내지 못함"), log.ToString());
        Assert.False(log.Has("모니터링 측정 실패"), log.ToString());
        Assert.Matches(@"\n\d{4}-\d\d-\d\d \d\d:\d\d,,,\d+(\.\d)?,", Read(paths.LogDir, "모니터링_*.csv"));
        Assert.Contains("\"저장 공간 부족\"", File.ReadAllText(Path.Combine(paths.LogDir, "monitor_alerts.csv")));
        Assert.Contains(IncidentRecorder.Read(paths).Items, i => i.Title == "저장 공간 부족" && i.IsOpen);
        Assert.Contains($"\"{DateTime.Now:yyyy-MM-dd}\",\"alerts.count\",", File.ReadAllText(Path.Combine(paths.LogDir, "daily_metrics.csv")));
        Assert.True(File.Exists(Path.Combine(paths.LogDir, "security_state.json")));
        Assert.True(File.Exists(Path.Combine(paths.ReportDir, Zennerix.Core.Reporting.MonthlyReport.FileName(lastMonth))));
        Assert.EndsWith(" 보내지 못함 (로그인한 사용자 세션을 찾지 못함)", File.ReadAllText(MonitorService.TestResultFile(paths)));
        Assert.False(File.Exists(MonitorService.TestRequestFile(paths)));
    }

    /// <summary>RemoteQuickService on an enrolled PC: its round asks the server (the device key can't
    /// open here, so quietly nothing) and settles the consents — an expired one becomes a result to report.</summary>
    [Fact]
    public async Task Remote_quick_round_settles_an_expired_consent_of_an_enrolled_PC()
    {
        Directory.CreateDirectory(_paths.BaseDir);
        var payload = new ActionPayload(1, "act-1", "dev-1", "PC-1", ActionKinds.Scan, [], "점검", "admin",
            DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddMinutes(-1));
        new RemoteState
        {
            ServerUrl = "https://127.0.0.1:1", DeviceId = "dev-1", KeyName = "Zennerix-Device-j15test", KeyStorage = "software",
            EnrolledAt = DateTime.Now, TrustedSigners = [new string('a', 64)],
            Consents = [new PendingConsent { Payload = payload, Deadline = DateTime.UtcNow.AddHours(1), NextAsk = DateTime.UtcNow }],
        }.Save(RemoteAgent.StateFile(_paths));

        var log = new Captured<RemoteQuickService>();
        var service = new RemoteQuickService(log) { Paths = _paths, FirstWait = TimeSpan.Zero };
        await service.StartAsync(default);
        try { await Until(() => RemoteState.Load(RemoteAgent.StateFile(_paths))!.Consents.Count == 0, log); }
        finally { await service.StopAsync(default); }

        Assert.Equal("만료", RemoteState.Load(RemoteAgent.StateFile(_paths))!.PendingResults.Single(r => r.Id == "act-1").Status);
        Assert.Contains("원격 조치 만료: 점검", File.ReadAllText(_paths.ChangeLogFile));
        Assert.Empty(log.Lines);
    }

    /// <summary>BackupService: its hourly check makes the automatic backup to the registered target and
    /// verifies it; the notices go to the signed-in user's screen (none here) and to the log.</summary>
    [Fact]
    public async Task Backup_service_check_makes_the_due_automatic_backup()
    {
        var target = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        // A personal file to back up (the test host's HOME is a scratch folder; Documents is HOME under Mono).
        var mine = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "j15-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(mine, "메모.txt"), "백업할 글");
        Assert.True(await new BackupCenter(_paths, new SystemClock(), false, _ => { })
            .SetupAsync(target, _ => true, _ => null, default));

        var log = new Captured<BackupService>();
        var service = new BackupService(log) { Paths = _paths, FirstWait = TimeSpan.Zero };
        await service.StartAsync(default);
        try { await Until(() => log.Has("자동 백업 확인: "), log, 120); }
        finally { await service.StopAsync(default); Directory.Delete(mine, true); }

        Assert.True(log.Has("백업 알림 [Zennerix 자동 백업] 자동 백업을 시작합니다"), log.ToString());
        Assert.True(log.Has("(화면 표시: 로그인한 사용자 없음)"), log.ToString());
        Assert.True(log.Lines.Any(l => l.StartsWith("자동 백업 확인: ") && l.Contains("복원 검증 통과")), log.ToString());
        Assert.NotNull(BackupState.Load(Path.Combine(_paths.BaseDir, "backup_state.json")).LastFiles);
    }

    /// <summary>RealtimeSecurityService where the event-log watcher types don't exist (Mono): it ends at
    /// its own Windows check instead of failing to load.</summary>
    [Fact]
    public async Task Realtime_security_service_ends_cleanly_without_event_log_watchers()
    {
        var log = new Captured<RealtimeSecurityService>();
        var service = new RealtimeSecurityService(log, Options.Create(new SecurityOptions()));
        await service.StartAsync(default);
        await service.ExecuteTask!.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(TaskStatus.RanToCompletion, service.ExecuteTask.Status);
        Assert.Empty(log.Lines);
    }
}
