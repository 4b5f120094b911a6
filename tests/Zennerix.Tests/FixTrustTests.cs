/*
 * Follows FixTrust through its cycle. Three resolved automatic fixes of one kind make it ready to
 * ask for standing approval. The allowed set survives Save and Load in a folder, and a single
 * failure withdraws that trust.
 */
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;

namespace Zennerix.Tests;

public class FixTrustTests
{
    [Fact]
    public void Three_resolved_in_a_row_asks_once_and_one_failure_takes_trust_back()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zx-trust-" + Guid.NewGuid());
        var now = new DateTime(2026, 5, 10, 3, 0, 0, DateTimeKind.Utc);
        var resolved = new RemedyItem { Kind = RemedyKind.Auto, Fix = FixKey.Cleanup, State = RemedyState.Resolved };
        var trust = FixTrust.Load(dir);

        // Two resolved runs are not enough to ask; the third one makes Cleanup ready.
        for (int i = 0; i < 2; i++) trust.Record(FixTrust.Judge([resolved]), now);
        Assert.Empty(trust.ReadyToAsk(now));
        trust.Record(FixTrust.Judge([resolved]), now);
        Assert.Equal([FixKey.Cleanup], trust.ReadyToAsk(now));

        // "예": no approval window from now on, and the choice survives a reload.
        trust.Allowed[FixKey.Cleanup] = now;
        trust.Save(dir);
        trust = FixTrust.Load(dir);
        Assert.True(trust.AllTrusted([FixKey.Cleanup]));
        // Trust holds for a set of fixes only when every fix in it is allowed.
        Assert.False(trust.AllTrusted([FixKey.Cleanup, FixKey.OfficeRepair]));

        var failed = new RemedyItem { Kind = RemedyKind.Auto, Fix = FixKey.Cleanup, State = RemedyState.Remaining };
        // Record returns the fixes that lost trust; after the failure Cleanup is neither trusted
        // nor asked about again at once.
        Assert.Equal([FixKey.Cleanup], trust.Record(FixTrust.Judge([failed]), now));
        Assert.False(trust.AllTrusted([FixKey.Cleanup]));
        Assert.Empty(trust.ReadyToAsk(now));
        Directory.Delete(dir, true);
    }
}
