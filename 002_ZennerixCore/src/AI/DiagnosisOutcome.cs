namespace Zennerix.Core.AI;

/// <summary>
/// 진단 완료 뒤 '증상/순위가 매겨진 원인/확인된 원인/해결 여부' 한 사례.
/// </summary>
public sealed record DiagnosisOutcome(
    string SymptomId,
    IReadOnlyList<string> RankedCauses,
    string? ConfirmedCause,
    bool   Resolved,
    bool   FixCausedIncident);
