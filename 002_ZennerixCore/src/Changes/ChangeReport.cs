using System.Net;
using System.Text;
using Zennerix.Core.Incidents;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Changes;

/// <summary>변경 추적 화면 한 줄. 되돌리기 정보를 미리 붙인 형태.</summary>
public sealed record ChangeLine(
    string Id, string Kind, string Title, string Before, string After,
    DateTime When, string AtSource, string State,
    string Grade, string Way, string Risk, string Suspect, double Confidence,
    string Basis, int SameTime);

/// <summary>표시용 묶음.</summary>
public sealed record ChangeSummary(
    DateTime? BaselineAt, string BaselineLabel,
    int Open, int Suspected, int Total, List<ChangeLine> Lines);

/// <summary>
/// 변경 추적 화면에 드러내는 것을 모은다. 화면·보고서·텍스트 목록이 이 한 곳을 거친다
/// (증명서·사건 묶음과 같은 원칙).
/// </summary>
public static class ChangeReport
{
    public const int MaxLines = 40;

    /// <summary>
    /// 표시할 변경을 고른다. 원인 의심 신뢰도가 높은 것을 먼저, 그다음 열린 것, 시각 내림차순.
    /// 원상복구된 것과, 닫혀 있고 의심도 없는 30일 넘은 변경은 숨긴다 (이력은 JSON에 남는다).
    /// </summary>
    public static List<ChangeLine> Lines(ChangeFile cf, IncidentFile inc, DateTime now, int max = MaxLines)
    {
        // AnalyzeAll can yield several entries for one change id, and ToDictionary throws on
        // duplicate keys. Grouping keeps only the first suspicion per id.
        var sus = ChangeAnalysis.AnalyzeAll(cf, inc, now)
            .GroupBy(x => x.Change.Id).ToDictionary(g => g.Key, g => g.First().Suspicion);

        // Changes with no suspicion sort at -1, so they fall below every suspected change, even
        // one with confidence 0. Reverted changes are always dropped. Suspected ones stay however
        // old they are.
        return cf.Changes
            .Where(c => c.State != "원래대로" && (c.IsOpen || c.DetectedAt >= now.AddDays(-30) || sus.ContainsKey(c.Id)))
            .OrderByDescending(c => sus.TryGetValue(c.Id, out var s) ? s.Confidence : -1)
            .ThenByDescending(c => c.IsOpen)        // 같은 신뢰도면 열린 것을 위로
            .ThenByDescending(c => c.When)
            .Take(max)
            .Select(c =>
            {
                var opt = RevertCatalog.For(c, cf.Baseline);
                // s is null for unsuspected changes, so Suspect becomes "" and Confidence 0. An
                // empty Suspect is how every view tells "not suspected".
                sus.TryGetValue(c.Id, out var s);
                return new ChangeLine(
                    c.Id, c.KindText, Clip(c.Title, 160), Clip(c.Before, 160), Clip(c.After, 200),
                    c.When, c.AtSource, c.State,
                    opt.GradeText, opt.Title, FixCatalog.Korean(opt.Risk),
                    s?.EffectTitle ?? "", s?.Confidence ?? 0,
                    Clip(s?.Basis ?? "", 300), ChangeAnalysis.SameTime(cf, c));
            }).ToList();
    }
    public static ChangeSummary Summarize(ChangeFile cf, IncidentFile inc, DateTime now)
    {
        // Suspected counts only these at most 40 lines. Open and Total count every change.
        var lines = Lines(cf, inc, now, MaxLines);
        return new(cf.Baseline?.Taken, cf.Baseline?.Label ?? "",
            Open: cf.Changes.Count(c => c.IsOpen && !c.Safer),
            Suspected: lines.Count(l => l.Suspect.Length > 0),
            Total: cf.Changes.Count(c => c.State != "원래대로"),
            Lines: lines);
    }

    /// <summary>
    /// For example, a 200-character string with n = 160 becomes 160 characters plus "…", 161 in
    /// all.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    // ─── 텍스트 보고서(UI가 그대로 그린다) ───────────────────────────

    public static IEnumerable<string> Text(ChangeFile cf, IncidentFile inc, DateTime now)
    {
        var b = cf.Baseline;
        if (b is null)
        {
            yield return "기준점이 아직 없습니다. '기준점 저장'을 누르면 지금 상태를 기록합니다.";
            yield break;
        }
        yield return $"기준점: {b.Taken.ToLocalTime():yyyy-MM-dd HH:mm} ({b.Label})" +
                     $" · 프로그램 {b.Programs.Count} · 업데이트 {b.Updates.Count}" +
                     $" · 드라이버 {b.Drivers.Count} · 서비스 {b.Services.Count}" +
                     $" · 시작 항목 {b.Startup.Count} · 예약 작업 {b.Tasks.Count}" +
                     $" · 감시 설정 {b.Settings.Count}";
        if (b.Missing.Count > 0)
            yield return "  읽지 못해 비교에서 뺀 항목: " + string.Join(", ", b.Missing);

        // The text and HTML reports use a cap of 200 instead of MaxLines, so they can show more
        // than the screen.
        var lines = Lines(cf, inc, now, max: 200);
        if (lines.Count == 0) { yield return "기준점 이후 바뀐 것이 없습니다."; yield break; }
        int i = 0;
        foreach (var l in lines)
        {
            // Numbering starts at 1.
            yield return $"{++i}. [{l.State}] {l.Kind}: {l.Title}";
            yield return $"     {(l.Before.Length > 0 ? l.Before + " → " : "")}{l.After}" +
                         $"   · 시각 {l.When.ToLocalTime():MM-dd HH:mm} ({l.AtSource})";
            if (l.Suspect.Length > 0)
                yield return $"     ⚠ 원인 의심: {l.Suspect} — 신뢰도 {l.Confidence:0.00}. {l.Basis}" +
                             (l.SameTime > 0 ? $" · 같은 때 바뀐 다른 변경 {l.SameTime}건 (원인을 하나로 좁힐 수 없음)" : "");
            yield return $"     되돌리기: {l.Grade} — {l.Way} (위험도 {l.Risk})";
        }
    }

    /// <summary>
    /// The name has minute resolution, so two reports made in the same minute get the same name.
    /// </summary>
    public static string FileName(DateTime now) => $"변경추적보고서_{now:yyyyMMdd_HHmm}.html";

    public static string Html(ChangeFile cf, IncidentFile inc, DateTime now, string machine, string version)
    {
        // Every string from the data goes through E. Only numbers and dates are written raw.
        static string E(string t) => WebUtility.HtmlEncode(t);
        var b = cf.Baseline;
        var lines = Lines(cf, inc, now, max: 200);
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><title>변경 추적 보고서</title><style>")
          .Append("body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1b2a3a}table{border-collapse:collapse;width:100%;font-size:13px}")
          .Append("th,td{border-bottom:1px solid #dde3ea;padding:6px 8px;text-align:left;vertical-align:top}th{background:#f3f6f9}td:nth-child(4){white-space:nowrap}")
          .Append(".pill{display:inline-block;border-radius:10px;padding:1px 8px;font-size:12px}.red{background:#fde2e1;color:#b42318}.amber{background:#fff1d6;color:#93590b}.green{background:#dcf5e7;color:#16794a}.gray{background:#eef1f4;color:#555}")
          .Append(".sub{color:#667;font-size:12px}</style></head><body>")
          .Append($"<h1>변경 추적 보고서</h1><p class=sub>{E(machine)} · {now.ToLocalTime():yyyy-MM-dd HH:mm} · Zennerix {E(version)} · 읽기만 해서 만든 보고서입니다</p>");
        // Even the early return closes body and html.
        if (b is null) return sb.Append("<p>기준점이 없습니다.</p></body></html>").ToString();
        sb.Append($"<p>기준점: <b>{b.Taken.ToLocalTime():yyyy-MM-dd HH:mm}</b> ({E(b.Label)})" +
                  $" · 프로그램 {b.Programs.Count} · 업데이트 {b.Updates.Count} · 드라이버 {b.Drivers.Count}" +
                  $" · 서비스 {b.Services.Count} · 시작 항목 {b.Startup.Count} · 예약 작업 {b.Tasks.Count} · 감시 설정 {b.Settings.Count}</p>");
        // Same counting rules as Summarize: Safer changes are not counted as open.
        sb.Append($"<p>열린 변경 {cf.Changes.Count(c => c.IsOpen && !c.Safer)}건 · 원인 의심 {lines.Count(l => l.Suspect.Length > 0)}건</p>");
        sb.Append("<table><tr><th>변경</th><th>전 → 후</th><th>시각</th><th>상태</th><th>원인 의심</th><th>되돌리기</th></tr>");
        foreach (var l in lines)
        {
            // Confidence 0.6 and above shows red, anything below shows amber.
            var susHtml = l.Suspect.Length == 0 ? "<span class=sub>-</span>"
                : $"<span class=\"pill {(l.Confidence >= 0.6 ? "red" : "amber")}\">{E(l.Suspect)} {l.Confidence:0.00}</span>" +
                  $"<div class=sub>{E(l.Basis)}{(l.SameTime > 0 ? $" · 같은 때 바뀐 다른 변경 {l.SameTime}건" : "")}</div>";
            sb.Append($"<tr><td><b>{E(l.Kind)}</b><br>{E(l.Title)}</td>" +
                      $"<td>{E(l.Before)}{(l.Before.Length > 0 ? " → " : "")}{E(l.After)}</td>" +
                      $"<td>{l.When.ToLocalTime():MM-dd HH:mm}<div class=sub>{E(l.AtSource)}</div></td>" +
                      $"<td>{E(l.State)}</td>" +
                      $"<td>{susHtml}</td>" +
                      $"<td>{E(l.Grade)}<div class=sub>{E(l.Way)} · 위험도 {E(l.Risk)}</div></td></tr>");
        }
        if (lines.Count == 0) sb.Append("<tr><td colspan=6 class=sub>기준점 이후 바뀐 것이 없습니다.</td></tr>");
        // Worked example of the stated formula: weight 0.8, first occurrence 12 hours after the
        // change, three occurrences. Proximity is max(0.3, 1 − 12/48) = 0.75, so confidence is 0.8
        // × 0.75 + 0.05 × 2 = 0.70.
        sb.Append("</table><p class=sub>원인 의심 신뢰도 = min(0.95, 규칙 가중치 × 시간 근접도 + 0.05 × (변경 뒤 발생 수 − 1)), " +
                  "시간 근접도 = max(0.3, 1 − 변경 뒤 첫 발생까지 시간/48). " +
                  "오류율 비 = (변경 후 발생 수/일수) ÷ (max(변경 전 7일 발생 수, 0.5)/7). " +
                  "같은 때 여러 변경이 있으면 모두 후보가 되므로 '의심'으로만 표시합니다.</p></body></html>");
        return sb.ToString();
    }
}
