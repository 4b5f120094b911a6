using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Updates;

/// <summary>
/// In-memory release version monotonicity model.
///
/// This isolated laboratory wraps existing signature/staging semantics and verifies that the signed manifest
/// version is at least the minimum and strictly newer than the current local version.
/// All state is immutable; an explicit commit method produces the next committed state.
/// </summary>
public static class ReleaseVersionLab
{
    private static long Sequence(string? v)
    {
        // Each part is limited to six digits. A manifest part with 7-9 digits passes ValidVersion
        // but throws here.
        if (v is null || !Regex.IsMatch(v, @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z"))
            throw new FormatException();
        var p = v.Split('.').Select(x => long.Parse(x, CultureInfo.InvariantCulture)).ToArray();
        // Packs the parts into a long that orders like the version, for example 1.2.3 gives
        // 1,000,002,000,003. The largest value, 999999.999999.999999, fits in a long.
        return p[0] * 1_000_000_000_000 + p[1] * 1_000_000 + p[2];
    }

    /// <summary>Validates an initial committed version without string/culture ordering.</summary>
    public static State Initial(string version)
        => new(version, Sequence(version));

    /// <summary>
    /// Verifies manifest-derived version with existing release approval, then requires it to be at least the minimum
    /// and strictly newer than the current committed version.
    /// Manifest parsing is local and inert.
    /// </summary>
    public static Decision Evaluate(ReleaseApprovalLab gate, string root, byte[]? manifest, byte[]? signature, byte[]? publicKey,
        State current, string minimum, Action<ReleaseApprovalLab.Decision> audit)
    {
        try
        {
            // Rejects a State whose Sequence does not match its Version.
            if (current is null || Sequence(current.Version) != current.Sequence) return new(false, "INVALID_STATE", null);
            long minSeq = Sequence(minimum);
            if (manifest is null || manifest.Length > ReleaseSignatureLab.MaxManifestBytes) return new(false, "INVALID_MANIFEST", null);
            // Parses and verifies one private copy, so a caller who changes the array later cannot
            // make them differ.
            var copy = manifest.ToArray();
            using var doc = JsonDocument.Parse(copy, new JsonDocumentOptions { MaxDepth = 8 });
            string version = doc.RootElement.GetProperty("Version").GetString() ?? "";
            // Runs before the gate so a malformed version throws and becomes VERSION_ERROR.
            var candidate = Initial(version);
            var approval = gate.Evaluate(root, copy, signature, publicKey, version, audit);
            if (!approval.Approved) return new(false, approval.Reason, null);
            // A version equal to the minimum passes. A version equal to the current one fails as
            // NOT_NEWER.
            if (candidate.Sequence < minSeq) return new(false, "BELOW_MINIMUM", null);
            if (candidate.Sequence <= current.Sequence) return new(false, "NOT_NEWER", null);
            return new(true, "VERSION_APPROVED_LAB_ONLY", candidate);
        }
        catch (Exception) { return new(false, "VERSION_ERROR", null); }
    }

    /// <summary>Create the next immutable committed state.</summary>
    public static State AfterCommit(State current, Decision decision, bool committed)
    {
        if (!committed) return current;
        // Rechecks every invariant, so a hand-built Decision cannot move the state backwards or to
        // an older version.
        if (!decision.Approved || decision.Candidate is null || Sequence(current.Version) != current.Sequence
            || Sequence(decision.Candidate.Version) != decision.Candidate.Sequence || decision.Candidate.Sequence <= current.Sequence)
            throw new InvalidOperationException("Invalid commit state");
        return decision.Candidate;
    }

    public sealed record State(string Version, long Sequence);
    public sealed record Decision(bool Approved, string Reason, State? Candidate);
}
