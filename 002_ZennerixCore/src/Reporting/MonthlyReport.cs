using System.Globalization;
using System.Text;
using Zennerix.Core.Results;

namespace Zennerix.Core.Reporting;

public static class MonthlyReport
{
    public static string FileName(DateTime month) => $"월간보고서_{month:yyyy-MM}.html";

    /// <summary>결과 이력에서 건강 점수 추이를 뽑는다.</summary>
    public static List<ScorePoint> ScoreHistory(string historyDir, DateTime from, DateTime to) =>
        new HistoryStore(historyDir).LoadAll()
            .Select(h => (h, t: SimpleCsv.Time(h.Time)))
            .Where(x => x.t >= from && x.t < to)
            .Select(x => new ScorePoint(x.t!.Value, x.h.Score,
                x.h.Results.Count(r => r.Status == Status.Danger),
                x.h.Results.Count(r => r.Status == Status.Warn)))
            .OrderBy(p => p.Time)
            .ToList();

    public static string ScoreSvg(IReadOnlyList<ScorePoint> pts, int w = 640, int h = 180)
    {
        // An empty list returns a message paragraph, so pts[0] and pts[^1] below always have an
        // element.
        if (pts.Count == 0) return "<p class=\"muted\">점검 기록이 없습니다.</p>";
        const int pad = 36;
        // Plot area with the defaults: iw = 640 - 36 - 12 = 592, ih = 180 - 12 - 24 = 144; 12 is
        // the top margin and 24 at the bottom leaves room for the axis labels.
        double iw = w - pad - 12, ih = h - 12 - 24;
        // x는 시간에 비례(양 끝 + 비율) — 등간격이 아님
        var span = (pts[^1].Time - pts[0].Time).TotalSeconds;
        // If all points share one time, span is 0 and every point sits at the centre, pad + iw/2 =
        // 332. Score 100 maps to y 12 and score 0 to y 156.
        var xy = pts.Select(p => (x: pad + (span > 0 ? iw * (p.Time - pts[0].Time).TotalSeconds / span : iw / 2),
            y: 12 + ih * (1 - p.Score / 100.0))).ToList();
        var sb = new StringBuilder();
        sb.Append($"<svg viewBox='0 0 {w} {h}' width='100%' style='max-width:{w}px' role='img' aria-label='건강 점수 추이'>");
        foreach (var band in new[] { 0, 50, 70, 90, 100 })
        {
            var y = 12 + ih * (1 - band / 100.0);
            sb.Append($"<line x1='{pad}' x2='{w - 12}' y1='{Fmt(y)}' y2='{Fmt(y)}' stroke='#e3e6ea'/>");
            sb.Append($"<text x='{pad - 6}' y='{Fmt(y + 4)}' font-size='10' text-anchor='end' fill='#888'>{band}</text>");
        }
        sb.Append($"<polyline fill='none' stroke='#1d4e89' stroke-width='2' points='{string.Join(" ", xy.Select(p => Fmt(p.x) + "," + Fmt(p.y)))}'/>");
        for (var i = 0; i < pts.Count; i++)
            sb.Append($"<circle cx='{Fmt(xy[i].x)}' cy='{Fmt(xy[i].y)}' r='3' fill='#1d4e89'><title>{pts[i].Time:MM-dd HH:mm} {pts[i].Score}점</title></circle>");
        var (left, right) = AxisLabels(pts[0].Time, pts[^1].Time);
        // A zero span gets one centred label under the centred point instead of two end labels.
        if (span <= 0)
            sb.Append($"<text x='{Fmt(pad + iw / 2)}' y='{h - 6}' font-size='10' fill='#888' text-anchor='middle'>{left}</text></svg>");
        else
            sb.Append($"<text x='{pad}' y='{h - 6}' font-size='10' fill='#888'>{left}</text><text x='{w - 12}' y='{h - 6}' font-size='10' fill='#888' text-anchor='end'>{right}</text></svg>");
        return sb.ToString();
    }

    /// <summary>시계열 달력과 같은 월 형식 — 같은 탭 안의 "MM-dd HH:mm"/"HH:mm" 혼용 해소.</summary>
    public static (string left, string right) AxisLabels(DateTime first, DateTime last) =>
        first.Date == last.Date
            ? (first.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture), last.ToString("HH:mm", CultureInfo.InvariantCulture))
            : (first.ToString("MM-dd", CultureInfo.InvariantCulture), last.ToString("MM-dd", CultureInfo.InvariantCulture));

    /// <summary>로그 줄(작업명)을 구분으로 — 집계와 달력 범례가 함께 씀.</summary>
    public static string Category(string task)
    {
        string[] install = { "Windows 서비스 ", "서비스 중지", "서비스 시작", "서비스 다시 시작", "시스템 PATH", "프로그램 복사", "설치 폴더" };
        // Backup keywords match anywhere in the name and are checked before the install prefixes,
        // so a name that fits both counts as 백업.
        if (new[] { "백업", "표식 파일", "꺼내기", "시스템 이미지" }.Any(k => task.Contains(k, StringComparison.Ordinal)))
            return "백업";
        return install.Any(k => task.StartsWith(k, StringComparison.Ordinal)) ? "설치·서비스" : "수정";
    }

    public static string Build(DateTime month, IReadOnlyList<ScorePoint> scores, string alertCsv, string changeCsv,
        string computerName, DateTime now, string version, string? appProblemCsv = null)
    {
        // Only the year and month of month are used. AddMonths rolls December into January of the
        // next year.
        var from = new DateTime(month.Year, month.Month, 1);
        var to = from.AddMonths(1);
        var monthKey = from.ToString("yyyy-MM");

        string healthCard = scores.Count > 0
            ? $"점검 {scores.Count}회 · 평균 {scores.Average(p => p.Score):0}점 · " +
              $"최저 {scores.Min(p => p.Score)}점 · 최고 {scores.Max(p => p.Score)}점 · " +
              $"마지막 {scores[^1].Score}점"
            : "이 달의 점검 기록이 없습니다.";

        // Rows need at least time, kind and one more field. A time SimpleCsv.Time cannot read
        // compares false with both bounds, so the row is dropped.
        var alerts = SimpleCsv.Read(alertCsv).Where(r => r.Length >= 3 && InMonth(r[0])).ToList();
        var alertBody = string.Concat(alerts.GroupBy(r => r[1]).OrderByDescending(g => g.Count())
            .Select(g => $"<tr><td>{Html(g.Key)}</td><td>{g.Count()}회</td></tr>"));
        if (alertBody.Length == 0) alertBody = "<tr><td colspan=\"2\">알림 없음</td></tr>";

        // 멈춤·충돌 통합 상위 — 충돌 0 · 멈춤 15가 다른 충돌 있는 달을 덮던 문제
        var appIssueBody = string.Concat((appProblemCsv == null ? new List<string[]>()
            : SimpleCsv.Read(appProblemCsv).Where(r => r.Length >= 3 && InMonth(r[0])).ToList())
            .GroupBy(r => r[1], StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).Take(10)
            .Select(g => $"<tr><td>{Html(g.Key)}</td>" +
                $"<td>{g.Count(r => r[2] == "충돌")}회</td><td>{g.Count(r => r[2] == "멈춤")}회</td></tr>"));
        // Names are grouped case-insensitively and ranked by all their rows. A row whose r[2] is
        // neither 충돌 nor 멈춤 still counts toward the ranking but appears in neither column. A null
        // appProblemCsv yields this empty row.
        if (appIssueBody.Length == 0) appIssueBody = "<tr><td colspan=\"3\">기록 없음</td></tr>";

        var changes = SimpleCsv.Read(changeCsv)
            .Where(r => r.Length >= 4 && r[1] == "실제" && InMonth(r[0])).ToList();
        // 구분마다 완료·실패를 따로 (백업 수 세기가 여기에 집계됨)
        string CategoryCard(string c)
        {
            // 완료 must match exactly, while any result starting with 실패 counts as a failure. Other
            // results, such as memo lines, are counted in neither.
            int done = changes.Count(r => Category(r[2]) == c && r[3] == "완료");
            int failed = changes.Count(r => Category(r[2]) == c && r[3].StartsWith("실패", StringComparison.Ordinal));
            return $"<div class=\"card\">{c} 완료 {done}건 · 실패 {failed}건</div>";
        }
        var categoryCards = string.Concat(new[] { "수정", "백업", "설치·서비스" }.Select(CategoryCard));
        // Keeps the last 40 rows in file order, not sorted by time.
        var changeBody = string.Concat(changes.TakeLast(40).Select(r =>
            $"<tr><td>{Html(r[0])}</td><td>{Html(Category(r[2]))}</td><td>{Html(r[2])}</td><td>{Html(r[3])}</td></tr>"));
        if (changeBody.Length == 0) changeBody = "<tr><td colspan=\"4\">변경 기록 없음</td></tr>";

        // With $$, single braces in the CSS are literal and only {{ }} interpolates.
        return $$"""
            <!DOCTYPE html><html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
            <title>Zennerix 월간 보고서 {{monthKey}}</title>
            <style>
             body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1f2328;background:#fafafa;max-width:980px}
             h1{font-size:22px;margin:0 0 4px} h2{font-size:17px;margin:24px 0 8px} .muted{color:#666;font-size:13px}
             .cards{display:flex;gap:12px;flex-wrap:wrap} .card{background:#fff;border:1px solid #ddd;border-radius:8px;padding:10px 16px;font-weight:600}
             table{border-collapse:collapse;width:100%;background:#fff;font-size:14px} th,td{border:1px solid #e1e1e1;padding:6px 8px;text-align:left} th{background:#f0f3f6}
            </style></head><body>
            <h1>Zennerix 월간 보고서 · {{monthKey}}</h1>
            <p class="muted">{{Html(computerName)}} · 만든 날 {{now:yyyy-MM-dd HH:mm}} · Zennerix {{Html(version)}}</p>
            <div class="cards"><div class="card">{{Html(healthCard)}}</div><div class="card">알림 {{alerts.Count}}건</div>{{categoryCards}}</div>
            <h2>건강 점수 추이</h2>{{ScoreSvg(scores)}}
            <p class="muted">점수 = 100 - 15 × 위험 - 5 × 주의. 회색 선 50·70·90은 등급 경계(관리 필요·보통·좋음)입니다. 가로축은 점검 시각에 비례합니다.</p>
            <h2>모니터링 알림</h2><table><tr><th>종류</th><th>횟수</th></tr>{{alertBody}}</table>
            <h2>프로그램 충돌·멈춤 (많은 순 10개)</h2><table><tr><th>프로그램</th><th>충돌</th><th>멈춤</th></tr>{{appIssueBody}}</table>
            <h2>이 달의 실제 변경 기록 (최근 40건)</h2><p class="muted">완료·실패 건수는 작업 단위입니다 (결과 메모 줄은 세지 않음). 구분은 작업 이름으로 나눕니다.</p><table><tr><th>시간</th><th>구분</th><th>작업</th><th>결과</th></tr>{{changeBody}}</table>
            </body></html>
            """;

        // The month is half-open: [first day, first day of next month).
        bool InMonth(string s) { var t = SimpleCsv.Time(s); return t >= from && t < to; }
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal mark; a comma would break the SVG coordinates
    /// and the polyline point list.
    /// </summary>
    internal static string Fmt(double v) => Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);
    internal static string Html(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");
}
