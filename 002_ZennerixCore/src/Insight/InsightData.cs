namespace Zennerix.Core.Insight;

public sealed record FuncStat(string Title, int Runs, int Ok, int Errors,
    int Stopped, int Locked, int NoChange, int Dry, double AvgSec, DateTime Last);

public sealed record LoopRow(string Title, DateTime From, DateTime To, int Runs, int NoChange);
/// <summary>
/// Sample stays a mutable list, and the record keeps the reference it receives.
/// </summary>
public sealed record ErrorGroup(string Title, string Error, int Count, DateTime First, DateTime Last, List<string> Sample);
