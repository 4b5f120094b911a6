/*
 * Runs the diagnose, plan, apply, single-fix, report, timeline, remedy, learn and analyze jobs
 * against a throwaway data folder, with UAC and all three firewall profiles written as off in the
 * registry before each test and removed after. Diagnose keeps the command's printing order and
 * leaves the saved plan, change baseline, incidents and score history that later steps read back.
 * Real fixes fail on this host, so tests check how failures are logged and counted. Remedied
 * chains a session, a real fix and the saved result, feeding the remedy, learn and analyze tests.
 */
using DravoRia;
using DravoRia.Platform;
using Microsoft.Win32;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

/// <summary>
/// 점검·계획·승인 실행·수정 하나·월간 보고서·조치 이력·학습·분석·조치 결과 — Program.cs 가 잇는 그대로
/// AgentEngine·Commands 로, 임시 데이터 폴더로 돌린다. 레지스트리 입력은
/// 시험 호스트의 임시 레지스트리(Zennerix.Tests.csproj 의 MONO_REGISTRY_PATH)에 넣었다가 지운다.
/// </summary>
[Collection(JobsRegistryInput.Name)]
public sealed class JobsDiagnoseTests : IDisposable
{
    /// <summary>
    /// A fixed time lets the timeline test look from 40 days ahead, past its 30-day window.
    /// </summary>
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    private const string Uac = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Firewall = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";

    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with its own empty data folder: no
    /// plan, log or licence file.
    /// </summary>
    private readonly AgentPaths _paths = new(Path.Combine(Path.GetTempPath(), "zx-jobs-" + Guid.NewGuid().ToString("N")));
    private readonly List<string> _out = [];

    public JobsDiagnoseTests()
    {
        // 입력: UAC 꺼짐, 세 프로필 모두 방화벽 꺼짐.
        using (var k = Registry.LocalMachine.CreateSubKey(Uac)) k.SetValue("EnableLUA", 0, RegistryValueKind.DWord);
        // All three profiles get EnableFirewall=0, so the firewall finding sees every profile off.
        foreach (var p in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
            using (var k = Registry.LocalMachine.CreateSubKey(Firewall + "\\" + p)) k.SetValue("EnableFirewall", 0, RegistryValueKind.DWord);
    }

    public void Dispose()
    {
        // The false argument keeps deletion quiet when a key is already gone.
        Registry.LocalMachine.DeleteSubKeyTree(Uac, false);
        Registry.LocalMachine.DeleteSubKeyTree(Firewall, false);
        // The folder exists only once a job wrote into it, hence the check.
        if (Directory.Exists(_paths.BaseDir)) Directory.Delete(_paths.BaseDir, true);
    }

    /// <summary>
    /// dryRun decides whether fixes really run or are only logged as mock; the clock defaults to
    /// the real one.
    /// </summary>
    private AgentEngine Engine(bool dryRun, IClock? clock = null) => new(_paths, clock ?? new SystemClock(), dryRun, _out.Add);

    /// <summary>diagnose 와 같은 순서: 점검 → 결과·처리율·계획 출력.</summary>
    private async Task<DiagnosisOutcome> Diagnose()
    {
        var d = await Engine(false).DiagnoseAsync(CancellationToken.None);
        Commands.PrintDiagnosis(d, _out.Add);
        // The rate line is printed between the findings and the plan, the order the command uses.
        _out.Add(Commands.AutoRateLine(_paths, d.Results));
        Commands.PrintPlan(d.Plan, _out.Add);
        return d;
    }

    /// <summary>보고서 글 (Mono 는 한글을 문자 참조로 쓴다).</summary>
    private static string Html(string file) => System.Net.WebUtility.HtmlDecode(File.ReadAllText(file));

    /// <summary>
    /// Rows come back as fields: column 1 holds the run mode, 2 the step and 3 its outcome, as the
    /// assertions read them.
    /// </summary>
    private List<string[]> ChangeLog() => SimpleCsv.Read(_paths.ChangeLogFile);

    [Fact]
    public async Task Diagnose_turns_registry_input_into_findings_and_ends_with_report_plan_change_scan_and_incidents()
    {
        var first = await Diagnose();

        // The value quotes EnableLUA=0, showing the registry input reached the rules.
        Assert.Contains(first.Results.Items, r => r.Key == "보안|사용자 계정 컨트롤(UAC)" && r.Status == Status.Danger && r.Value == "꺼져 있음 (EnableLUA=0)");
        Assert.Contains(first.Results.Items, r => r.Key == "보안|Windows 방화벽" && r.Status == Status.Danger);
        // WMI 가 없는 이 PC: 메모리는 값 없이 '확인하지 못한 단계'로만 남는다.
        Assert.Contains(first.Results.Items, r => r.Item == "확인하지 못한 단계: 메모리·실행 중인 프로그램" && r.Value.StartsWith("메모리: "));
        // Without a memory reading no usage row is produced at all.
        Assert.DoesNotContain(first.Results.Items, r => r.Key == "성능|메모리 사용률");

        Assert.Contains("사용자 계정 컨트롤(UAC)", Html(first.ReportFile));
        Assert.True(File.Exists(_paths.ChangeFile));                 // 변경 추적 기준점
        Assert.Contains(IncidentRecorder.Read(_paths).Items, i => i.IsOpen);
        var saved = PlanStore.Load(_paths.PlanFile)!;
        // The firewall danger becomes exactly one plan item whose reason carries the danger tag;
        // the printed plan shows that same reason.
        var fw = Assert.Single(saved.Items, i => i.Key == FixKey.FirewallOn);
        Assert.StartsWith("[위험] Windows 방화벽:", fw.Reason);
        Assert.Contains(_out, l => l.StartsWith("자동 처리율 "));
        Assert.Contains(_out, l => l == "     이유: " + fw.Reason);

        var second = await Diagnose();
        // The second run compares with the saved first run, so its previous score is the first
        // score.
        Assert.Equal(first.Results.Score, second.Comparison.PrevScore);
        Assert.Contains(_out, l => l.StartsWith($"지난 점검(") && l.Contains($"{first.Results.Score}점 → 이번"));
    }

    [Fact]
    public void An_enabled_third_party_antivirus_still_leaves_the_uac_and_firewall_findings()
    {
        // An enabled third-party antivirus must not hide the UAC and firewall dangers, though it
        // does remove the Defender real-time row.
        var s = new SystemSnapshot { UacEnabled = false, FirewallOffProfiles = ["공용"], ThirdPartyAv = [new AvInfo { Name = "V3", Enabled = true }] };

        var items = DiagnosticRules.Evaluate(s, DateTime.Now).Items;

        Assert.Contains(items, r => r.Key == "보안|사용자 계정 컨트롤(UAC)" && r.Status == Status.Danger);
        Assert.Contains(items, r => r.Key == "보안|Windows 방화벽" && r.Status == Status.Danger);
        Assert.DoesNotContain(items, r => r.Item == "Defender 실시간 보호");
    }

    [Fact]
    public async Task Apply_dry_run_records_only_keeps_the_plan_and_never_asks_the_free_licence()
    {
        await Diagnose();
        var saved = PlanStore.Load(_paths.PlanFile)!;

        // The approval text is parsed against the plan's item count, and the ! asserts it was
        // accepted.
        var ran = await Engine(true).ApplyAsync(saved, ApprovalParser.Parse("A", saved.Items.Count)!, CancellationToken.None);

        Assert.Null(ran.Blocked);
        // Every item is either logged as mock or skipped.
        Assert.All(ran.Plan.Items, i => Assert.True(i.Status.EndsWith("(모의)") || i.Status.StartsWith("건너뜀"), i.Status));
        Assert.All(ChangeLog(), r => Assert.Equal("모의", r[1]));
        Assert.True(File.Exists(_paths.PlanFile));
        // A dry run never writes the free licence file, so trying a plan does not start the free
        // period.
        Assert.False(File.Exists(Path.Combine(_paths.BaseDir, "free_license.json")));
    }

    [Fact]
    public async Task Real_apply_after_the_free_period_is_blocked_before_any_change()
    {
        await Diagnose();
        var saved = PlanStore.Load(_paths.PlanFile)!;
        var start = DateTime.Now.AddMonths(-9);
        // Recording a first run nine months ago puts the licence past its free period.
        FreeLicense.State(_paths, start);                            // 9달 전에 처음 실행한 무료판

        var ran = await Engine(false).ApplyAsync(saved, [1], CancellationToken.None);

        // Blocked carries the text Locked gives; no change log proves the block came before any
        // step, and the plan stays pending.
        Assert.Equal(FreeLicense.Locked(_paths, DateTime.Now), ran.Blocked);
        Assert.NotNull(ran.Blocked);
        Assert.False(File.Exists(_paths.ChangeLogFile));
        Assert.True(File.Exists(_paths.PlanFile));
    }

    [Fact]
    public async Task Real_apply_records_every_step_in_the_change_log_and_clears_the_pending_plan()
    {
        await Diagnose();
        var saved = PlanStore.Load(_paths.PlanFile)!;
        var picked = saved.Items.Where(i => i.Key is FixKey.RestorePoint or FixKey.FirewallOn).Select(i => i.No).ToList();

        var ran = await Engine(false).ApplyAsync(saved, picked, CancellationToken.None);

        // 이 PC 에는 WMI 도 netsh 도 없다: 둘 다 실패로 끝나고, 그 과정이 한 줄씩 남는다.
        Assert.Equal(["실패", "실패"], ran.Plan.Items.Where(i => picked.Contains(i.No)).Select(i => i.Status));
        // The first row records the approval with the fix keys joined by commas, then each attempt
        // and its result follow, all marked real.
        var log = ChangeLog();
        Assert.All(log, r => Assert.Equal("실제", r[1]));
        Assert.Equal("수정 계획 승인: RestorePoint,FirewallOn", log[0][2]);
        Assert.Contains(log, r => r[2].StartsWith("시스템 보호 켜기") && r[3].StartsWith("실패"));
        Assert.Contains(log, r => r[2] == "Windows 방화벽 켜기 (도메인·개인·공용)" && r[3].StartsWith("실패"));
        Assert.Contains(log, r => r[2] == "Windows 방화벽 켜기 결과" && r[3] == "실패");
        // A real apply without keepPendingPlan removes the pending plan and writes one fix record
        // file to the log folder.
        Assert.Null(PlanStore.Load(_paths.PlanFile));                  // plan: "승인 대기 중인 수정 계획이 없습니다"
        Assert.Single(Directory.GetFiles(_paths.LogDir, "수정기록_*.json"));
    }

    [Fact]
    public async Task Fix_runs_one_named_fix_and_leaves_the_pending_plan_alone()
    {
        await Diagnose();
        var now = DateTime.Now;

        // 시스템 파일 복구의 사전 확인(배터리·남은 공간)은 WMI·C: 가 없는 곳에서도 예외 없이 끝난다.
        var repair = await Engine(true).ApplyAsync(FixPlanBuilder.Manual("SystemRepair", now, AgentPaths.AppVersion)!, [1],
            CancellationToken.None, keepPendingPlan: true);
        // Manual builds a one-item plan from a fix name, here accepted in lower case too;
        // keepPendingPlan leaves the diagnose plan on disk, checked at the end.
        Assert.Matches("^(건너뜀: .*|.*\\(모의\\))$", repair.Plan.Items[0].Status);

        var point = await Engine(false).ApplyAsync(FixPlanBuilder.Manual("restorepoint", now, AgentPaths.AppVersion)!, [1],
            CancellationToken.None, keepPendingPlan: true);
        Assert.Equal("실패", point.Plan.Items[0].Status);
        Assert.True(File.Exists(_paths.PlanFile));
    }

    [Fact]
    public async Task Monthly_report_draws_the_month_from_the_saved_history()
    {
        var d = await Diagnose();
        var now = DateTime.Now;
        var exec = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, new SystemClock()));
        await exec.RunAsync("임시 파일 정리", _ => Task.CompletedTask);
        // One change succeeds and one throws, giving the one done and one failed that the report
        // counts.
        await exec.RunAsync("네트워크 초기화", _ => throw new IOException("권한 없음"));

        var path = Engine(false).MonthlyReport(now);

        // The file name comes from the first day of the month.
        Assert.Equal(Path.Combine(_paths.ReportDir, MonthlyReport.FileName(new DateTime(now.Year, now.Month, 1))), path);
        // From the month start to a minute ahead, history holds only the one diagnose this test
        // ran.
        Assert.Single(MonthlyReport.ScoreHistory(_paths.HistoryDir, new DateTime(now.Year, now.Month, 1), now.AddMinutes(1)));
        var html = Html(path);
        Assert.Contains($"마지막 {d.Results.Score}점", html);
        Assert.Contains("수정 완료 1건 · 실패 1건", html);
    }

    [Fact]
    public async Task Timeline_lists_the_changes_of_the_window()
    {
        await Diagnose();
        var saved = PlanStore.Load(_paths.PlanFile)!;
        await Engine(true).ApplyAsync(saved, [saved.Items.Single(i => i.Key == FixKey.FirewallOn).No], CancellationToken.None);

        var html = Html(Commands.TimelineReport(_paths, new SystemClock(), 30));

        Assert.Contains("Windows 방화벽 켜기 (도메인·개인·공용)", html);
        // Seen from 40 days later, the 30-day window no longer includes today's change.
        Assert.DoesNotContain("Windows 방화벽 켜기 (도메인·개인·공용)", Html(Commands.TimelineReport(_paths, new FixedClock(DateTime.Now.AddDays(40)), 30)));
    }

    /// <summary>창의 [점검·조치] 흐름: 조치 세션 → 자동 조치 실제 실행 → 결과 반영·저장(장부에 합쳐짐).</summary>
    private async Task<RemedySession> Remedied()
    {
        var d = await Diagnose();
        var session = Commands.AutoRate(_paths, d.Results).Session;
        var item = session.Items.Single(i => i.Key == "보안|Windows 방화벽");
        // The session's firewall item carries a fix key whose name Manual turns into a one-item
        // plan.
        var plan = FixPlanBuilder.Manual(item.Fix!.Value.ToString(), DateTime.Now, AgentPaths.AppVersion)!;
        var ran = await Engine(false).ApplyAsync(plan, [1], CancellationToken.None, keepPendingPlan: true);
        // ApplyAutoResults writes the run outcome back into the session and returns 1, the one
        // item it updated.
        Assert.Equal(1, Remedy.ApplyAutoResults(session, ran.Plan, DateTime.Now, "자동 조치"));
        // RemedyFinal later prints this saved session's id, so the file must be written before
        // those commands run.
        Remedy.Save(Path.Combine(_paths.LogDir, "조치세션_현재.json"), session);
        // Cleared so each test asserts only its own output.
        _out.Clear();
        return session;
    }

    [Fact]
    public async Task Remedy_shows_what_the_last_session_did_and_left()
    {
        Commands.RemedyFinal(_paths, _out.Add);
        // With no session saved there is a single line saying nothing was recorded.
        Assert.StartsWith("조치 결과: 조치 기록 없음", Assert.Single(_out));

        var session = await Remedied();
        Commands.RemedyFinal(_paths, _out.Add);

        Assert.StartsWith($"조치 결과 ({session.Id}) — ", _out[0]);
        // Final splits the session into done and not done, and the printed counts must match those
        // lists.
        var (done, notDone, _) = Remedy.Final(session);
        Assert.Contains($"■ 조치 {done.Count}건", _out);
        Assert.Contains($"■ 미조치 {notDone.Count}건", _out);
        Assert.Contains(_out, l => l.StartsWith("  · ") && l.Contains("Windows 방화벽"));
    }

    [Fact]
    public async Task Learn_shows_the_ledger_of_fix_methods()
    {
        Commands.Learn(_paths, _out.Add);
        // Before any session, the second line of the ledger says there are no records yet.
        Assert.Equal("  아직 기록 없음 (점검·조치를 하면 쌓입니다)", _out[1]);

        await Remedied();
        Commands.Learn(_paths, _out.Add);

        Assert.Contains("조치 오류 1", _out[0]);
        // The failed firewall fix counts as one attempt with one error and no success.
        Assert.Contains(_out, l => l.StartsWith("  보안|Windows 방화벽: ") && l.Contains("Windows 방화벽 켜기 1회(성공 0/오류 1/효과 없음 0)"));
    }

    [Fact]
    public async Task Analyze_counts_failed_changes_and_writes_report_and_data()
    {
        await Remedied();

        // A 30-day window; the call returns the paths of the report and its data file.
        var (report, json) = Commands.Analyze(_paths, 30, _out.Add);

        Assert.True(File.Exists(report));
        Assert.True(File.Exists(json));
        Assert.StartsWith("실행·조치 분석 (30일): ", _out[0]);
        Assert.Contains("Windows 방화벽 켜기 (도메인·개인·공용)", Html(report));
    }
}

/// <summary>레지스트리에 입력을 넣는 시험 — 다른 시험과 함께 돌지 않는다 (넣은 값이 남의 점검에 섞이지 않게).</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class JobsRegistryInput
{
    /// <summary>
    /// Used as the name in [Collection] so every test class that writes the registry joins one
    /// non-parallel collection.
    /// </summary>
    public const string Name = "레지스트리 입력";
}
