using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Zennerix.Core.Reporting;

/// 변경 기록·결과 알림 줄들을 한 줄 타임라인으로 모아 보여 준다(읽기 전용).
/// 실행 안 하고 되돌리기는 수행 이력 시트에 없어서 변경 기록의 (되돌리) 줄로 합친다.
public static class ActionTimeline
{
    public sealed record Entry(DateTime Time, string Kind, string What, string Result, bool DryRun);

    private static readonly string[] AutoTitles = ["자동 복구 완료","자동 복구 실패","자동 복구 (모의)",
        "유지보수 시간대 자동 조치","유지보수 자동 조치 못 함","신뢰 자동 조치 결과"];

    public static List<Entry> Build(IEnumerable<string[]> changeRows, IEnumerable<string[]> alertRows, DateTime from)
    {
        var list = new List<Entry>();
        // Change rows need at least four columns: time, mode, description and result. Shorter rows
        // are skipped.
        foreach (var r in changeRows.Where(r => r.Length >= 4))
        {
            // Rows with a time that can't be parsed, or that falls before from, are skipped.
            if (!Parse(r[0], out var t) || t < from) continue;
            var what = r[2];
            // The revert test must come first, so a revert line that mentions settings is still
            // counted as 되돌리기.
            string kind = what.Contains("되돌리", StringComparison.Ordinal) ? "되돌리기"
                : what.StartsWith("설정 일괄 저장", StringComparison.Ordinal) || what.Contains("설정:", StringComparison.Ordinal) || what.Contains("설정 (", StringComparison.Ordinal) ? "설정" : "변경";
            // Column 1 holding exactly "모의" marks the row as a dry run.
            list.Add(new Entry(t, kind, what, r[3], r[1] == "모의"));
        }
        foreach (var r in alertRows.Where(r => r.Length >= 3))
        {
            if (!Parse(r[0], out var t) || t < from) continue;
            var title = r[1];
            string? kind = title switch
            {
                "정기 점검 완료" => "점검",
                "승인 조치 결과" => "승인 조치",
                "사람 확인 필요" or "반복되는 문제 — 원인 확인 필요" => "확인 필요",
                _ when AutoTitles.Contains(title) => "자동 조치",
                _ => null,
            };
            // Alert titles not mapped above are left out of the timeline.
            if (kind != null)
                list.Add(new Entry(t, kind, title, r[2], title == "자동 복구 (모의)" || r[2].StartsWith("(모의", StringComparison.Ordinal)));
        }
        // Newest first. The day grouping in Html keeps this order, so days and rows inside each
        // day both run newest to oldest.
        return list.OrderByDescending(e => e.Time).ToList();
    }

    /// <summary>
    /// Accepts times with or without seconds, parsed with the invariant culture.
    /// </summary>
    private static bool Parse(string s, out DateTime t)
        => DateTime.TryParseExact(s, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"],
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t);

    public static string Html(IReadOnlyList<Entry> entries, string pc, DateTime from, DateTime now)
    {
        static string E(string s) => WebUtility.HtmlEncode(s);
        var sb = new StringBuilder("<!doctype html><html lang=ko><meta charset=utf-8><title>조치 이력</title><style>")
            .Append("body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#16212c;background:#f3f5f8}h1{color:#0f2f4a}h2{margin:22px 0 8px;color:#14456c;font-size:17px}")
            .Append(".row{display:flex;gap:10px;background:#fff;border-radius:10px;padding:9px 12px;margin:6px 0}.t{width:52px;color:#4a5868}.k{width:84px;font-weight:bold}")
            .Append(".w{flex:1}.r{color:#4a5868;font-size:13px}.dry{opacity:.6}.k.자동{color:#0a7c4a}.k.승인{color:#14456c}.k.되돌리기{color:#a35b00}.k.확인{color:#b3261e}.k.점검{color:#5b4bb3}")
            .Append(".sum{background:#fff;border-radius:10px;padding:12px;margin:10px 0}</style>")
            .Append($"<h1>조치 이력 — {E(pc)}</h1><p>{from:yyyy-MM-dd} ~ {now:yyyy-MM-dd HH:mm} · 읽기만 하는 보고서 (변경 기록·결과 알림에서 모음)</p>");
        var by = entries.GroupBy(e => e.Kind).ToDictionary(g => g.Key, g => g.Count());
        sb.Append("<div class=sum>")
            .Append(string.Join(" · ", new[] { "점검", "자동 조치", "승인 조치", "변경", "설정", "되돌리기", "확인 필요" }
                .Select(k => $"{k} {by.GetValueOrDefault(k)}")))
            .Append("</div>");
        if (entries.Count == 0)
            sb.Append("<p>이 기간에 기록된 점검·조치가 없습니다.</p>");
        foreach (var day in entries.GroupBy(e => e.Time.Date))
        {
            sb.Append($"<h2>{day.Key:yyyy-MM-dd (ddd)}</h2>");
            foreach (var e in day)
            {
                // The CSS class is the first word of Kind, e.g. "자동 조치" becomes "자동" and "확인 필요"
                // becomes "확인", to match the style rules above.
                var cls = e.Kind.Split(' ')[0];
                sb.Append($"<div class=\"row{(e.DryRun ? " dry" : "")}\"><span class=t>{e.Time:HH:mm}</span><span class=\"k {E(cls)}\">{E(e.Kind)}{(e.DryRun ? " (모의)" : "")}</span>")
                  .Append($"<span class=w>{E(e.What)}<br><span class=r>{E(e.Result.Length > 400 ? e.Result[..400] + "…" : e.Result)}</span></span></div>");
            }
        }
        return sb.Append("</html>").ToString();
    }

    public static string Save(string reportDir, IReadOnlyList<Entry> entries, string pc, DateTime from, DateTime now)
    {
        Directory.CreateDirectory(reportDir);
        // The name has minute precision, so a second save within the same minute overwrites the
        // first.
        var path = Path.Combine(reportDir, $"조치이력_{now:yyyyMMdd_HHmm}.html");
        // Written as UTF-8 with a BOM.
        File.WriteAllText(path, Html(entries, pc, from, now), new UTF8Encoding(true));
        return path;
    }
}
