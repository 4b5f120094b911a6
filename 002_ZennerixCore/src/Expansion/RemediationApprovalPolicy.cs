namespace Zennerix.Core.Expansion;

public static class RemediationApprovalPolicy
{
    /// <summary>
    /// Only Proposed requests qualify, and the approver must differ from the requester, compared
    /// ignoring case.
    /// </summary>
    public static bool CanApprove(RemediationRequest r, string approver)
        => r.State == RemediationState.Proposed
           && !string.IsNullOrWhiteSpace(approver)
           && !string.Equals(r.RequestedBy, approver, StringComparison.OrdinalIgnoreCase)
           && !string.IsNullOrWhiteSpace(r.DeviceId)
           && !string.IsNullOrWhiteSpace(r.ActionCode);

    public static RemediationRequest Approve(RemediationRequest r, string approver, DateTimeOffset now)
    {
        if (!CanApprove(r, approver)) throw new InvalidOperationException("Independent approval required");
        return r with { State = RemediationState.Approved, ApprovedBy = approver, ApprovedAt = now };
    }

    /// <summary>
    /// Always false, so no state, not even Approved, permits execution.
    /// </summary>
    public static bool CanExecute(RemediationRequest r) => false;
}
