namespace Zennerix.Core.AI;

/// <summary>Pre-copy readiness of the four security data sources
/// — Zennerix's snapshot is the ONLY user; a wired
/// judgment surface sets today's values from its evidence collector.
/// Proc4688 gates the process-masquerading screen — the
/// instance ctor keeps its 4-source call shape. null=not yet known from
/// refresh output ⇒ the screen stays quiet.</summary>
public sealed record DataReadiness(bool? Cmd4688, bool? Ps4104, bool? SecurityLog,
    bool? Defender, bool? Proc4688 = null);
