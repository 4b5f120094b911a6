using Zennerix.Core.Monitoring;

namespace Zennerix.Core.Intelligence;

/// <summary>
/// Bridges the observed daily metric stream into derived daily health rows.
/// Callers provide the sample stream and receive the derived rows.
/// </summary>
public static class DailyHealthBridge
{
    /// <summary>Derived daily health score metric.</summary>
    public const string ScoreKey = "health.daily_score";
    /// <summary>Count of currently assessable health indicators.</summary>
    public const string ObservedKey = "health.daily_observed";

    /// <summary>
    /// Converts metric samples into derived rows for the supplied day. The
    /// score row is only produced when at least three indicators were observed.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="metrics"/> is null.</exception>
    public static IReadOnlyList<DailyMetric> Evaluate(string day, IReadOnlyList<DailyMetric> metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);

        // Only samples for the requested day with finite values count. When a key repeats, the
        // last sample in input order wins.
        var byKey = metrics.Where(m => m.Day == day && double.IsFinite(m.Value))
            .GroupBy(m => m.Key, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Last().Value, StringComparer.Ordinal);
        int observed = 0, deduction = 0;
        void observe(string key, double min, double max, Func<double, int> penalty)
        {
            // An out-of-range value is ignored entirely and is not counted as observed.
            if (!byKey.TryGetValue(key, out var value) || value < min || value > max) return;
            observed++;
            deduction += penalty(value);
        }
        // Weighted deductions for the indicators the daily stream represents;
        // missing or out-of-range indicators are not counted as observed.
        observe("cpu.avg", 0, 100, v => v >= 95 ? 12 : v >= 85 ? 5 : 0);
        observe("mem.avg", 0, 100, v => v >= 95 ? 12 : v >= 85 ? 5 : 0);
        observe("disk.busy_avg", 0, 100, v => v >= 95 ? 6 : 0);
        observe("sys.free_pct", 0, 100, v => v < 5 ? 20 : v < 10 ? 10 : 0);
        observe("sys.unexpected_shutdowns", 0, 1_000_000, v => v >= 3 ? 20 : v > 0 ? 10 : 0);
        observe("sys.whea", 0, 1_000_000, v => v > 0 ? 10 : 0);
        // The observed-count row is always emitted, even when it is zero.
        var rows = new List<DailyMetric> { new(day, ObservedKey, observed) };
        // Example: cpu.avg 90 (5), sys.free_pct 7 (10) and sys.whea 1 (10) give three indicators
        // and a score of 75.
        if (observed >= 3) rows.Add(new(day, ScoreKey, Math.Max(0, 100 - deduction)));
        return rows;
    }
}

/// <summary>One evidence-backed health finding.</summary>
public sealed record HealthFinding(
    string Code, string Category, string Severity, string Reason, string Recommendation, int Deduction);

/// <summary>
/// Bounded, explainable health score built from observed indicators.
/// </summary>
public sealed record HealthAssessment(
    int Score, string Grade, int ObservedIndicators, int TotalIndicators,
    IReadOnlyList<HealthFinding> Findings)
{
    /// <summary>
    /// Uses the same three-indicator threshold that Evaluate needs before it emits a score.
    /// </summary>
    public bool HasSufficientData => ObservedIndicators >= 3;
    /// <summary>Bounded operator action implied by the assessed score and coverage.</summary>
    public string Interpretation => !HasSufficientData ? "측정 정보 부족 — 점수는 잠정값"
        : Grade switch { "위험" => "즉시 점검 권장", "주의" => "원인 확인 권장", _ => "확인된 위험 신호가 적음" };
}
