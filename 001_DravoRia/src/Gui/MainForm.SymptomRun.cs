using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text.Json;
using DravoRia.Platform;
using Zennerix.Core.Replacement;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private async Task RunSymptomAsync(Ctx c, Zennerix.Core.Symptoms.Symptom symptom, string text, double match) { c.Echo("증상: " + symptom.Title + " — 빠른 점검으로 원인을 찾습니다 (1~3분, 시스템은 바꾸지 않음)."); var outcome = await Symptoms(c).DiagnoseAsync(symptom, text, match, c.Ct); var s = outcome.Session; c.Echo(""); foreach (var line in Zennerix.Core.Symptoms.SymptomEngine.Text(s)) c.Echo(line); c.Echo(""); c.Echo("보고서: " + outcome.ReportFile);
        // ── 해결 단계 ── 원인 → 자동 조치·되돌리기·교체 요청서·열기
        var steps = new List<SymptomStep>();
        var ranks = Zennerix.Core.Symptoms.PriorityGuide.CauseRanks(s.Findings);
        foreach (var f in s.Findings) {
            // A fix suggested by several causes is listed once, under the first cause that names
            // it. The condition holds when no earlier step carries this FixKey.
            if (f.Fix is { } fixKey && Zennerix.Core.Planning.FixCatalog.All.TryGetValue(fixKey, out var info) && steps.All(x => x.Arg is not Zennerix.Core.Planning.FixKey k || k != fixKey))
                steps.Add(new SymptomStep($"[자동 조치 · 위험도 {Zennerix.Core.Planning.FixCatalog.Korean(info.Risk)}] {info.Title} — 원인: {f.Title}{(f.PossibleOnly ? " (가능성만)" : "")}", f.CauseId, Kind: "fix", Arg: fixKey));
            // RevertIds and RevertTitles are read by the same index, so RevertTitles must be at
            // least as long as RevertIds. A change id already listed for another cause is skipped.
            for (var k = 0; k < f.RevertIds.Count; k++)
                if (steps.All(x => x.Arg is not string rid || rid != f.RevertIds[k])) steps.Add(new SymptomStep($"[되돌리기] {f.RevertTitles[k]} — 원인: {f.Title}", f.CauseId, Kind: "revert", Arg: f.RevertIds[k]));
            // Replacement steps appear only for causes with evidence, and they are not
            // deduplicated across causes.
            if (f.Evidence > 0) foreach (var r in SymptomCenter.ReplaceCandidates(f, outcome.Results))
                steps.Add(new SymptomStep($"[교체 요청서] {r.Component} — 근거 {r.Evidence}", f.CauseId, Kind: "replace", Arg: r));
            if (f.Uri is not null) steps.Add(new SymptomStep($"[열기] {f.UriLabel} — 원인: {f.Title} (직접 확인·설정)", f.CauseId, Kind: "uri", Arg: f.Uri));
        }
        if (steps.Count == 0) { c.Echo("자동으로 실행할 조치가 없습니다. 위 '해결' 안내를 순서대로 따라 하세요."); await AskUserResultAsync(c, s); return; }
        // CauseRanks가 말한 것과 화면 순서가 어긋나지 않도록 '1순위 → 2순위 → 3순위'도 옆에 적는다(같은 원인끼리는 위 목록 순서 유지).
        var marks = steps.Select(x => Zennerix.Core.Symptoms.PriorityGuide.StepRank(ranks.TryGetValue(x.CauseId, out var f) ? f : 4, x.Kind, x.Arg is Zennerix.Core.Planning.FixKey fk && Zennerix.Core.Planning.FixCatalog.All.TryGetValue(fk, out var ni) ? ni.Risk : null)).ToList();
        // Recommended steps move to the front and otherwise keep their order. For example,
        // Recommended [F,T,F,T] gives the order [1,3,0,2].
        var orderOld = Enumerable.Range(0, steps.Count).OrderBy(k => !marks[k].Auto).ThenBy(k => k).ToList();   // 추천은 앞, 같은 순서는 원래 순서 유지
        // Both lists are reordered with the same indexes so each mark stays with its step. The
        // dialog's returned indexes refer to this new order.
        steps = orderOld.Select(k => steps[k]).ToList(); marks = orderOld.Select(k => marks[k]).ToList();
        var chosen = Invoke(() => ChecklistDialog.Show(this, "증상 해결 — 실행할 조치 고르기", "위에서부터 우선순위 순서입니다. '1순위 · 추천'은 미리 체크해 두었습니다 — 처음이면 그대로 [체크한 조치 실행]을 누르세요.\n2순위·3순위는 1순위로 해결되지 않을 때, '가능성만'은 이 PC에서 근거를 못 찾은 원인입니다. 되돌리기·교체 요청은 직접 고르세요.\n자동 조치는 위험도 '중간' 이상이면 복원 지점을 먼저 만들고, [열기]는 화면 옆에 할 일을 띄워 줍니다.",
            steps.Select((x, k) => "[" + marks[k].Display + "] " + x.Text).ToList(), marks.Select(m => m.Auto).ToList(), "체크한 조치 실행", confirm: false));
        // Cancelling or choosing nothing returns before anything runs, so the session is not
        // updated.
        if (chosen is null || chosen.Count == 0) { c.Echo("실행하지 않았습니다. 안내만 참고하세요. 나중에 '조치 결과 확인'으로 결과를 남길 수 있습니다."); return; }
        var chosenSteps = chosen.Select(i => steps[i]).ToList();
        var doSteps = chosenSteps.Where(x => x.Kind is "fix" or "revert").ToList();
        // Only fixes and reverts need this confirmation. Replacement requests and opened screens
        // go ahead without it.
        if (doSteps.Count > 0 && !c.Confirm("다음을 실행합니다:\n\n" + string.Join("\n", doSteps.Select(x => "• " + x.Text)) + "\n\n실행할까요?")) { c.Echo("취소했습니다."); return; }
        var actions = new List<string>(); var tried = new HashSet<string>();
        var fixes = chosenSteps.Where(x => x.Kind == "fix").ToList();
        if (fixes.Count > 0)
        {
            var plan = Zennerix.Core.Symptoms.SymptomEngine.PlanOf(fixes.Select(x => ((Zennerix.Core.Planning.FixKey)x.Arg, $"증상 '{symptom.Title}' ({s.Id})")), _clock.Now, AgentPaths.AppVersion);
            // Every plan item is applied, as confirmed above. This plan is not the pending plan,
            // so the pending plan file is kept.
            var r = await Engine(c).ApplyAsync(plan, plan.Items.Select(i => i.No).ToList(), c.Ct, keepPendingPlan: true);
            if (r.Blocked is not null) c.Echo("자동 조치 실행 안 함: " + r.Blocked);
            else foreach (var it in r.Plan.Items) { c.Echo($"  {(it.Status.StartsWith("성공", StringComparison.Ordinal) ? "✔" : "•")} {it.Title}: {it.Status}"); actions.Add($"{DateTime.Now:MM-dd HH:mm} 자동 조치 {it.Title}: {it.Status}"); foreach (var fx in fixes.Where(x => (Zennerix.Core.Planning.FixKey)x.Arg == it.Key)) tried.Add(fx.CauseId); }
            if (r.NeedReboot) c.Echo("  재부팅이 필요한 조치가 있습니다. 하던 작업을 저장하고 직접 다시 시작하세요 (Zennerix는 재부팅하지 않음).");
        }
        var reverts = chosenSteps.Where(x => x.Kind == "revert").ToList();
        if (reverts.Count > 0)
        {
            var (rs, blocked) = await Changes(c).RevertAsync(reverts.Select(x => (string)x.Arg).ToList(), allowInteractive: true, c.Ct);
            if (blocked is not null) c.Echo("되돌리기 실행 안 함: " + blocked);
            // Results are listed even when blocked is set. Unlike fixes, only successful reverts
            // mark the cause as tried.
            foreach (var r in rs) { c.Echo($"  {(r.Ok ? "✔" : "•")} {r.Title}: {r.Result}"); actions.Add($"{DateTime.Now:MM-dd HH:mm} 되돌리기 {r.Title}: {r.Result}"); if (r.Ok) foreach (var fx in reverts.Where(x => (string)x.Arg == r.ChangeId)) tried.Add(fx.CauseId); }
        }
        // Replacement requests never add to tried, so a run with nothing else ends at the
        // tried.Count check.
        foreach (var x in chosenSteps.Where(x => x.Kind == "replace"))
        {
            var (req, path) = Changes(c).CreateRequest((Zennerix.Core.Replacement.ReplacementCandidate)x.Arg, $"증상: {symptom.Title} ({s.Id}) — \"{text}\"");
            c.Echo($"  교체 요청서 {req.Id} · {req.Component} — {path}"); actions.Add($"{DateTime.Now:MM-dd HH:mm} 교체 요청 {req.Id} {req.Component}"); OpenPath(path);
        }
        var windows = OpenedWindows.Begin();
        var uris = chosenSteps.Where(x => x.Kind == "uri").ToList();
        for (var ui = 0; ui < uris.Count; ui++)
        {
            var x = uris[ui]; var uri = (string)x.Arg;
            var f0 = s.Findings.FirstOrDefault(f => f.CauseId == x.CauseId); var label = f0?.UriLabel ?? "설정"; string? prio = null;
            var helper = Zennerix.Core.Symptoms.PriorityGuide.HelperFor(uri, x.CauseId);            // sfc는 '결과 확인'으로만
            if (helper is not null)
            {
                var items = await PriorityItemsAsync(c, helper);
                prio = Zennerix.Core.Symptoms.PriorityGuide.Step(Zennerix.Core.Symptoms.PriorityGuide.What(helper), items, helper);
                // The "programs" helper never offers automatic changes. Choices appear only when
                // some item has Priority below 9. Otherwise the guided window opens with the
                // priority text.
                if (helper != "programs" && items.Any(i => i.Priority < 9))
                {
                    var pick = Choose(x.Text + "\n\n처음이면 ① 을 권합니다: Zennerix 가 우선순위대로 미리 체크해 두고, 승인하면 그것만 바꿉니다.\n\n" + prio,
                        ["① " + Zennerix.Core.Symptoms.PriorityGuide.HelperText(helper), "② '" + (label.EndsWith(" 열기", StringComparison.Ordinal) ? label[..^3] : label) + "' 화면에서 직접 하기 (이 순서를 옆에 띄워 둠)", "③ 건너뛰기"]);
                    if (pick is 0)
                    {
                        // "programs" cannot reach this switch because of the check above.
                        var applied = helper switch { "boot" => await BootApplyAsync(c), "load" => await LoadApplyAsync(c, Helper(c)), _ => await MoveApplyAsync(c, Helper(c)) };
                        c.Echo($"  {(applied > 0 ? "✔" : "•")} 우선순위 도우미: {x.Text} → {applied}개"); actions.Add($"{DateTime.Now:MM-dd HH:mm} 우선순위 도우미({helper}): {x.Text} → {applied}개");
                        // continue skips the guided window once the helper has run.
                        if (applied > 0) tried.Add(x.CauseId); continue;
                    }
                    // Closing the choice dialog (null) counts as skipping. Choice 1 falls through
                    // to the guided window.
                    if (pick is null or 2) { c.Echo("  • 건너뜀: " + x.Text); continue; }
                }
            }
            var one = OpenedWindows.Begin();
            var ok = Invoke(() => StepDialog.Show(this, $"{label} ({ui + 1}/{uris.Count})", "증상: " + symptom.Title + " — 이 창에서 할 일을 순서대로 보여 줍니다.",
                Zennerix.Core.Symptoms.SymptomGuide.Steps(label, f0?.Title ?? "", f0?.Steps ?? "", prio), label, () => { OpenPath(uri); one.Opened(uri); }, true, ui < uris.Count - 1 ? "다 했어요 — 창 닫고 다음" : "다 했어요 — 창 닫기"));
            c.Echo("  " + (ok ? "✔ 확인함" : "• 나중에") + ": " + x.Text); actions.Add($"{DateTime.Now:MM-dd HH:mm} 안내 열기: {x.Text} → {(ok ? "확인함" : "나중에")}"); tried.Add(x.CauseId);
            // Screens opened for this step are closed before the next one is shown.
            await CloseOpenedAsync(c, one);
        }
        // Change may return null, in which case the earlier session is used. TriedCauses gets no
        // duplicates.
        var updated = Symptoms(c).Change(s.Id, ss => { ss.Actions.AddRange(actions); foreach (var id in tried) if (!ss.TriedCauses.Contains(id)) ss.TriedCauses.Add(id); }) ?? s;
        // If nothing was tried, no result is asked for.
        if (tried.Count == 0) { await CloseOpenedAsync(c, windows); return; }   // 실행한 조치가 없으면 새로 연 화면에 손대지 않은 것
        c.Echo("");
        // A re-check is offered only after fixes or reverts. Helper- or screen-only runs ask the
        // user for the result instead.
        if (fixes.Count > 0 || reverts.Count > 0) { if (c.Confirm("조치했습니다. 지금 빠른 점검을 다시 해서 원인이 없어졌는지 확인할까요?\n(재부팅이 필요한 조치는 다시 시작한 뒤 '조치 결과 확인'을 누르세요)")) await VerifySymptomAsync(c, updated); else c.Echo("나중에 '조치 결과 확인'을 누르면 결과를 기록합니다."); if (windows.Any && c.Confirm("조치하면서 연 창(Windows 설정·보안 등)을 닫을까요?\n창에서 확인을 마쳤으면 [예]를 누르세요.")) await CloseOpenedAsync(c, windows); }
        else { await AskUserResultAsync(c, updated); await CloseOpenedAsync(c, windows); }
    }
    /// <summary>
    /// 증상이 가리키는 우선순위 도우미의 실제 후보(점검·우선순위 계산, 바꾸지 않음). 신호가 없거나 계산에 실패하면 비워 둔다.
    /// programs는 worker 후보가 아니라 문제를 냈던 프로그램 기록(ChangeCenter)에서 다시 계산한다.
    /// </summary>
    private async Task<List<Zennerix.Core.Symptoms.PriorityItem>> PriorityItemsAsync(Ctx c, string helper)
    {
        // Only the listed I/O, access, state and Win32 errors are reported here. Cancellation
        // still propagates.
        try
        {
            switch (helper)
            {
                case "boot":
                    c.Echo("시작 앱을 우선순위로 정리하는 중 (바꾸지 않음)...");
                    var bc = await Task.Run(() => Boot(c).Candidates(), c.Ct);
                    return Zennerix.Core.Symptoms.PriorityGuide.FromBoot(bc);
                case "load":
                    c.Echo("CPU·메모리를 많이 쓰는 프로그램을 1초 동안 재는 중 (바꾸지 않음)...");
                    var lc = await SettingCenter.LoadCandidatesAsync(c.Ct);
                    return lc.Select(x => new Zennerix.Core.Symptoms.PriorityItem(Zennerix.Core.Symptoms.PriorityGuide.Of(x.Advice), x.Proc.Name, x.Reason)).ToList();
                case "move":
                    c.Echo("큰 파일(500MB 이상)을 찾는 중 (바꾸지 않음)...");
                    var bf = await Task.Run(() => SettingCenter.BigFiles(DateTime.UtcNow), c.Ct);
                    return bf.Select(x => new Zennerix.Core.Symptoms.PriorityItem(Zennerix.Core.Symptoms.PriorityGuide.Of(x.Advice), Path.GetFileName(x.File.Path), x.Reason)).ToList();
                case "programs":
                    // 프로그램 문제는 worker의 부팅/부하/저장공간 후보가 아니라 우리가 기록한 프로그램 기록으로 판단한다.
                    return Zennerix.Core.Symptoms.PriorityGuide.Programs(ChangeCenter.Read(_paths).Changes, DateTime.UtcNow);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or System.ComponentModel.Win32Exception)
        { c.Echo("  우선순위 목록을 만들지 못했습니다: " + ex.Message); }
        // Reached on a caught error or an unknown helper name, so callers always get a list.
        return new List<Zennerix.Core.Symptoms.PriorityItem>();
    }
    /// <summary>조치 과정에서 새로 연 창(Windows 설정·보안 등)을 닫는다.</summary>
    private static async Task CloseOpenedAsync(Ctx c, OpenedWindows windows)
    {
        if (!windows.Any) return;
        var closed = await windows.CloseAsync(c.Ct);
        if (closed.Count > 0) c.Echo("  조치하면서 연 창을 닫았습니다: " + string.Join(", ", closed));
    }

    /// <summary>같은 증상을 빠른 점검으로 다시 측정해 시험해 본 원인의 근거가 정상으로 돌아왔는지 본다(SymptomCenter.VerifyAsync).</summary>
    private async Task VerifySymptomAsync(Ctx c, Zennerix.Core.Symptoms.SymptomSession s)
    {
        // With no tried cause there is nothing to measure, so the user is asked instead.
        if (s.TriedCauses.Count == 0) { await AskUserResultAsync(c, s); return; }
        c.Echo(s.Id + " 다시 확인 (빠른 점검)…");
        var (looksFixed, lines) = await Symptoms(c).VerifyAsync(s, c.Ct);
        foreach (var l in lines) c.Echo("  " + l);
        // Null means the check could not decide, so the user is asked for the result.
        if (looksFixed is null) { await AskUserResultAsync(c, s); return; }
        c.Echo(looksFixed.Value ? "점검 근거가 정상으로 돌아왔습니다 → '해결 확인'으로 기록했습니다. 증상이 그래도 남아 있으면 다시 '증상 입력'을 하세요." : "아직 근거가 남아 있습니다 → '남음'으로 기록했습니다. 다른 원인의 조치를 하거나 서버 관리자에게 문의하세요.");
    }
}
