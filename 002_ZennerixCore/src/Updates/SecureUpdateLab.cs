using System.Linq;
namespace Zennerix.Core.Updates;

/// <summary>
/// Isolated secure-update composition over package, signature, version and transaction units.
///
/// Not registered in DI and not called by App startup/update UI. All paths are isolated lab roots.
/// Existing signature public-key pinning, manifest verification, remote-adoption guards and transactional backup remain fail-closed.
/// </summary>
public sealed class SecureUpdateLab
{
    private readonly string root;
    private readonly ReleaseApprovalLab gate;
    private readonly UpdateCoordinatorLab coordinator;
    private ReleaseVersionLab.State current; private readonly string minimum;
    public SecureUpdateLab(string root, string pin, ReleaseVersionLab.State current, string minimum)
    { this.root = Path.GetFullPath(root); this.coordinator = new(this.root); this.gate = new(pin); this.current = current; this.minimum = minimum; }
    private string P(string name) => Path.Combine(root, name);
    /// <summary>
    /// FileShare.None makes the lock exclusive for as long as the stream is open. The file stays on
    /// disk afterwards.
    /// </summary>
    private FileStream Lock() => new(P("secure.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    /// <summary>Apply a signed staged package and commit a monotonically newer version/backup after verification and health success.</summary>
    public ReleaseVersionLab.State Apply(byte[] manifest, byte[] signature, byte[] publicKey, Func<bool> health, Action<ReleaseApprovalLab.Decision> audit)
    {
        // Both public entry points take the common gate before secure.lock. Keep that order so the
        // two locks are never taken in opposite order.
        using var _ = CommonUpdateGate.Enter(root);
        return ApplyUnderUnified(manifest, signature, publicKey, health, audit);
    }
    internal ReleaseVersionLab.State ApplyUnderUnified(byte[] manifest, byte[] signature, byte[] publicKey, Func<bool> health, Action<ReleaseApprovalLab.Decision> audit)
    {
        using var guard = Lock();
        // Private copies keep the bytes that were evaluated the same as the bytes verified later.
        byte[] man = manifest.ToArray(), sig = signature.ToArray(), key = publicKey.ToArray();
        // Approval checks the "candidate" directory, while the checks below verify "target".
        var decision = ReleaseVersionLab.Evaluate(gate, P("candidate"), man, sig, key, current, minimum, audit);
        if(!decision.Approved) throw new InvalidOperationException(decision.Reason);
        // Refuses to begin while any journal exists.
        if (coordinator.InspectUnderUnified() != "NoJournal") throw new InvalidOperationException("Existing transaction");
        try
        {
            coordinator.BeginUnderUnified();
            string wanted = decision.Candidate!.Version;
            // Verifies target before and after the health check, so a change made while the check
            // runs is caught.
            if(!ReleasePackageLab.Verify(P("target"), man, sig, key, wanted) || !health() || !ReleasePackageLab.Verify(P("target"), man, sig, key, wanted)) throw new InvalidOperationException("Applied package or health check failed");
            coordinator.CommitUnderUnified();
            return current = ReleaseVersionLab.AfterCommit(current, decision, true);
        }
        catch
        {
            // Recover only transaction states intentionally leaving an atomic rename that did not fully commit.
            // Invalid manifests/signatures/minimum-version rejection above is not a transaction-shell recovery case.
            string state = coordinator.InspectUnderUnified(); if (state is "RecoveryRequired" or "TerminalNeedsVerification") coordinator.RecoverUnderUnified(); throw;
        }
    }
    public StartupSafetyLab.Decision RecoverStartup()
    {
        using var _ = CommonUpdateGate.Enter(root);
        using var guard = Lock();
        return coordinator.CheckStartupUnderUnified();
    }
}
