using System.Text;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Results;
using System.Net;

namespace Zennerix.Core.Reporting;

/// <summary>
/// 점검 보고서의 HTML 판. 상단에 건강 점수,
/// 이번 대비 지난 점검 비교, 오류·경고 항목별 쉬운 설명, 그리고 전체 결과표까지 합친 화면 보고서다.
/// 인터넷·자바스크립트 없이 파일 하나로 열린다.
/// </summary>
public static class HtmlReport
{
    public static string Build(ResultSet results, Comparison? cmp, string computerName, DateTime now, string version)
    {
        int score = results.Score;
        // Thresholds pick the CSS class for the score box: 95 gives "ok", 75 gives "warn", 50
        // gives "danger". The grade text from ResultSet.Grade has its own separate tiers.
        string scoreClass = score >= 90 ? "ok" : score >= 70 ? "warn" : "danger";
        int dangerCount = results.Count(Status.Danger);
        int warnCount = results.Count(Status.Warn);
        int okCount = results.Count(Status.Ok);

        IReadOnlyList<string> todo = results.TodoList(5);
        // With an empty to-do list, a single "keep it up" item is shown so the list is never
        // blank.
        string todoHtml = todo.Count > 0
            ? string.Concat(todo.Select(t => "<li>" + Enc(t) + "</li>"))
            : "<li>지금 할 일이 없습니다. 이 상태를 유지하세요.</li>";

        // 지난 점검 비교 — 같은 장비가 나아지는 중인지 악화 중인지를 한눈에
        string compareHtml;
        if (cmp is null)
        {
            compareHtml = "<p class=\"muted\">이번이 첫 점검입니다. 다음 점검부터 지난 결과와 비교합니다.</p>";
        }
        else
        {
            // Only positive diffs get a "+". Negative values print their own "-", and zero prints
            // plain "0".
            string sign = cmp.Diff > 0 ? "+" : "";
            string lis = string.Concat(cmp.New.Select(r => $"<li class='nw'>새로 생김 · [{Enc(StatusText.Korean(r.Status))}] {Enc(r.Item)}</li>"))
                       + string.Concat(cmp.Resolved.Select(r => "<li class='rs'>해결됨 · " + Enc(r.Item) + "</li>"));
            // If nothing is new and nothing is resolved, a "no changes" line fills the otherwise
            // empty list.
            if (lis.Length == 0) lis = "<li>달라진 문제 항목이 없습니다.</li>";
            compareHtml = $"<p>지난 점검({Enc(cmp.PrevTime)}) <b>{cmp.PrevScore}점</b> → 이번 <b>{score}점</b> ({sign}{cmp.Diff})</p><ul>{lis}</ul>";
        }

        // 전체 결과표
        var rows = new StringBuilder();
        foreach (CheckResult r in results.Sorted())
        {
            // The row class from RowClass must match the tr.danger, tr.warn, tr.ok and tr.info
            // badge styles in the stylesheet below.
            rows.Append($"<tr class='{RowClass(r.Status)}'><td><span class='badge'>{Enc(StatusText.Korean(r.Status))}</span></td>" +
                        $"<td>{Enc(r.Area)}</td><td>{Enc(r.Item)}</td><td>{Enc(r.Value)}</td><td>{Enc(r.Action)}</td></tr>\n");
        }

        // 오류별 쉬운 설명 (증상·원인·해결순서·에스컬레이션·근거)
        var kb = new StringBuilder();
        foreach ((KbEntry e, List<CheckResult> items) in KnowledgeBase.ForResults(results.Items))
        {
            kb.Append($"<details><summary><b>{Enc(e.Title)}</b> — {Enc(string.Join(", ", items.Select(i => i.Item)))}</summary>");
            kb.Append($"<p>{Enc(e.Summary)}</p><p class='muted'>흔한 원인: {Enc(string.Join(" · ", e.Causes))}</p><ol>");
            foreach (KbStep s in e.Steps)
                kb.Append($"<li>{Enc(s.Text)}{(s.Fix is FixKey f ? $" <span class='muted'>(Zennerix 수정: {Enc(f.ToString())})</span>" : "")}</li>");
            kb.Append($"</ol><p class='muted'>더 할 일: {Enc(e.Escalate)}<br>근거: {Enc(e.Basis)}");
            foreach (KbSource src in e.Sources) kb.Append($"<br>· {Enc(src.Title)}: {Enc(src.Url)}");
            kb.Append("</p></details>");
        }
        // The knowledge base returned no entries, so a placeholder paragraph replaces the section.
        string kbHtml = kb.Length > 0 ? kb.ToString() : "<p class=\"muted\">위험·주의 항목이 없습니다.</p>";

        string ts = now.ToString("yyyy-MM-dd HH:mm");
        // CSS braces are doubled because this is an interpolated string. A single brace would open
        // an interpolation hole.
        return
$"<!DOCTYPE html>\n<html lang=\"ko\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
$"<title>Zennerix 점검 보고서 {Enc(ts)}</title>\n" +
$"<style>\n" +
$" body{{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1f2328;background:#fafafa}}\n" +
$" h1{{font-size:22px;margin:0 0 4px}} .sub{{color:#666;margin:0 0 16px}} h2{{font-size:17px;margin:22px 0 8px}}\n" +
$" .top{{display:flex;gap:16px;align-items:center;flex-wrap:wrap;margin-bottom:8px}}\n" +
$" .score{{padding:10px 20px;border-radius:10px;background:#fff;border:2px solid #ddd;text-align:center;font-weight:600}}\n" +
$" .score .num{{font-size:34px;line-height:1.1}} .score.ok{{border-color:#2e7d32;color:#2e7d32}}\n" +
$" .score.warn{{border-color:#b26a00;color:#b26a00}} .score.danger{{border-color:#c62828;color:#c62828}}\n" +
$" .sum{{display:flex;gap:12px}} .sum div{{padding:10px 16px;border-radius:8px;background:#fff;border:1px solid #ddd;font-weight:600}}\n" +
$" .sum .d{{color:#c62828}} .sum .w{{color:#b26a00}} .sum .o{{color:#2e7d32}}\n" +
$" table{{border-collapse:collapse;width:100%;background:#fff;font-size:14px}}\n" +
$" th,td{{border:1px solid #e1e1e1;padding:8px;text-align:left;vertical-align:top}} th{{background:#f0f3f6}}\n" +
$" .badge{{display:inline-block;min-width:36px;text-align:center;padding:2px 6px;border-radius:4px;font-weight:600}}\n" +
$" tr.danger .badge{{background:#fde2e1;color:#c62828}} tr.warn .badge{{background:#fff1d6;color:#b26a00}}\n" +
$" tr.ok .badge{{background:#e3f4e4;color:#2e7d32}} tr.info .badge{{background:#eceff1;color:#546e7a}}\n" +
$" details{{background:#fff;border:1px solid #e1e1e1;border-radius:6px;padding:6px 10px;margin:6px 0}} summary{{cursor:pointer}}\n" +
$" .muted{{color:#666;font-size:13px}} li.nw{{color:#b26a00}} li.rs{{color:#2e7d32}} .foot{{color:#888;font-size:12px;margin-top:12px}}\n" +
$"</style></head><body>\n" +
$"<h1>Zennerix 점검 보고서</h1>\n" +
$"<p class=\"sub\">{Enc(computerName)} · {Enc(ts)} · Zennerix {Enc(version)}</p>\n" +
$"<div class=\"top\">\n" +
$" <div class=\"score {scoreClass}\"><div class=\"num\">{score}</div><div>건강 점수 · {Enc(ResultSet.Grade(score))}</div></div>\n" +
$" <div class=\"sum\"><div class=\"d\">위험 {dangerCount}</div><div class=\"w\">주의 {warnCount}</div><div class=\"o\">정상 {okCount}</div></div>\n" +
$"</div>\n" +
$"<p class=\"muted\">점수 계산: 100 - 15 × 위험 {dangerCount}건 - 5 × 주의 {warnCount}건 = {score}점 (0점 미만은 0점). " +
$"90점 이상 좋음 · 70점 이상 보통 · 50점 이상 관리 필요 · 그 아래 점검 시급</p>\n" +
$"<h2>지금 할 일</h2><ol>{todoHtml}</ol>\n" +
$"<h2>오류별 원인과 조치 순서</h2>{kbHtml}\n" +
$"<h2>지난 점검과 비교</h2>{compareHtml}\n" +
$"<h2>전체 결과</h2>\n" +
$"<table><thead><tr><th>상태</th><th>영역</th><th>항목</th><th>값</th><th>권장 조치</th></tr></thead>\n" +
$"<tbody>\n{rows}</tbody></table>\n" +
$"<p class=\"foot\">점검은 시스템을 변경하지 않습니다. 수정은 관리자가 승인한 항목만 실행합니다.</p>\n" +
$"</body></html>";
    }

    /// <summary>
    /// Every value placed in the page passes through here. Null becomes an empty string, and
    /// characters like &lt; and &amp; are shown as text instead of being read as markup.
    /// </summary>
    internal static string Enc(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Any status other than Danger, Warn or Ok is styled as "info".
    /// </summary>
    internal static string RowClass(Status s) => s switch { Status.Danger => "danger", Status.Warn => "warn", Status.Ok => "ok", _ => "info" };
}
