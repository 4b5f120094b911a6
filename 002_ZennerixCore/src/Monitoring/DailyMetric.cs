namespace Zennerix.Core.Monitoring;

/// <summary>
/// One key's value for a local day.
/// </summary>
public sealed record DailyMetric(string Day, string Key, double Value);
