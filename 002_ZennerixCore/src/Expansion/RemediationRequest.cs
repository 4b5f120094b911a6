namespace Zennerix.Core.Expansion;

public enum RemediationState { Proposed, Approved, Rejected, ExecutionBlocked }

/// <summary>
/// ApprovedBy and ApprovedAt stay null until Approve fills them in.
/// </summary>
public sealed record RemediationRequest(
    string Id,
    string DeviceId,
    string ActionCode,
    string RequestedBy,
    RemediationState State,
    string? ApprovedBy = null,
    DateTimeOffset? ApprovedAt = null);
