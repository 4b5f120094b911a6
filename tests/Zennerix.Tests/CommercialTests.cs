/*
 * Checks the gates of the commercial features. An update offer wraps a serialized feed with a
 * signature and must be rejected unless a trusted public key verifies it. Terms consent must be
 * recorded for every required document and lapses when a required document's text changes.
 */
using System.Security.Cryptography;
using Zennerix.Core.Commercial;

namespace Zennerix.Tests;

public class CommercialTests
{
    [Fact]
    public void Update_offer_is_refused_without_a_trusted_key_or_a_matching_signature()
    {
        var feed = new UpdateFeed(1, "Zennerix", "stable", "1.2.0", "1.0.0", "https://updates.example/z.zip", 10,
            new string('A', 64), 100, false, DateTime.UtcNow, "");
        // The offer carries the serialized feed and a 384-byte signature of zeros, both Base64
        // encoded, so it can never verify.
        var offer = new UpdateOffer(1, Convert.ToBase64String(UpdateFeeds.Serialize(feed)), Convert.ToBase64String(new byte[384]));
        // With no keys the reason is NO_TRUSTED_KEY, while an unknown format version or unparsable
        // JSON fails earlier as OFFER_FORMAT.
        Assert.Equal("NO_TRUSTED_KEY", UpdateOffers.Verify(offer, [], DateTime.UtcNow).Reason);
        Assert.Equal("OFFER_FORMAT", UpdateOffers.Verify(offer with { V = 2 }, [], DateTime.UtcNow).Reason);
        Assert.Equal("OFFER_FORMAT", UpdateOffers.Verify(UpdateOffers.Parse("{x"u8.ToArray()), [], DateTime.UtcNow).Reason);

        using var rsa = RSA.Create(3072);
        // A fresh 3072-bit key is trusted but did not sign the feed, so the check fails on
        // FEED_SIGNATURE and returns no feed.
        var check = UpdateOffers.Verify(offer, [rsa.ExportSubjectPublicKeyInfo()], DateTime.UtcNow);
        Assert.Equal((false, "FEED_SIGNATURE", (UpdateFeed?)null), (check.Ok, check.Reason, check.Feed));
        Assert.Null(UpdateOffers.StaleRelease(offer, [rsa.ExportSubjectPublicKeyInfo()]));
    }

    [Fact]
    public void Terms_consent_blocks_on_a_missing_or_changed_required_document()
    {
        var terms = new TermsDoc(TermsConsent.Terms, "이용약관", "1", true, "본문");
        var summary = new TermsDoc(TermsConsent.Summary, "학습 요약", "1", false, "요약");
        // Only the required terms are accepted and the optional summary is declined, which leaves
        // the free plan read-only and forbids the learning summary.
        var rec = TermsConsent.Record("free", [terms, summary], new HashSet<string> { TermsConsent.Terms }, DateTime.UtcNow);
        Assert.Equal(ConsentLevel.ReadOnly, TermsConsent.Check(rec, [terms, summary]).Level);
        Assert.False(TermsConsent.SummaryAllowed(rec, [terms, summary]));

        var changed = TermsConsent.Check(rec, [terms with { Text = "바뀐 본문" }, summary]);
        Assert.Equal((ConsentLevel.Blocked, false), (changed.Level, changed.CanChange));
        // Recording without accepting a required document throws instead of storing a partial
        // consent.
        Assert.Throws<InvalidOperationException>(() => TermsConsent.Record("free", [terms], new HashSet<string>(), DateTime.UtcNow));
    }
}
