/*
 * Checks the date rules for licences: how server status passes through trial, licensed, free and
 * expired; how a ledger entry's state comes from its dates and status; and how long a free renewal
 * lasts and how it is extended. It also checks that renewal requests and issue asks read back
 * exactly as encoded, and that a code whose fingerprint matches no known signer is refused and
 * never stored.
 */
using Zennerix.Core.Licensing;

namespace Zennerix.Tests;

public class LicensingTests
{
    private static readonly DateOnly Start = new(2026, 1, 10);

    [Fact]
    public void Server_status_runs_trial_then_licence_then_free_or_expired_by_date()
    {
        // The trial has 30 days. On day 30 there are 0 days left but the mode is still Trial; on
        // day 31 it has ended.
        Assert.Equal((LicenseMode.Trial, 30), Mode(LicenseCodec.Status(null, Start, Start)));
        Assert.Equal((LicenseMode.Trial, 0), Mode(LicenseCodec.Status(null, Start, Start.AddDays(30))));
        Assert.Equal((LicenseMode.TrialEnded, 0), Mode(LicenseCodec.Status(null, Start, Start.AddDays(31))));
        // With TrialTerms(30, 3, 1) passed, day 31 gives Free instead of TrialEnded.
        Assert.Equal((LicenseMode.Free, 0), Mode(LicenseCodec.Status(null, Start, Start.AddDays(31), new TrialTerms(30, 3, 1))));

        var l = new LicenseInfo("L-1", "회사", 10, Start, Start.AddDays(100));
        // The licence still counts on its expiry day, 100 days after the start, and is expired the
        // day after.
        Assert.Equal((LicenseMode.Licensed, 0), Mode(LicenseCodec.Status(l, Start, Start.AddDays(100))));
        var expired = LicenseCodec.Status(l, Start, Start.AddDays(101));
        Assert.Equal(LicenseMode.Expired, expired.Mode);
        // CanEnroll and CanAct return null when the action is allowed and a non-null reason when
        // it is not.
        Assert.NotNull(LicenseCodec.CanEnroll(expired, 0));
        Assert.Null(LicenseCodec.CanAct(LicenseCodec.Status(l, Start, Start), 10));

        static (LicenseMode, int) Mode(LicenseStatus s) => (s.Mode, s.DaysLeft);
    }

    [Fact]
    public void Ledger_state_from_dates_with_revocation_first()
    {
        var e = new LedgerEntry { Starts = Start, Expires = Start.AddDays(60) };
        Assert.Equal(LedgerState.NotStarted, LicenseLedger.State(e, Start.AddDays(-1)));
        Assert.Equal(LedgerState.Valid, LicenseLedger.State(e, Start.AddDays(29)));
        // The entry expires on day 60, so day 29 is still Valid and day 30 is ExpiringSoon.
        Assert.Equal(LedgerState.ExpiringSoon, LicenseLedger.State(e, Start.AddDays(30)));
        Assert.Equal(LedgerState.Expired, LicenseLedger.State(e, Start.AddDays(61)));
        e.Status = "폐기";
        // The revoked status wins over dates that would otherwise give ExpiringSoon.
        Assert.Equal(LedgerState.Revoked, LicenseLedger.State(e, Start.AddDays(30)));
    }

    [Fact]
    public void Free_renewal_runs_eight_months_and_extends_from_expiry_or_today()
    {
        var st = new FreeState { InstallId = "I-0011223344556677", FirstStart = Start };
        // Seven days before eight months after the first start, the renewal is active with 7 days
        // left and is flagged to renew soon.
        var s = FreeRenewal.Status(st, Start.AddMonths(8).AddDays(-7), []);
        Assert.Equal((true, 7, true), (s.Active, s.DaysLeft, s.RenewSoon));
        Assert.False(FreeRenewal.Status(st, Start.AddMonths(8).AddDays(1), []).Active);

        var today = new DateOnly(2026, 9, 1);
        // Today is the 1st. Expiry 3 days away extends eight months from expiry. Expiry three
        // months away is expected to stop 7 days past today plus eight months. A past expiry
        // extends from today.
        Assert.Equal(new DateOnly(2027, 5, 4), FreeRenewal.NextUntil(new DateOnly(2026, 9, 4), today));
        Assert.Equal(new DateOnly(2027, 5, 8), FreeRenewal.NextUntil(new DateOnly(2026, 12, 1), today));
        Assert.Equal(new DateOnly(2027, 5, 1), FreeRenewal.NextUntil(new DateOnly(2026, 8, 1), today));
    }

    [Fact]
    public void Renewal_request_and_issue_ask_read_back_and_unknown_code_signers_are_refused()
    {
        var st = new FreeState { InstallId = "I-0011223344556677", FirstStart = Start };
        var report = new RenewalReport(1, st.InstallId, "N1", DateTime.UtcNow, "1.0.0", "Windows 11",
            DateTime.UtcNow.AddDays(-1), DateTime.UtcNow, Start.AddMonths(8), [], []);
        var (r, why) = FreeRenewal.ParseRequest(FreeRenewal.EncodeRequest(report));
        Assert.Null(why);
        Assert.Equal((st.InstallId, Start.AddMonths(8)), (r!.InstallId, r.CurrentUntil));
        Assert.StartsWith("갱신 요청 형식이 아닙니다", FreeRenewal.ParseRequest("x").Why);

        var ask = new LicenseIssueAsk(1, "Q-1", "회사", "담당", 5, 12, "", Start);
        // An issue ask must come back equal to the one encoded, with an empty reason. A body that
        // cannot be decoded yields no ask.
        Assert.Equal((ask, ""), LicenseRequestCodec.ParseIssue(LicenseRequestCodec.EncodeIssue(ask)));
        Assert.Null(LicenseRequestCodec.ParseIssue(LicenseRequestCodec.IssuePrefix + "@@").Ask);

        // The fingerprint picks no key, so the refusal comes before any signature check.
        var code = FreeRenewal.CodePrefix + "e30.AAAA." + new string('a', 64);
        Assert.Equal("Zennerix 공급자가 발급한 코드가 아닙니다", FreeRenewal.VerifyCode(code, []).Error);
        Assert.Equal("Zennerix 공급자가 발급한 코드가 아닙니다", FreeRenewal.Apply(st, code, [], DateTime.UtcNow));
        // The refused code must not be written into the state.
        Assert.Equal("", st.Code);
    }
}
