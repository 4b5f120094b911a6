using DravoRia.Platform;
using Zennerix.Core;
using Zennerix.Core.Changes;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace DravoRia;

/// <summary>점검 결과: 판정 + 상태 변화 + 보고서 파일 경로 + 수정 계획.</summary>
public sealed record DiagnosisOutcome(ResultSet Results, Comparison Comparison, string ReportFile, FixPlan Plan);

/// <summary>
/// 전문가 에이전트 엔진. 점검 → 이전 상태와 비교 → 보고서 → (승인 시)고치기.
/// 실제 실행은 Platform의 Windows 구현으로 한다.
/// </summary>
public sealed class AgentEngine
{
    readonly AgentPaths _paths;
    readonly IClock _clock;
    readonly bool _dryRun;
    readonly Action<string> _echo;

    /// <summary>0-100 진행률 + 현재 단계명(한 줄). 점검/고치기의 오래 걸리는 구간을 알린다.</summary>
    public Action<int?, string?>? Progress { get; set; }

    /// <summary>이 조치를 승인한 사람(기본 "사용자"). 사고 기록에 함께 남긴다.</summary>
    public string By { get; set; } = "사용자";

    public AgentEngine(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo)
    {
        _paths = paths;
        _clock = clock;
        _dryRun = dryRun;
        _echo = echo;
    }

    /// <summary>점검 (PC 설정을 바꾸지 않는다).</summary>
    public async Task<DiagnosisOutcome> DiagnoseAsync(CancellationToken ct)
    {
        _paths.Ensure();
        _paths.PruneOldFiles(_clock.Now);
        int done = 0;
        Progress?.Invoke(0, "점검 시작");
        var snap = await new SnapshotCollector(_paths, _clock, n =>
        {
            _echo("  - " + n);
            // The collection steps fill 0–90, leaving the rest for later stages; with 22 steps,
            // the 11th reports 45, and any step past 22 stays at 90.
            Progress?.Invoke(Math.Min(90, ++done * 90 / 22), "점검: " + n);
        }).CollectAsync(ct).ConfigureAwait(false);
        Progress?.Invoke(92, "판정·보고서 저장");
        var now = _clock.Now;

        // 고장 조짐 감지(FailurePredict). 일별 건강 요약만 읽는다. 실패해도 점검
        // 전체는 막지 않는다.
        try
        {
            // Only I/O, access and format errors are swallowed; any other exception still ends the
            // check.
            snap.Predictions = Core.AI.FailurePredict.Run(
                new DailyMetricsStore(_paths.LogDir).ReadAll(), now.Date);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            snap.Predictions = null;
        }

        Progress?.Invoke(93, "변경 추적: PC 구성 비교");
        // 변경 추적.
        // 점검에 딸린 부가 검사: 실패해도 점검 전체는 막지 않는다.
        try
        {
            var change = new ChangeCenter(_paths, _clock, _dryRun, _echo).Scan();
            if (change != null && change.FirstBaseline)
                _echo("  - 변경 추적: 지금 상태를 첫 기준점으로 저장했습니다");
            else if (change is { New.Count: > 0 })
                _echo($"  - 변경 추적: 기준점 이후 새 변경 {change.New.Count}건 (열린 변경 {change.Open}건) — '변경 추적' 메뉴에서 확인");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _echo("  - 변경 추적 실패: " + ex.Message);
        }

        // 오늘의 용의자(기준점 이후 변경 + 열린 사고).
        try
        {
            var jou = ChangeCenter.Read(_paths);
            var incs = IncidentRecorder.Read(_paths);
            snap.ChangeSuspects = ChangeReport.Lines(jou, incs, DateTime.UtcNow, ChangeReport.MaxLines);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            snap.ChangeSuspects = null;
        }

        var results = DiagnosticRules.Evaluate(snap, now);

        // 지난 상태와 비교 → 보고서. 보고서에 '지난 점검 후 바뀐 것'이 먼저 나온다.
        var hist = new HistoryStore(_paths.HistoryDir);
        // The comparison must load the latest history before this run is saved; otherwise results
        // would be compared with themselves.
        var cmp = Comparison.Create(hist.LoadLatest(), results);
        hist.Save(results, now, AgentPaths.AppVersion); // 프로그램 버전을 이력에 남긴다

        // These read the freshly evaluated results, so they must run after evaluation and before
        // the report is built.
        IncidentRecorder.Checks(_paths, now, results.Items); // 조치 요청 확인의 해소 판독(와치독)
        ChangeCenter.VerifyRequests(_paths, results.Items, now); // 이번 점검 결과로 요청 해소 판독

        var report = Path.Combine(_paths.ReportDir, $"점검보고서_{now:yyyyMMdd_HHmm}.html");
        // The encoding writes a BOM ahead of the HTML.
        await File.WriteAllTextAsync(report,
            HtmlReport.Build(results, cmp, snap.ComputerName, now, AgentPaths.AppVersion), // 버전 인자
            new System.Text.UTF8Encoding(true), ct).ConfigureAwait(false);

        var plan = FixPlanBuilder.Build(results, _paths.SystemLetter, now, AgentPaths.AppVersion);
        // With no items, any stale plan file is removed so an old plan cannot be applied later.
        if (plan.Items.Count > 0) PlanStore.Save(plan, _paths.PlanFile);
        else if (File.Exists(_paths.PlanFile)) File.Delete(_paths.PlanFile);

        Progress?.Invoke(100, "점검 완료");
        return new DiagnosisOutcome(results, cmp, report, plan);
    }

    /// <summary><paramref name="month"/> 달의 월간 건강 보고서(1일~말일). 달의 점수 이력으로 그래프를 그린다.</summary>
    public string MonthlyReport(DateTime month)
    {
        _paths.Ensure();
        var from = new DateTime(month.Year, month.Month, 1);
        var scores = Core.Reporting.MonthlyReport.ScoreHistory(_paths.HistoryDir, from, from.AddMonths(1));
        var summary = Core.Reporting.MonthlyReport.Build(from, scores,
            Path.Combine(_paths.LogDir, "monitor_alerts.csv"), _paths.ChangeLogFile,
            Environment.MachineName, _clock.Now, AgentPaths.AppVersion,
            new MonitorLog(_paths.LogDir).AppProblemFile(from)); // 프로그램 문제 이력
        var path = Path.Combine(_paths.ReportDir, Core.Reporting.MonthlyReport.FileName(from));
        File.WriteAllText(path, summary, new System.Text.UTF8Encoding(true));
        return path;
    }

    /// <summary>지난달 월간 보고서가 없으면(그리고 재료가 있으면) 만든다. 만든 경우에만 경로, 아니면 null.</summary>
    public string? EnsureMonthlyReport(DateTime now)
    {
        // The previous month's first day; AddMonths crosses the year, so any January date gives
        // December of the prior year.
        var pm = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
        if (File.Exists(Path.Combine(_paths.ReportDir, Core.Reporting.MonthlyReport.FileName(pm)))) return null;
        // No reports exist for months without saved history, so this returns null without creating
        // a file.
        if (Core.Reporting.MonthlyReport.ScoreHistory(_paths.HistoryDir, pm, pm.AddMonths(1)).Count == 0) return null; // 재료 없음
        return MonthlyReport(pm);
    }

    /// <summary>수정 계획 실행.</summary>
    public async Task<PlanRunResult> ApplyAsync(FixPlan plan, IReadOnlyCollection<int> numbers,
        CancellationToken ct, bool keepPendingPlan = false)
    {
        _paths.Ensure();
        // 무료는 수정 조치 불가 — 실제 실행은 잠금. 점검/보고서는 그대로 쓴다.
        if (!_dryRun) { var lk = FreeLicense.Locked(_paths, _clock.Now); if (lk != null) return new PlanRunResult(plan, false, 0, lk); }
        var changeLog = new CsvChangeLog(_paths.ChangeLogFile, _clock);
        var exec = new ChangeExecutor(changeLog, _dryRun, _echo);
        var state = new WindowsState(_paths);
        var tempCleaner = new TempCleaner(exec, _clock, _paths.ProtectedRoots());
        var actions = new WindowsFixActions(exec, state, _paths, tempCleaner);
        var restore = new WindowsRestorePoints(exec, _paths);
        // The lock is held until this method returns, covering execution and the saved record.
        using var mutex = new MutexLock();

        var executor = new PlanExecutor(actions, state, restore, mutex, exec, _clock);
        var result = await executor.ExecuteAsync(plan, numbers, ct).ConfigureAwait(false);

        if (result.Blocked == null)
        {
            // Each successful run keeps its own record, and names are unique to the second.
            PlanStore.Save(result.Plan, Path.Combine(_paths.LogDir, $"수정기록_{_clock.Now:yyyyMMdd_HHmmss}.json"));
            if (!_dryRun) IncidentRecorder.Plan(_paths, _clock.Now, result.Plan, By); // 고치기 → 사고 해소 판독
            // The pending plan is kept after dry runs and when the caller asks, so it can still be
            // applied.
            if (!_dryRun && !keepPendingPlan && File.Exists(_paths.PlanFile)) File.Delete(_paths.PlanFile);
        }
        return result;
    }
}
