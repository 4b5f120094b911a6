using System.Windows.Forms;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Incidents;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Safety;
using DravoRia.Platform;
using Zennerix.Core.Changes;

namespace DravoRia.Gui;

/// <summary>
/// 쉬운 창 (기본). 관리자에게 몇 개 버튼 — 어려운 용어 없이 쓰는 길.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>부팅 도우미: 시작 프로그램 정리 — 잠긴 항목은 알리고 → 나머지를 체크리스트로 보여주고 → 체크한 것을 끕니다. 효과는 PC 를 다시 켠 뒤 Windows 부팅 기록으로 확인합니다.</summary>
    async Task<int> BootApplyAsync(Ctx c)
    {
        var center = Boot(c);
        c.Echo("시작 프로그램과 최근 30일 부팅 기록을 읽는 중 (바꾸지 않음)...");
        // The token only cancels a read that has not started yet. Once Candidates is running, it
        // finishes.
        var all = await Task.Run(center.Candidates, c.Ct);
        var locked = all.Where(x => x.Advice == BootAdvice.Keep).ToList();
        var pick = all.Where(x => x.Advice != BootAdvice.Keep).ToList();
        if (locked.Count > 0)
            c.Echo("그대로 두는 항목 (잠금): " + string.Join(" · ", locked.Select(x => $"{x.Entry.Name} ({x.Reason})")));
        if (pick.Count == 0)
        {
            c.Echo("끌 수 있는 시작 프로그램이 없습니다. 지금 상태를 유지하세요.");
            return 0;
        }

        // 1·2순위는 미리 체크해 두고, 3·4순위는 사용자가 직접 고른 것만 끈다.
        const string Help =
            "체크한 프로그램이 PC 를 켤 때 자동으로 시작하지 않게 합니다 (프로그램은 지우지 않음 · 필요하면 직접 실행 · [부팅 도우미 되돌리기]로 언제든 원래대로).\n" +
            "위에서부터 우선순위 순서입니다. 1순위(부팅을 늦춤)·2순위(업데이트 도우미·메신저·AI 앱)는 미리 체크해 두었습니다 — 처음이면 그대로 [체크한 것 끄기].\n" +
            "3순위(은행·관공서 보안)는 인터넷 뱅킹을 자주 안 하면, 4순위는 무엇인지 알 때만 체크하세요. 백신·Windows·장치 도구는 목록에 없습니다 (끄지 않음).";
        // Invoke runs the dialog on the form's thread because this method continues off it after
        // the awaited Task.Run. Only priorities 1 and 2 start checked.
        var chosen = Invoke(() => ChecklistDialog.Show(this, BootApplyTitle, Help,
            pick.Select(x => $"[{BootHelper.Tier(x.Priority)}] {x.Entry.Name} — {x.Reason}").ToList(), pick.Select(x => x.Priority <= 2).ToList(), "체크한 것 끄기"));
        if (chosen is null || chosen.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return 0; }
        // A null approver stops the action before anything is changed.
        var who = BootApprover(c);
        if (who is null) return 0;
        // The chosen indexes point into pick, which is in the same order as the checklist lines.
        // Filtering or reordering pick after the dialog would turn off the wrong entries.
        var n = await center.ApplyAsync(chosen.Select(k => pick[k]).ToList(), who, c.Ct);
        if (n > 0) c.Echo("PC 를 다시 켠 뒤 [부팅 도우미 효과 보기]에서 부팅 시간이 줄었는지 확인하세요 (Windows 부팅 기록으로 계산).");
        return n;
    }

    /// <summary>부팅 도우미 되돌리기: 부팅 도우미(BootChange 기록)로 끈 항목을 체크리스트로 골라 되돌립니다.</summary>
    async Task BootRevertAsync(Ctx c)
    {
        var center = Boot(c);
        var active = center.Active();
        if (active.Count == 0) { c.Echo("부팅 도우미로 끈 항목이 없습니다."); return; }
        var chosen = Invoke(() => ChecklistDialog.Show(this, BootRevertTitle,
            "체크한 프로그램을 끄기 전 상태로 되돌립니다 (다시 켜짐 · 다음 부팅부터).",
            active.Select(x => $"{x.Name} — {x.WhenUtc.ToLocalTime():MM-dd HH:mm} 끔 · 승인 {x.By}").ToList(),
            active.Select(_ => true).ToList(), "체크한 것 되돌리기"));
        if (chosen is null || chosen.Count == 0) { c.Echo("취소했습니다."); return; }
        var who = BootApprover(c);
        if (who is null) return;
        // The dialog returns 0-based positions into active, but RevertAsync receives them shifted
        // by one, as 1-based positions. Keep the k + 1 and the order of active in step with it.
        await center.RevertAsync(chosen.Select(k => k + 1).ToHashSet(), who, c.Ct);
    }

    /// <summary>지금 켜진 시작 프로그램 목록을 출력합니다.</summary>
    Task BootStatusAsync(Ctx c)
    {
        Boot(c).Status();
        return Task.CompletedTask;
    }

    /// <summary>조치 목록에서 부르는 부팅 정리: 시작 프로그램을 하나라도 껐으면 부팅 관련 항목과 누른 항목을 '조치함'으로 표시합니다. 해결 여부는 다시 점검해서 판정합니다.</summary>
    async Task BootFromRemedyAsync(Ctx c, string key)
    {
        var n = await BootApplyAsync(c);
        // A dry run or zero disabled entries must leave the remedy list untouched. Otherwise items
        // would be marked done with nothing changed.
        if (n <= 0 || c.DryRun) return;
        var rem = CurrentRemedy();
        if (rem is null) return;
        var who = _simple ? SimpleApprover : "부팅 도우미";
        // 부팅 관련 항목과 누른 항목(key)을 함께 표시한다.
        foreach (var item in rem.Items.Where(x => IsBootItem(x) || x.Key == key))
            Remedy.MarkUserDone(rem, item.Key, $"부팅 도우미: 시작 프로그램 {n}개 끔 (되돌리기 가능)", _clock.Now, who, "helper:" + (item.HelperKind.Length > 0 ? item.HelperKind : "boot"));
        SaveRemedy(rem);
        c.Echo("부팅 관련 항목을 '조치함'으로 표시했습니다. 해결 여부는 PC 를 다시 켠 뒤 [다시 점검해서 결과 확인]에서 실제 값으로 판정합니다.");
    }

    #region 변경 추적 (변경 확인·승인·기준점·되돌리기)

    /// <summary>
    /// A new ChangeCenter is built for each action so it picks up that action's DryRun, Echo and
    /// Progress.
    /// </summary>
    ChangeCenter Changes(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo) { Progress = c.Progress };

    (string Name, Func<Ctx, Task> Run)[] ChangeTiles() =>
    [
        ("변경 확인 (기준점과 비교)", c =>
        {
            var r = Changes(c).Scan();
            // A null result means the change record could not be written, so the report is not
            // printed.
            if (r is null) { c.Echo("변경 기록 파일을 쓰지 못했습니다 (다른 작업이 쓰는 중일 수 있음). 잠시 뒤 다시 누르세요."); return Task.CompletedTask; }
            if (r.FirstBaseline) c.Echo("처음이라 지금 상태를 기준점으로 저장했습니다. 이후 바뀐 것은 다음 비교부터 보입니다.");
            else c.Echo($"새로 찾은 변경 {r.New.Count}건 · 열린 변경 {r.Open}건");
            foreach (var line in ChangeReport.Text(ChangeCenter.Read(_paths), IncidentRecorder.Read(_paths), DateTime.UtcNow))
                c.Echo(line);
            return Task.CompletedTask;
        }),
        ("변경 되돌리기", RevertChangesAsync),
        ("의도한 변경으로 승인", c =>
        {
            // Safer changes are left out and the newest come first. The checklist indexes map
            // straight into open.
            var open = ChangeCenter.Read(_paths).Changes.Where(x => x.IsOpen && !x.Safer).OrderByDescending(x => x.When).ToList();
            if (open.Count == 0) { c.Echo("열린 변경이 없습니다."); return Task.CompletedTask; }
            var chosen = Invoke(() => ChecklistDialog.Show(this, "의도한 변경으로 승인",
                "일부러 한 변경(직접 설치한 프로그램 등)을 체크하세요. 승인한 변경은 '열린 변경'에서 빠집니다 (원인 분석에는 계속 씀).",
                open.Select(x => $"{x.KindText}: {x.Title}   {Arrow(x)}").ToList(), null, "체크한 변경 승인"));
            if (chosen is null || chosen.Count == 0) { c.Echo("승인하지 않았습니다."); return Task.CompletedTask; }
            var cc = Changes(c);
            // AcceptOne runs for every checked change, and only the calls that return true are
            // counted.
            var ok = chosen.Count(i => cc.AcceptOne(open[i].Id));
            c.Echo($"{ok}건을 의도한 변경으로 승인했습니다.");
            return Task.CompletedTask;
        }),
        ("지금 상태를 새 기준점으로", c =>
        {
            if (!c.Confirm("지금 PC 상태(프로그램·업데이트·드라이버·서비스·시작 항목·예약 작업·감시 설정)를 새 기준점으로 저장합니다.\n" +
                           "열린 변경은 모두 '승인됨'이 됩니다. PC가 정상일 때만 하세요.\n\n저장할까요?")) { c.Echo("취소했습니다."); return Task.CompletedTask; }
            var n = Changes(c).Accept($"사용자 저장 {DateTime.Now:yyyy-MM-dd HH:mm}");
            // Accept returns null when the baseline could not be saved. Otherwise it returns how
            // many open changes were accepted.
            c.Echo(n is null ? "저장하지 못했습니다 (다른 작업이 쓰는 중일 수 있음)." : $"새 기준점을 저장했습니다 (열린 변경 {n}건 승인).");
            return Task.CompletedTask;
        }),
        ("변경 추적 보고서", c =>
        {
            var path = Changes(c).Report();
            c.Echo("보고서: " + path);
            OpenPath(path);
            return Task.CompletedTask;
        }),
        ("기준점 시각으로 되돌리기 (복원 지점)", c =>
        {
            // The restore prompt still opens without a baseline and shows that text in place of
            // the time.
            var baseline = ChangeCenter.Read(_paths).Baseline?.Taken.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "기준점 없음";
            if (!c.Confirm("여러 변경이 얽혀 원인을 좁히기 어려울 때 쓰는 마지막 방법입니다.\n" +
                           $"Windows '시스템 복원' 창을 엽니다. 기준점({baseline}) 이전의 복원 지점(Zennerix가 만든 'Zennerix …' 포함)을 직접 고르세요.\n" +
                           "진행하면 PC가 다시 시작되고, 그 뒤 설치한 프로그램·드라이버는 사라질 수 있습니다 (개인 파일은 유지).\n\n열까요?"))
            { c.Echo("취소했습니다."); return Task.CompletedTask; }
            c.Echo("Windows 시스템 복원 창을 열었습니다. 진행 여부는 그 창에서 직접 결정하세요.");
            OpenPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rstrui.exe"));
            return Task.CompletedTask;
        }),
    ];

    /// <summary>
    /// An empty Before leaves out the arrow. After is cut to 60 characters plus "…", so a
    /// 100-character value shows its first 60.
    /// </summary>
    static string Arrow(ConfigChange x) => (x.Before.Length > 0 ? x.Before + " → " : "") + (x.After.Length > 60 ? x.After[..60] + "…" : x.After);

    /// <summary>변경 되돌리기: 자동·조건부로 되돌릴 수 있는 열린 변경을 원인 의심도가 높은 것부터 체크리스트로 보여주고 → '높음'은 하나씩 다시 확인 → 실행 → 결과 출력.</summary>
    async Task RevertChangesAsync(Ctx c)
    {
        var cf = ChangeCenter.Read(_paths);
        if (cf.Baseline is null) { c.Echo("기준점이 없습니다. 먼저 '변경 확인'을 누르세요."); return; }
        var inc = IncidentRecorder.Read(_paths);
        // A change can match several effects. Only the first suspicion per change Id is kept, so
        // the dictionary build cannot hit a duplicate key.
        var sus = Zennerix.Core.Changes.ChangeAnalysis.AnalyzeAll(cf, inc, DateTime.UtcNow).GroupBy(x => x.Item1.Id).ToDictionary(g => g.Key, g => g.First().Item2);
        var list = cf.Changes.Where(x => x.IsOpen && !x.Safer).Select(x => (Change: x, Revert: RevertCatalog.For(x, cf.Baseline)))
            .Where(x => x.Revert.Grade is RevertGrade.Auto or RevertGrade.Conditional)
            .OrderByDescending(x => sus.TryGetValue(x.Change.Id, out var s) ? s.Confidence : -1).ThenByDescending(x => x.Change.When).ToList();
        if (list.Count == 0) { c.Echo("자동·조건부로 되돌릴 수 있는 열린 변경이 없습니다. (사용자 조치 항목은 '변경 확인'의 안내를 따르세요)"); return; }
        var items = list.Select(x => $"[{x.Revert.GradeText} · 위험도 {FixCatalog.Korean(x.Revert.Risk)}] {x.Change.KindText}: {x.Change.Title}   {Arrow(x.Change)}" +
            (sus.TryGetValue(x.Change.Id, out var s) ? $"   ⚠ 원인 의심: {s.EffectTitle} {s.Confidence:0.00}" : "")).ToList();
        var chosen = Invoke(() => ChecklistDialog.Show(this, "변경 되돌리기", "되돌릴 변경만 체크하세요. 위험도 '중간·높음'은 복원 지점을 먼저 만들고, 만들지 못하면 실행하지 않습니다. '높음'(업데이트 제거)은 하나씩 다시 확인합니다.", items, null, "체크한 변경 되돌리기"));
        if (chosen is null || chosen.Count == 0) { c.Echo("되돌리지 않았습니다. 아무것도 바꾸지 않았습니다."); return; }
        var picked = chosen.Select(i => list[i]).ToList();
        // This loop iterates over a copy because picked is modified inside it. Each high-risk
        // revert is confirmed on its own, and any the user declines is dropped.
        foreach (var pick in picked.Where(x => x.Revert.Risk == Risk.High).ToList())
            if (!c.Confirm($"{pick.Change.KindText}: {pick.Change.Title}\n\n{pick.Revert.What}\n\n정말 실행할까요?")) { picked.Remove(pick); c.Echo("뺐습니다: " + pick.Change.Title); }
        if (picked.Count == 0) { c.Echo("되돌리지 않았습니다."); return; }
        var plan = string.Join("\n", picked.Select(x => $"• {x.Revert.Title}: {x.Change.Title}\n   {x.Revert.What}"));
        if (!c.Confirm($"다음을 실행합니다{(picked.Any(x => x.Revert.Reboot) ? " (일부는 재부팅 후 적용)" : "")}:\n\n{plan}\n\n실행할까요?")) { c.Echo("취소했습니다."); return; }
        var (results, refused) = await Changes(c).RevertAsync(picked.Select(x => x.Change.Id).ToList(), true, c.Ct);
        // A non-null refusal means none of the reverts ran, so there are no results to list.
        if (refused is not null) { c.Echo("실행 안 함: " + refused); return; }
        foreach (var r in results)
            c.Echo($"  {(r.Ok ? "✔" : "•")} {r.Title}: {r.Result}");
        c.Echo("되돌린 뒤 '지금 점검'을 하면 장애·점검 항목이 나아졌는지 확인할 수 있습니다. 같은 장애가 7일 동안 다시 나오지 않으면 효과 있음으로 기록됩니다.");
    }

    #endregion
}
