using System;

namespace Zennerix.Core.Incidents
{
    /// <summary>
    /// Equality compares all eleven values; derive updated summaries with with-expressions.
    /// </summary>
    public sealed record IncidentSummary(
        string Id,
        string TypeId,
        string Title,
        string State,
        string Severity,
        DateTime FirstSeen,
        DateTime LastSeen,
        int Count,
        int Recurrences,
        string LastAction,
        string LastResult);
}
