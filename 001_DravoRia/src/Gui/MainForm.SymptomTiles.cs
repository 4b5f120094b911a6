using System.ServiceProcess;
using System.Text.RegularExpressions;
using DravoRia.Platform;
using Zennerix.Core;
using Zennerix.Core.Remediation;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>Build the symptom tiles + the two picker flows ("아는 증상 고르기" 100가지 ·
    /// "증상 입력해서 원인 찾기"). Label/Action pairs as ValueTuple — no separate type.</summary>
    private (string Label, Func<Ctx, Task> Action)[] SymptomTiles() =>
    [
        ("증상 입력해서 원인 찾기", async c =>
        {
            var typed = c.Ask("어떤 증상인가요? 평소 말하듯 적으세요.\n예: 컴퓨터가 너무 느려요 / 인터넷이 자꾸 끊겨요 / 프린터가 안 돼요");
            if (string.IsNullOrWhiteSpace(typed)) { c.Echo("취소했습니다."); return; }
            typed = typed.Trim();
            if (typed.Length > 100) typed = typed[..100];
            var matches = Zennerix.Core.Symptoms.SymptomMatcher.Match(typed, 5);
            if (matches.Count == 0)
            {
                c.Echo($"'{typed}'에 맞는 증상을 찾지 못했습니다. 목록에서 고르세요.");
                var all = PickFromList(c);
                // A symptom picked by hand gets a score of 1.0, while the typed text is still
                // passed on as the query.
                if (all is not null) await RunSymptomAsync(c, all, typed, 1.0);
            }
            else
            {
                // The "not here" option is appended after the matches, so its index always equals
                // matches.Count; the check below depends on it staying last.
                var options = matches
                    .Select(x => $"{x.Symptom.Title}   [{x.Symptom.Category}] 일치도 {x.Score:0.00}")
                    .Append("여기에 없음 — 증상 목록에서 고르기")
                    .ToList();
                var pick = Choose($"'{typed}' — 가장 가까운 증상을 고르세요 (위가 더 가까움)", options);
                if (pick is not { } idx) { c.Echo("취소했습니다."); return; }
                if (idx == matches.Count) // the "여기에 없음" option
                {
                    var all = PickFromList(c);
                    if (all is not null) await RunSymptomAsync(c, all, typed, 1.0);
                }
                else await RunSymptomAsync(c, matches[idx].Symptom, typed, matches[idx].Score);
            }
        }),
        ("증상 목록에서 고르기 (100가지)", async c =>
        {
            var picked = PickFromList(c);
            // With no typed text, the symptom title stands in as the query.
            if (picked is not null) await RunSymptomAsync(c, picked, picked.Title, 1.0);
            else c.Echo("취소했습니다.");
        }),
        ("조치 결과 확인 (다시 점검)", async c =>
        {
            // Skips resolved records and those whose result is exactly "사용자 확인: 그대로", then keeps
            // the newest 15.
            var candidates = SymptomCenter.Read(_paths).Sessions
                .Where(x => !x.Resolved && x.Result != "사용자 확인: 그대로")
                .OrderByDescending(x => x.Created).Take(15).ToList();
            if (candidates.Count == 0)
            {
                c.Echo("확인할 증상 기록이 없습니다.");
                return;
            }
            var pick = Choose("결과를 확인할 증상 기록을 고르세요.",
                candidates.Select(x => $"{x.Id} · {x.Created:MM-dd HH:mm} · {x.SymptomTitle}" +
                    (x.Result.Length > 0 ? $" [{x.Result}]" : "")).ToList());
            // The index maps straight back because the menu was built from this same candidates
            // list.
            if (pick is { } i) await VerifySymptomAsync(c, candidates[i]);
        }),
        ("최근 증상 기록", c =>
        {
            var recent = SymptomCenter.Read(_paths).Sessions
                .OrderByDescending(x => x.Created).Take(30).ToList();
            if (recent.Count == 0) { c.Echo("증상 기록이 없습니다."); return Task.CompletedTask; }
            foreach (var s2 in recent)
                c.Echo($"{s2.Id} · {s2.Created:yyyy-MM-dd HH:mm} · {s2.SymptomTitle} · " +
                    $"1순위 {s2.Findings.FirstOrDefault()?.Title ?? "-"} · " +
                    $"{(s2.Result.Length > 0 ? s2.Result : "결과 미확인")}" +
                    (s2.By != "사용자" ? " · " + s2.By : ""));
            var open = Choose("보고서를 열 기록을 고르세요 (닫으면 목록만)",
                recent.Select(x => $"{x.Id} · {x.SymptomTitle}").ToList());
            // The report is written at the moment it is opened.
            if (open is { } i) OpenPath(Symptoms(c).WriteReport(recent[i]));
            return Task.CompletedTask;
        }),
    ];

    private Zennerix.Core.Symptoms.Symptom? PickFromList(Ctx c)
    {
        // Copied into a list so the chosen index maps back to the same category.
        List<string> cats = [.. Zennerix.Core.Symptoms.SymptomCatalog.Categories];
        var ci = Choose("어떤 종류의 증상인가요?",
            cats.Select(x => $"{x} ({Zennerix.Core.Symptoms.SymptomCatalog.All.Count(s => s.Category == x)}가지)").ToList());
        if (ci is null) return null;
        // Filters the same way as the counts above, so the picked index lines up with the listed
        // titles.
        var pool = Zennerix.Core.Symptoms.SymptomCatalog.All.Where(s => s.Category == cats[ci.Value]).ToList();
        var pi = Choose($"{cats[ci.Value]} — 증상을 고르세요", pool.Select(s => s.Title).ToList());
        // Null when the submenu itself got cancelled; callers treat null as "cancelled".
        return pi is null ? null : pool[pi.Value];
    }
}
