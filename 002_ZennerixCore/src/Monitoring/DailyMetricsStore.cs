using System.Globalization;
using System.Text;
using Zennerix.Core.Reporting;
using Zennerix.Core.Safety;

namespace Zennerix.Core.Monitoring;

/// <summary>날짜별 지표 한 줄씩 (추가 전용).</summary>
public sealed class DailyMetricsStore
{
    public const int KeepDays = 400; // 13개월 — 작년 동월 비교
    private const string Header = "날짜,항목,값";
    private readonly string _file;
    public DailyMetricsStore(string logDir) => _file = Path.Combine(logDir, "daily_metrics.csv");
    public string File => _file;

    public List<DailyMetric> ReadAll()
    {
        var o = new List<DailyMetric>();
        // The 10-character check accepts only yyyy-MM-dd days. The header row fails the number
        // parse and is skipped.
        foreach (var r in SimpleCsv.Read(_file))
            if (r.Length >= 3 && r[0].Length == 10 && double.TryParse(r[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                o.Add(new DailyMetric(r[0], r[1], v));
        return o;
    }

    /// <summary>
    /// An ordinal max works because yyyy-MM-dd sorts chronologically. Returns null when the file
    /// has no rows.
    /// </summary>
    public string? LastDay() => ReadAll().Select(m => m.Day).DefaultIfEmpty().Max(StringComparer.Ordinal);

    /// <summary>하루(또는 여러 날)를 추가하고 400일보다 오래된 줄은 버린 뒤 전체를 다시 쓴다.</summary>
    public bool Append(string day, IReadOnlyList<DailyMetric> metrics, DateTime today)
    {
        var all = ReadAll();
        // Returns false without writing when there is nothing to add or the day is already stored,
        // so a rerun never duplicates a day.
        if (metrics.Count == 0 || all.Any(m => m.Day == day)) return false;
        var cut = today.AddDays(-KeepDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var kept = all.Where(m => string.CompareOrdinal(m.Day, cut) >= 0).ToList();
        kept.AddRange(metrics);

        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var sb = new StringBuilder(Header).Append(Environment.NewLine);
        foreach (var m in kept.OrderBy(m => m.Day, StringComparer.Ordinal).ThenBy(m => m.Key, StringComparer.Ordinal))
            sb.Append(CsvChangeLog.Quote(m.Day)).Append(',').Append(CsvChangeLog.Quote(m.Key)).Append(',')
              .Append(m.Value.ToString("0.##", CultureInfo.InvariantCulture)).Append(Environment.NewLine);
        // The full text goes to a temp file first and is then moved over the target, so a failed
        // write leaves the previous file intact.
        var tmp = _file + ".tmp";
        System.IO.File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(true));
        System.IO.File.Move(tmp, _file, overwrite: true);
        return true;
    }

    /// <summary>cursor 이후 지원된 날(최대 maxDays)에 속한 모든 지표. cursor==null이면 전부.</summary>
    public List<DailyMetric> Since(string? cursor, int maxDays = 30)
    {
        var all = ReadAll().Where(m => cursor == null || string.CompareOrdinal(m.Day, cursor) > 0).ToList();
        var days = all.Select(m => m.Day).Distinct().OrderBy(d => d, StringComparer.Ordinal).Take(maxDays).ToHashSet();
        return all.Where(m => days.Contains(m.Day)).ToList();
    }
}
