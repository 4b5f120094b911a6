using System.Globalization;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Reporting;

namespace Zennerix.Core.Monitoring;

/// <summary>그날의 수집 결과를 DailyMetric 목록으로 펼친다 (순수 함수).</summary>
public static class DailyMetricsBuilder
{
    public sealed record Inputs(
        double? FreePct, long? FreeBytes,
        IReadOnlyList<(DateTime T, double? Cpu, double? Mem, double? DiskBusy)> Samples24h,
        IReadOnlyList<PhysicalDiskInfo> Disks,
        IReadOnlyList<BatteryInfo> Batteries,
        int? Crashes, int? Hangs, int? Shutdowns, int? Whea,
        double? Stability, int? Alerts);

    public static List<DailyMetric> Build(string day, Inputs i)
    {
        var l = new List<DailyMetric>();
        // Null, NaN and infinite values add no row, so a missing reading never turns into 0. Kept
        // values are rounded to two decimals.
        void Add(string k, double? v) { if (v is double d && !double.IsNaN(d) && !double.IsInfinity(d)) l.Add(new DailyMetric(day, k, Math.Round(d, 2))); }

        Add("sys.free_pct", i.FreePct);
        // Converts bytes to GiB: 536870912000 bytes gives 500.
        Add("sys.free_gb", i.FreeBytes is long b ? b / 1024.0 / 1024 / 1024 : null);

        Add("cpu.avg", Avg(i.Samples24h.Select(s => s.Cpu)));
        Add("mem.avg", Avg(i.Samples24h.Select(s => s.Mem)));
        // Max over an empty nullable sequence is null, so a day without memory samples writes no
        // mem.max row.
        Add("mem.max", i.Samples24h.Select(s => s.Mem).Where(v => v.HasValue).Max());
        Add("disk.busy_avg", Avg(i.Samples24h.Select(s => s.DiskBusy)));

        foreach (var x in i.Disks ?? Array.Empty<PhysicalDiskInfo>())
        {
            Add(MetricKeys.Disk(x.Name, "wear"), x.WearPercent);
            Add(MetricKeys.Disk(x.Name, "read_err"), x.ReadErrorsUncorrected);
            Add(MetricKeys.Disk(x.Name, "write_err"), x.WriteErrorsUncorrected);
            Add(MetricKeys.Disk(x.Name, "temp"), x.TemperatureC);
        }

        // 배터리 — 여러 개면 설계용량은 합계, 노화·내구력 수명은 가장 나쁜 값 1개만.
        // (값이 들쭉날쭉하면 배터리를 쓸 때마다 '상승'으로 잡히는 잡음 알림 방지)
        var designSum = i.Batteries.Sum(x => x.DesignMWh);
        var fullSum = i.Batteries.Sum(x => x.FullMWh);
        // Capacities are summed across batteries, and if either sum is 0 no battery rows are
        // written. Example: 45000 full over 50000 design gives 90.
        if (i.Batteries.Count > 0 && designSum > 0 && fullSum > 0)
        {
            Add("battery.health_pct", 100.0 * fullSum / designSum);
            Add("battery.full_mwh", fullSum);
            // 사이클: 반드시 '유효한' 측정만 기록한다.
            // 미지원 기기·값 없음인데 기록하면 '0'이 쌓이고, '실측 불가'가 실제 값으로 둔갑해
            // 캘린더의 🔋 배지가 거짓 정보를 띄운다 ("사이클은 0인데 무엇으로 바꿀까요?" 사례).
            var cy = i.Batteries.Max(x => x.CycleCount);
            Add("battery.cycles", cy > 0 ? cy : null);
        }

        Add("app.crashes", i.Crashes);
        Add("app.hangs", i.Hangs);
        Add("sys.unexpected_shutdowns", i.Shutdowns);
        Add("sys.whea", i.Whea);
        Add("stability.index", i.Stability);
        Add("alerts.count", i.Alerts);
        return l;
    }

    /// <summary>
    /// Averages only the present values and returns null when there are none, which Add then skips.
    /// </summary>
    static double? Avg(IEnumerable<double?> v)
    {
        var a = v.Where(x => x.HasValue).Select(x => x!.Value).ToList();
        return a.Count == 0 ? null : a.Average();
    }

    /// <summary>raw_metrics.csv에서 구간 [from,to) 행을 (T,cpu,mem,diskBusy)로.</summary>
    public static List<(DateTime T, double? Cpu, double? Mem, double? DiskBusy)> Samples(
        IEnumerable<string> files, DateTime from, DateTime to)
    {
        static double? N(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        var o = new List<(DateTime, double?, double?, double?)>();
        // A row needs at least five columns, and column 3 is not read. The range is half-open, so
        // a sample stamped exactly at to counts for the next window. Invariant parsing reads
        // "12.5" the same on any locale.
        foreach (var f in files)
            foreach (var r in SimpleCsv.Read(f))
                if (r.Length >= 5 && DateTime.TryParseExact(r[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) && t >= from && t < to)
                    o.Add((t, N(r[1]), N(r[2]), N(r[4])));
        return o;
    }

    public static int AlertCount(string alertCsv, DateTime from, DateTime to) =>
        SimpleCsv.Read(alertCsv).Count(r => r.Length >= 1 && DateTime.TryParseExact(r[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) && t >= from && t < to);
}
