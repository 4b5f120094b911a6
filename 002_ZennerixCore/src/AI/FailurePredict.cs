using System.Globalization;
using Zennerix.Core.Monitoring;

namespace Zennerix.Core.AI;

/// <summary>
/// 고장 예측 — 남은 수명 추정. 사용 기록(<see cref="DailyMetric"/>)을 시계열로 보고 선형회귀로 수명 임계에 닿는 시점을 뽑는다.
/// </summary>
public static class FailurePredict
{
    public const int MinDays = 14;//이보다 짧으면 추세가 아니라 잡음
    public const int MinPoints = 10;

    /// <summary>
    /// 최소제곱 1차 회귀의 기울기·추세 현재값(+자료 수·기간 일수). 표본이 <see cref="MinPoints"/>개 미만이거나 기간이
    /// <see cref="MinDays"/>일보다 짧거나 분산이 없으면 null(=판단 보류).
    /// </summary>
    public static (double Slope, double Last, int Points, int Days)? Trend(IEnumerable<DailyMetric> series)
    {
        // Day must be exactly yyyy-MM-dd, or ParseExact throws FormatException.
        var pts = series.Select(m => (t: DateTime.ParseExact(m.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture), v: m.Value))
                        .OrderBy(p => p.t).ToList();
        // Points are counted, not distinct days, so duplicate days all count.
        if (pts.Count < MinPoints) return null;
        if ((pts[^1].t - pts[0].t).Days < MinDays) return null;

        double[] x = [.. pts.Select(p => (p.t - pts[0].t).TotalDays)];
        double[] y = [.. pts.Select(p => p.v)];
        double mx = x.Average(), my = y.Average();
        var den = x.Sum(v => (v - mx) * (v - mx));
        if (den == 0) return null;//측정일이 사실상 하루에 몰림(점들이 한 x에 겹침)
        double slope = x.Zip(y, (a, b) => (a - mx) * (b - my)).Sum() / den;
        // Last is the fitted value at the newest day, not the raw last reading. For x = 0..13
        // (mean 6.5), a y mean of 80 and a slope of −0.1, Last = 80 − 0.1·6.5 = 79.35.
        return (slope, my + slope * (x[^1] - mx), pts.Count, (pts[^1].t - pts[0].t).Days);
    }

    /// <summary>잔여 일수로 등급을 매긴다. 나빠지지 않는 추세(=null)는 정상.</summary>
    private static string Level(double? days) => days is null ? "정상" : days <= 90 ? "경고" : days <= 180 ? "주의" : "정상";

    /// <summary>일별 지표를 분석해 예측을 낸다.</summary>
    public static List<Prediction> Run(IEnumerable<DailyMetric> all, DateTime today)
    {
        // Materialized once because the rows are scanned several times.
        var rows = all.ToList();
        var outP = new List<Prediction>();

        // 배터리 잔존율 — 60%에 닿을 때까지의 일수를 낸다.
        var batt = rows.Where(m => m.Key == "battery.health_pct").ToList();
        if (batt.Count > 0)
        {
            var t = Trend(batt);
            if (t is null) outP.Add(new Prediction("battery.health_pct", "배터리", "자료 부족", null,
                    $"기록 {batt.Count}개 (필요: {MinPoints}개·{MinDays}일 이상)"));
            else
            {
                // Only a falling trend gets a day count, clamped at 0 if already below 60. For
                // Last 80 and slope −0.1, that is 200 days, which rates 정상.
                double? days = t.Value.Slope < 0 ? Math.Max(0, (t.Value.Last - 60) / -t.Value.Slope) : null;
                outP.Add(new Prediction("battery.health_pct", "배터리", Level(days), days is null ? null : Math.Round(days.Value),
                    $"기울기 {t.Value.Slope:0.000}%/일, 추세 현재 {t.Value.Last:0.0}% → 남은 일수 = ({t.Value.Last:0.0} − 60) / {-t.Value.Slope:0.000} = {(days is null ? "줄지 않음" : days.Value.ToString("0"))} (기록 {t.Value.Points}개·{t.Value.Days}일)"));
            }
        }

        // 디스크 수명 마모 % — 90%에 닿을 때까지의 일수를 낸다.
        foreach (var grp in rows.Where(m => m.Key.StartsWith("disk.", StringComparison.Ordinal) && m.Key.EndsWith(".wear", StringComparison.Ordinal))
                                .GroupBy(m => m.Key))
        {
            var t = Trend(grp);
            // Strips the five-character "disk." and ".wear", so "disk.sda.wear" gives "sda".
            var dev = grp.Key[5..^5];
            if (t is null)
            {
                outP.Add(new Prediction(grp.Key, $"디스크 {dev} 수명", "자료 부족", null, $"기록 {grp.Count()}개"));
                continue;
            }
            // For Last 72 and slope 0.2, (90 − 72) / 0.2 = 90 days, which rates 경고.
            double? days = t.Value.Slope > 0 ? Math.Max(0, (90 - t.Value.Last) / t.Value.Slope) : null;
            outP.Add(new Prediction(grp.Key, $"디스크 {dev} 수명", Level(days), days is null ? null : Math.Round(days.Value),
                $"기울기 {t.Value.Slope:0.000}%/일, 추세 현재 {t.Value.Last:0.0}% → 남은 일수 = (90 − {t.Value.Last:0.0}) / {t.Value.Slope:0.000} = {(days is null ? "늘지 않음" : days.Value.ToString("0"))}"));
        }

        // 디스크 read/write 에러 증가: 7일 전까지의 최대보다 최근 7일 최대가 크면 경고.
        foreach (var suffix in new[] { (".read_err", "읽기 오류"), (".write_err", "쓰기 오류") })
        foreach (var grp in rows.Where(m => m.Key.StartsWith("disk.", StringComparison.Ordinal) && m.Key.EndsWith(suffix.Item1, StringComparison.Ordinal))
                                .GroupBy(m => m.Key))
        {
            // Day strings are compared ordinally. This matches date order only because yyyy-MM-dd
            // is zero-padded. The cut day itself falls in the recent window.
            var cut = today.AddDays(-7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // NaN marks an empty side. A warning needs readings both before and after the cut.
            var prev = grp.Where(m => string.CompareOrdinal(m.Day, cut) < 0).Select(m => m.Value).DefaultIfEmpty(double.NaN).Max();
            var recent = grp.Where(m => string.CompareOrdinal(m.Day, cut) >= 0).Select(m => m.Value).DefaultIfEmpty(double.NaN).Max();
            if (!double.IsNaN(prev) && !double.IsNaN(recent) && recent > prev)
                outP.Add(new Prediction(grp.Key, $"디스크 {grp.Key[5..^suffix.Item1.Length]} {suffix.Item2}", "경고", null,
                    $"7일 전까지 최대 {prev:0} → 최근 7일 최대 {recent:0} (증가) — 백업 권장"));
        }
        return outP;
    }
}
