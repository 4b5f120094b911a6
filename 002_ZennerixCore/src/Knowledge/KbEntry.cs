using Zennerix.Core.Planning;

namespace Zennerix.Core.Knowledge;

/// A curated remedy step: plain text for the operator, plus an optional approved-Fix key
/// the executor can run.
public sealed record KbStep(string Text, FixKey? Fix = null);

/// A published source backing curated knowledge: a human-readable title plus the URL
/// that justifies the claim.
public sealed record KbSource(string Title, string Url);

/// One curated playbook: the alerts, checks and events it matches, its causes, the
/// remedy steps, an escalation note and its sources.
public sealed record KbEntry(
    string Id,
    string Title,
    string Summary,
    string[] Alerts,
    string[] Checks,
    string[] Events,
    string[]? Causes,
    KbStep[] Steps,                         // curated remediation, in playbook order
    string? Escalate,
    KbSource[]? Sources,
    string Basis,
    bool Benign = false)
{
    /// <summary>
    /// Each approved fix key appears once, even when several steps share it; steps without a fix
    /// are skipped, so the result is empty if none has one. Re-evaluated on every enumeration.
    /// </summary>
    public IEnumerable<FixKey> Fixes => Steps.Where(s => s.Fix is not null).Select(s => s.Fix!.Value).Distinct();
}
