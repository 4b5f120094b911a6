/*
 * Covers the remote-action guards: refusals made before any signature work, the enrollment token's
 * round trip and refusals, and the consent timing for actions that change the machine.
 */
using System.Text;
using System.Text.Json;
using Zennerix.Core.Remote;

namespace Zennerix.Tests;

public class RemoteTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 digest in hex, used as the CA pin.
    /// </summary>
    private static readonly string Ca = new('a', 64);
    private static readonly DateTime Now = new(2026, 5, 1, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Every action targets dev-1 and expires three hours after the fixed UTC Now, unless a fact
    /// replaces the expiry.
    /// </summary>
    private static ActionPayload Payload(string kind, Dictionary<string, string>? args = null) =>
        new(1, "act-1", "dev-1", "PC-1", kind, args ?? [], "요약", "admin", Now, Now.AddHours(3));

    [Fact]
    public void Check_refuses_malformed_actions_and_unknown_signers_before_any_signature_work()
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Payload(ActionKinds.Scan), RemoteProtocol.Json));
        var trusted = new Dictionary<string, byte[]> { [new string('b', 64)] = [1, 2, 3] };
        var seen = new List<string>();

        var bad = ActionPolicy.Check(new SignedAction("not base64!", "AAAA", new string('b', 64)), "dev-1", trusted, seen, Now);
        // Payload text that is not Base64 is refused first, even though its signer is pinned.
        Assert.Equal((null, "형식 오류"), (bad.Payload, bad.Error));
        // A signer that is not pinned is refused by fingerprint alone; the payload is never parsed.
        var stranger = ActionPolicy.Check(new SignedAction(Convert.ToBase64String(bytes), "AAAA", new string('c', 64)), "dev-1", trusted, seen, Now);
        Assert.Equal((null, "믿는 서명자가 아님"), (stranger.Payload, stranger.Error));
        Assert.Empty(seen);
    }

    [Fact]
    public void EnrollToken_parses_its_own_encoding_and_refuses_plain_http_and_bad_fingerprints()
    {
        var signer = new string('D', 64);
        // Surrounding spaces and the newline are trimmed, and the signer fingerprint comes back in
        // lower case.
        var token = EnrollToken.TryParse("  " + new EnrollToken("https://127.0.0.1:8443", "code-1", Ca, [signer]).Encode() + "\n");
        Assert.NotNull(token);
        Assert.Equal(("https://127.0.0.1:8443", "code-1", Ca), (token!.ServerUrl, token.Code, token.CaSha256));
        Assert.Equal([signer.ToLowerInvariant()], token.Signers!);

        // The cases refused in turn are plain http, a URL with a path, a three-character CA pin,
        // an empty code, a body that is not Base64, and a valid body under another prefix.
        Assert.Null(EnrollToken.TryParse(new EnrollToken("http://127.0.0.1:8443", "code-1", Ca).Encode()));
        Assert.Null(EnrollToken.TryParse(new EnrollToken("https://ops.example/enroll", "code-1", Ca).Encode()));
        Assert.Null(EnrollToken.TryParse(new EnrollToken("https://ops.example", "code-1", "abc").Encode()));
        Assert.Null(EnrollToken.TryParse(new EnrollToken("https://ops.example", "", Ca).Encode()));
        Assert.Null(EnrollToken.TryParse("MTR1.%%%"));
        // [5..] drops the first five characters of the encoding, so the same body sits behind the
        // prefix MTRA1.
        Assert.Null(EnrollToken.TryParse("MTRA1." + new EnrollToken("https://ops.example", "c", Ca).Encode()[5..]));
    }

    [Fact]
    public void Consent_asks_for_changes_waits_two_hours_and_allows_three_deferrals()
    {
        Assert.False(Consent.Needed(Payload(ActionKinds.Scan)));
        Assert.True(Consent.Needed(Payload(ActionKinds.RevertChange)));
        var urgent = Payload(ActionKinds.ApplyPlan, new() { ["plan"] = "p", ["items"] = "1", ["consent"] = "skip" });
        Assert.True(Consent.Skipped(urgent));
        Assert.False(Consent.Needed(urgent));

        var p = Payload(ActionKinds.ApplyPlan) with { ExpiresAt = Now.AddHours(24) };
        // With no user present the step is Wait; with one present it is Ask. The ask window is
        // 7200 seconds, so one second past two hours the step is TimedOut.
        var pc = Consent.Begin(p, Now);
        Assert.Equal(Consent.Step.Wait, Consent.Decide(pc, Now, userPresent: false));
        Assert.Equal(Consent.Step.Ask, Consent.Decide(pc, Now, userPresent: true));
        Assert.Equal(7200, Consent.AskSeconds(pc, Now));
        Assert.Equal(Consent.Step.TimedOut, Consent.Decide(pc, Now.AddHours(2).AddSeconds(1), true));

        var t = Now;
        // Each deferral is made at the NextAsk time set by the one before it. Three succeed, the
        // step a minute before the third NextAsk is Wait, and a fourth deferral is refused.
        for (var i = 0; i < 3; i++, t = pc.NextAsk) Assert.True(Consent.Defer(pc, t));
        Assert.Equal(Consent.Step.Wait, Consent.Decide(pc, t.AddMinutes(-1), true));
        Assert.False(Consent.Defer(pc, t));
        // Twenty-five hours is past the 24-hour expiry set on p, so the step is Expired even with
        // a user present.
        Assert.Equal(Consent.Step.Expired, Consent.Decide(pc, Now.AddHours(25), true));
    }
}
