namespace Zennerix.Core.Results;
/// <summary>
/// Time is the minute-precision "yyyy-MM-dd HH:mm" text written by HistoryStore.Save.
/// </summary>
public sealed record HistoryEntry(string Time, string Version, int Score, List<CheckResult> Results);
