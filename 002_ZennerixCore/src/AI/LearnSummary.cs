using System;
using System.Collections.Generic;

namespace Zennerix.Core.AI;

/// <summary>
/// One rule's consult statistics. Contains no symptom text, no names,
/// no vehicle data.
/// </summary>
public sealed record LearnRuleStat(
    string Rule,   // rule name
    int    Fired,  // total consults where this rule was dominant
    int    Real,   // outcome = real_defect
    int    False); // outcome = not_defect

/// <summary>
/// Aggregate learn record. Contains ONLY aggregate counts - no symptom text,
/// no shop name, no reporter, no vehicle.
/// </summary>
public sealed record LearnSummary(
    int              V,
    string           LearnId,
    string           Nonce,
    DateTime         CreatedUtc,
    string           AgentVersion,
    string           Edition,
    string           PackId,
    List<LearnRuleStat> Rules,
    int              Consults); // total decisions in this window
