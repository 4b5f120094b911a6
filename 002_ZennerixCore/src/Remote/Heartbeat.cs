using Zennerix.Core.Changes;
using Zennerix.Core.Incidents;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remediation;
using Zennerix.Core.Replacement;
using Zennerix.Core.Symptoms;

namespace Zennerix.Core.Remote;

/// <summary>
/// What the agent posts: where it is and what is wrong. No commands — a heartbeat is
/// purely outbound.
/// </summary>
/// <param name="Protocol">Wire version of the heartbeat.</param>
/// <param name="Alerts">Already curated for the phone — the agent does the deciding.</param>
/// <param name="Metrics">Today's small history, so the phone can chart it.</param>
public sealed record Heartbeat(
    int Protocol,
    string AgentVersion,
    string MachineName,
    DateTime SentAt,
    StatusSummary Status,
    List<AlertItem> Alerts,
    List<DailyMetric>? Metrics = null,
    List<ActionResult>? Results = null,
    List<IncidentSummary>? Incidents = null,
    List<FixStat>? FixStats = null,
    RemedySummary? Remedy = null,
    ChangeSummary? Changes = null,
    List<ReplacementSummary>? Replacements = null,
    List<SymptomSummary>? Symptoms = null);
