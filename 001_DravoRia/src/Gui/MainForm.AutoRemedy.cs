using DravoRia;
using DravoRia.Platform;
using Zennerix.Core.Incidents;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using System.Text;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>자동 조치. 같은 항목을 또 돌리지 않는다. </summary>
    private async Task AutoRemedyAsync(Ctx c, string? key)
    {
        var session = CurrentRemedy(); if (session == null) { c.Echo("먼저 [지금 점검]을 하세요."); return; }
        var executed = Remedy.Executed(session);
        // Several items can share one fix, so Distinct makes each fix run once. Fixes already
        // recorded as executed ("fix:" + key) are dropped, and the rest follow catalog Order.
        // Every Fix value needs an entry in FixCatalog.All.
        var fixes = session.Items.Where(i => i.Kind == RemedyKind.Auto && i.Fix != null && i.State == RemedyState.Open
            && (key == null || i.Key == key)).Select(i => i.Fix!.Value).Distinct()
            .Where(k => !executed.Contains("fix:" + k)).OrderBy(k => FixCatalog.All[k].Order).ToList();
        // When one item was asked for and its fix already ran, say so by name; otherwise give the
        // general "nothing to do" message.
        if (fixes.Count == 0)
        { var one = key == null ? null : session.Items.FirstOrDefault(i => i.Key == key);
          c.Echo(one?.Fix != null && executed.Contains("fix:" + one.Fix) ? $"'{one.FixTitle}'은(는) 이미 실행했습니다 — 같은 조치는 다시 실행하지 않습니다. [다시 점검]하면 결과에 따라 다음 방법을 안내합니다."
                : "자동으로 조치할 항목이 없습니다 (이미 실행한 조치는 다시 실행하지 않음)."); return; }
        // AutoPlan repeats the filter above on the same session, so it returns a plan here, not
        // null.
        var plan = AutoPlan(session, key);
        // A null or empty selection means nothing is applied and nothing is recorded.
        var chosen = Invoke(() => PlanDialog.Show(this, plan)); if (chosen == null || chosen.Count == 0) { c.Echo("자동 조치를 승인하지 않았습니다. 아무것도 바꾸지 않았습니다."); return; }
        if (c.DryRun) c.Echo("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
        var result = await Engine(c).ApplyAsync(plan, chosen, c.Ct, keepPendingPlan: true);
        if (result.Blocked != null) { c.Echo(result.Blocked); return; }
        // Re-read the stored session after the await so results land on the latest saved state.
        // Fall back to the in-memory one if none is stored.
        session = CurrentRemedy() ?? session;
        // n is the number of problems updated. The label separates simulated runs from real ones
        // in the record.
        var n = Remedy.ApplyAutoResults(session, result.Plan, _clock.Now, c.DryRun ? "자동 조치(모의)" : "자동 조치");
        SaveRemedy(session);
        AdvanceRemedy(c, session);
        SaveRemedy(session);
        foreach (var it in result.Plan.Items) c.Echo($"  {it.No}. {it.Title}: {it.Status}");
        c.Echo($"자동 조치 결과를 {n}개 문제에 반영했습니다. 사용자 조치까지 끝나면 [다시 점검해서 결과 확인]을 누르세요.");
        if (result.NeedReboot) c.Echo("재부팅해야 적용되는 항목이 있습니다. 작업을 저장하고 재부팅한 뒤 결과를 확인하세요.");
    }
    /// <summary>대상 항목 중 아직 실행하지 않은 자동 조치로 계획을 만든다. 없으면 null.</summary>
    private FixPlan? AutoPlan(RemedySession s, string? key = null)
    {
        var executed = Remedy.Executed(s);
        var fixes = s.Items.Where(i => i.Kind == RemedyKind.Auto && i.Fix != null && i.State == RemedyState.Open
            && (key == null || i.Key == key)).Select(i => i.Fix!.Value).Distinct()
            .Where(k => !executed.Contains("fix:" + k)).OrderBy(k => FixCatalog.All[k].Order).ToList();
        if (fixes.Count == 0) return null;
        var plan = new FixPlan { Created = _clock.Now.ToString("yyyy-MM-dd HH:mm"),
            Version = AgentPaths.AppVersion, Score = s.ScoreBefore };
        // Numbers start at 1 in catalog order, so three fixes become No 1, 2 and 3.
        foreach (var (k, n) in fixes.Select((k, n) => (k, n)))
        {
            var fi = FixCatalog.All[k];
            plan.Items.Add(new FixPlanItem { No = n + 1, Key = k, Title = fi.Title, Risk = fi.Risk,
                Minutes = fi.Minutes, Reboot = fi.Reboot, Change = fi.Change,
                Reason = string.Join(" / ", s.Items.Where(i => i.Fix == k)
                    .Select(i => $"[{StatusText.Korean(i.Before)}] {i.Item}: {i.BeforeValue}")) });
        }
        return plan;
    }
    private Task MarkDoneAsync(Ctx c, string? key)
    {
        var session = CurrentRemedy();
        var item = session?.Items.FirstOrDefault(x => x.Key == key);
        // A null key finds no item, so this returns without asking. From here on, key is non-null.
        if (session == null || item == null) return Task.CompletedTask;
        var note = c.Ask($"'{item.Item}'을(를) 어떻게 조치했는지 짧게 적어 주세요 (예: Windows 업데이트 설치 후 재부팅).\n" +
                         "결과는 [다시 점검]에서 실제 값으로 확인합니다.");
        // Null means the user cancelled. An empty note is still accepted.
        if (note == null) { c.Echo("취소했습니다."); return Task.CompletedTask; }
        Remedy.MarkUserDone(session, key!, note, _clock.Now, "사용자", "manual");
        SaveRemedy(session);
        // Only items with a KB id touch incidents, and only the first open incident of that type.
        // A blank note is replaced with fallback text.
        if (item.KbId.Length > 0)
            IncidentRecorder.Update(_paths, f => { var inc = f.Items.FirstOrDefault(x => x.IsOpen && x.TypeId == item.KbId); return inc != null && IncidentEngine.AddNote(f, inc.Id, note.Trim().Length > 0 ? note : "사용자가 직접 조치함", DateTime.UtcNow); });
        c.Echo($"'{item.Item}' 조치했음으로 표시했습니다. 해결 여부는 [다시 점검해서 결과 확인]에서 판정합니다.");
        return Task.CompletedTask;
    }
    private async Task VerifyRemedyAsync(Ctx c)
    {
        var session = CurrentRemedy(); if (session == null) { c.Echo("먼저 [지금 점검]을 하세요."); return; }
        // FollowUp decides whether a recheck is allowed yet, using boot time and outside changes.
        // When it is blocked, still show the current final state.
        if (!FollowUp.CanRecheck(session, _clock.Now, BootTime(), outsideChangeAt: OutsideChangeAt()))
        { c.Echo("■ " + FollowUp.RecheckBlockedText(session)); EchoFinal(c, session); return; }
        c.Echo("결과 확인 점검 중... (시스템은 바꾸지 않습니다)");
        var outcome = await Engine(c).DiagnoseAsync(c.Ct);
        Remedy.Verify(session, outcome.Results, _clock.Now);
        SaveRemedy(session);
        AdvanceRemedy(c, session);
        SaveRemedy(session);
        c.Echo("");
        c.Echo("■ " + Remedy.Conclusion(session));
        foreach (var it in session.Items) c.Echo($"  {Remedy.StateText(it.State),-14} {it.Item}" + (it.After == null ? "" : $" — 지금: [{StatusText.Korean(it.After.Value)}] {it.AfterValue}"));
        if (session.NewIssues.Count > 0) c.Echo($"  새로 보인 항목 {session.NewIssues.Count}건 — 보고서에 함께 적었습니다. 새로 점검을 시작하면 조치 대상이 됩니다.");
        EchoFinal(c, session);
        OpenRemedyReport(c, session);
        // Only server-managed installs send results. Cancellation propagates; other failures are
        // only reported.
        if (FreeLicense.ServerManaged(_paths))
            try { var note = await RemoteAgent.TickAsync(_paths, _clock, c.Ct); c.Echo("서버에 조치 결과를 보냈습니다" + (note == null ? "" : " (" + note + ")")); }
            catch (Exception ex) when (ex is not OperationCanceledException) { c.Echo("서버로 보내지 못했습니다 (5분 안에 자동으로 다시 보냄): " + ex.Message); }
    }
    private void OpenRemedyReport(Ctx c, RemedySession? s)
    {
        if (s == null) { c.Echo("조치 기록이 없습니다."); return; }
        // The name has minute resolution, so a second report in the same minute overwrites the
        // first. The BOM keeps the Korean text readable when the file is opened.
        var file = Path.Combine(_paths.ReportDir, $"조치결과보고서_{(s.VerifiedAt ?? s.Created):yyyyMMdd_HHmm}.html");
        try { File.WriteAllText(file, Remedy.ReportHtml(s, AgentPaths.AppVersion), new UTF8Encoding(true)); c.Echo("조치 결과 보고서: " + file); OpenPath(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { c.Echo("보고서를 저장하지 못했습니다: " + ex.Message); }
    }

    /// <summary>
    /// Entry 0 is the main report with its own button. The list box shows entries from 1 on, so its
    /// indexes are offset by one.
    /// </summary>
    private (string Title, Func<Ctx, Task> Run)[] ReportList() =>
    [
        (MainReportTitle, c => { OpenRemedyReportOrLatest(c); return Task.CompletedTask; }),
        ("점검 보고서 (최근 점검만)", c => { OpenLatestReport(c); return Task.CompletedTask; }),
        ("조치 이력 (타임라인, 30일)", c => { var f = Commands.TimelineReport(_paths, _clock, 30); c.Echo("조치 이력: " + f); OpenPath(f); return Task.CompletedTask; }),
        ("이번 달 월간 보고서", c => { var f = Engine(c).MonthlyReport(_clock.Now); c.Echo("월간 보고서: " + f); OpenPath(f); return Task.CompletedTask; }),
        ("자산 목록 보고서", c => { var f = Assets(c).InventoryReport(); OpenPath(f); return Task.CompletedTask; }),
        ("사이버보험 준비도 보고서", c => { var (items, path) = ReadinessCenter.Report(_paths, _clock.Now); ReadinessCenter.Print(items, path, c.Echo); OpenPath(path); return Task.CompletedTask; }),
        ("월간 보안 점검 증적 (협력사 확인서)", async c =>
        { var (items, ev, path) = await ComplianceCenter.ReportAsync(_paths, _clock.Now, _clock.Now.ToString("yyyy-MM"), company: null, ct: c.Ct); ComplianceCenter.Print(items, ev, path, c.Echo); OpenPath(path); }),
        (AnalysisTitle, c => { var (report, plan) = Commands.Analyze(_paths, 30, c.Echo); OpenPath(report); c.Echo("개선용 자료(개발·지원 담당에게 보낼 것): " + plan); return Task.CompletedTask; }),
        ("보고서 폴더 열기", c => { OpenPath(_paths.ReportDir); return Task.CompletedTask; }),
    ];

    private void BuildReports()
    {
        var list = ReportList();

        var card = new Card { Width = 980, Height = 330, Margin = new Padding(0, 0, 16, 16), Tag = "wide" };
        card.Controls.Add(CardTitle(ReportPage));
        var head = FlatButton("  점검·조치 결과 보고서 (최근)  ", true);
        head.Location = new Point(16, 50); head.Font = new Font("Malgun Gothic", 11f, FontStyle.Bold);
        // Reports run through RunAsync like every other action, never as a dry run.
        head.Click += async (_, _) => await RunAsync(list[0].Title, list[0].Run, false);
        _actions.Add(head); card.Controls.Add(head);
        card.Controls.Add(new Label { Text = "조치 전·후 값과 해결 확인을 한 장에 보여 줍니다. 다른 보고서는 아래에서 골라 여세요.",
            Location = new Point(16, 98), AutoSize = true, ForeColor = Ink2, BackColor = Color.White });
        var box = new ListBox { Location = new Point(16, 128), Size = new Size(460, 150),
            Font = new Font("Malgun Gothic", 10f), IntegralHeight = false };
        foreach (var (title, _) in list.Skip(1)) box.Items.Add(title);
        var go = FlatButton("고른 보고서 열기");
        go.Location = new Point(490, 128);
        go.Click += async (_, _) =>
            { if (box.SelectedIndex < 0) Echo("고른 보고서가 없습니다."); else await RunAsync(list[box.SelectedIndex + 1].Title, list[box.SelectedIndex + 1].Run, false); };
        box.DoubleClick += async (_, _) => { if (box.SelectedIndex >= 0) await RunAsync(list[box.SelectedIndex + 1].Title, list[box.SelectedIndex + 1].Run, false); };
        _actions.Add(go);
        card.Controls.Add(box); card.Controls.Add(go);
        var reports = Flow();
        reports.Controls.Add(card);
        Stack(reports);
    }

    private (string Title, Func<Ctx, Task> Run)[] SafetyTiles() =>
        Zennerix.Core.Simple.SafetyMenu.All.Select(e => (e.Title, SafetyRun(e.Key))).ToArray();
}
