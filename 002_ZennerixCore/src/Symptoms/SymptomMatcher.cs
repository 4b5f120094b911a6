using System.Text.RegularExpressions;

namespace Zennerix.Core.Symptoms;

/// <summary>One catalog symptom that matched, with its score and the title or keywords that hit.</summary>
public sealed record SymptomMatch(Symptom Symptom, double Score, List<string> Hits);

/// <summary>
/// Matches free-text symptoms against the catalog with a transparent OR score.
/// Deliberately simple and deterministic: keywords are matched as plain ordinal
/// substrings of the normalized text.
/// </summary>
public static partial class SymptomMatcher
{
    // Whitespace and punctuation only — strip noise but keep Korean syllables
    // intact. [GeneratedRegex] compiles to source-generated code (zero runtime
    // regex compilation).
    [GeneratedRegex(@"[\s\p{P}\p{S}]+")]
    private static partial Regex Junk();

    public static string Normalize(string s) => Junk().Replace(s.ToLowerInvariant(), "").Replace("%", "");

    public static List<SymptomMatch> Match(string text, int top = 5)
    {
        var n = Normalize(text);
        // Input made only of spaces or punctuation matches nothing.
        if (n.Length == 0) return [];
        var hits = new List<SymptomMatch>();
        foreach (var s in SymptomCatalog.All)
        {
            // A title match scores 1.0 outright and skips keyword scoring for that symptom.
            if (n.Contains(Normalize(s.Title), StringComparison.Ordinal))
            { hits.Add(new SymptomMatch(s, 1.0, [s.Title])); continue; }
            // Keywords are compared as stored, not normalized, so only lowercase keywords with no
            // spaces or punctuation can match. Empty keywords are skipped because every string
            // contains "".
            var kw = s.Keywords.Where(k => k.Length > 0 && n.Contains(k, StringComparison.Ordinal)).ToList();
            if (kw.Count == 0) continue;
            // The score grows 0.4 per keyword hit, plus 0.2 if any hit is 4+ characters long, and
            // is capped at 1.0. So one 4-character hit gives 0.6, two short hits give 0.8, and two
            // hits with one long one give 1.0, the same as a title match.
            var score = Math.Min(1.0, 0.4 * kw.Count + (kw.Any(h => h.Length >= 4) ? 0.2 : 0.0));
            hits.Add(new SymptomMatch(s, score, kw));
        }
        // Ties go first to the larger total hit length, then to the lower Id, so equal input
        // always gives the same order. A top of zero or less returns nothing.
        return [.. hits.OrderByDescending(m => m.Score).ThenByDescending(m => m.Hits.Sum(h => h.Length)).ThenBy(m => m.Symptom.Id).Take(top)];
    }
}

/// <summary>One ranked cause with its own ranking basis — never a blended number.</summary>
public sealed class CauseFinding
{
    public string CauseId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Basis { get; set; } = "";
    /// <summary>Ordering score, alongside its Match, Evidence and Relevance parts.</summary>
    public double Score { get; set; }
    public double Match { get; set; }
    public double Evidence { get; set; }
    public double Relevance { get; set; }
    public bool PossibleOnly { get; set; }
    public List<string> EvidenceLines { get; set; } = [];
    public List<string> RevertIds { get; set; } = [];
    public List<string> RevertTitles { get; set; } = [];
    /// <summary>None for causes that have no fix.</summary>
    public Planning.FixKey? Fix { get; set; }
    public string? Replace { get; set; }
    public string? Uri { get; set; }
    public string UriLabel { get; set; } = "";
    public string Steps { get; set; } = "";
    public string Learned { get; set; } = "";
}

/// <summary>One troubleshooting sequence. By starts as "사용자".</summary>
public sealed class SymptomSession
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string SymptomId { get; set; } = "";
    public string SymptomTitle { get; set; } = "";
    public string By { get; set; } = "사용자";
    public DateTime Created { get; set; }
    public double Match { get; set; }
    public List<CauseFinding> Findings { get; set; } = [];
    public List<string> Actions { get; set; } = [];
    /// <summary>Causes already tried this session.</summary>
    public List<string> TriedCauses { get; set; } = [];
    /// <summary>Outcome of the session, e.g. 해결 확인.</summary>
    public string Result { get; set; } = "";
    public string ResolvedCause { get; set; } = "";
    public DateTime? VerifiedAt { get; set; }
    /// <summary>A session counts as resolved only on an explicit 확인 verdict.</summary>
    public bool Resolved => Result is "해결 확인" or "사용자 확인: 해결";
}

/// <summary>Symptom collection file.</summary>
public sealed class SymptomFile
{
    public int Seq { get; set; }
    public List<SymptomSession> Sessions { get; set; } = [];
}

/// <summary>One cause line of a session summary.</summary>
public sealed record SymptomLine(string Title, double Score, bool PossibleOnly, string Evidence);
/// <summary>One troubleshooting session's display-grade summary.</summary>
public sealed record SymptomSummary(string Id, DateTime Created, string Text, string SymptomId, string SymptomTitle, string By, List<SymptomLine> Top, List<string> Actions, string Result, DateTime? VerifiedAt);
