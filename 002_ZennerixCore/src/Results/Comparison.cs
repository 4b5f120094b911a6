using System.Linq;

namespace Zennerix.Core.Results;
public sealed record Comparison(string PrevTime, int PrevScore, int Diff,
    IReadOnlyList<CheckResult> New, IReadOnlyList<CheckResult> Resolved)
{
    public static Comparison? Create(HistoryEntry? prev, ResultSet now)
    {
        if (prev == null) return null;
        // Issues are matched only by Key, and the first of any duplicate keys wins. A check that
        // stays an issue with a different status counts as neither new nor resolved.
        var prevIssues = prev.Results.Where(r => StatusText.IsIssue(r.Status)).GroupBy(r => r.Key)
            .ToDictionary(g => g.Key, g => g.First());
        var nowIssues = now.Items.Where(r => StatusText.IsIssue(r.Status)).GroupBy(r => r.Key)
            .ToDictionary(g => g.Key, g => g.First());
        var newOnes = nowIssues.Where(kv => !prevIssues.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        var resolved = prevIssues.Where(kv => !nowIssues.ContainsKey(kv.Key)).Select(kv => kv.Value).ToList();
        // Diff is now minus previous, e.g. 72 then 80 gives 8.
        return new Comparison(prev.Time, prev.Score, now.Score - prev.Score, newOnes, resolved);
    }
}
