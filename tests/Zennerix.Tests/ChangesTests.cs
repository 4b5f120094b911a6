/*
 * Tests the configuration change tracker and its helpers. ChangeTracker.Scan compares each
 * ConfigState snapshot against a ChangeFile that persists between calls: the first scan only
 * records a baseline, later scans add one item per new difference, and an item whose difference
 * disappears is closed. RevertCatalog maps a recorded change to a way of undoing it. BootHelper,
 * SpaceHelper and AsrHelper sort startup entries, large files and attack surface reduction rules
 * into advice.
 */
using Zennerix.Core.Changes;

namespace Zennerix.Tests;

public class ChangesTests
{
    /// <summary>
    /// Every snapshot carries the same fw:public setting, so only the startup list differs between
    /// scans.
    /// </summary>
    private static ConfigState State(DateTime taken, params StartupEntry[] startup) =>
        new() { Taken = taken, Startup = startup.ToList(), Settings = { ["fw:public"] = "1" } };

    [Fact]
    public void Scan_keeps_one_item_per_change_and_closes_it_when_the_change_is_gone()
    {
        var t0 = new DateTime(2026, 5, 1, 9, 0, 0, DateTimeKind.Utc);
        var f = new ChangeFile();
        // The first scan into an empty ChangeFile only stores the baseline and reports it as
        // FirstBaseline.
        Assert.True(ChangeTracker.Scan(f, State(t0), t0).FirstBaseline);

        var added = new StartupEntry("HKCU", "Updater", "\"C:\\Apps\\up.exe\"", true);
        var first = ChangeTracker.Scan(f, State(t0.AddHours(1), added), t0.AddHours(1));
        var item = Assert.Single(first.New);
        Assert.Equal(ChangeKind.StartupAdded, item.Kind);
        // Target joins the hive and the entry name with a backslash.
        Assert.Equal("HKCU\\Updater", item.Target);

        // The same difference seen again is the same item, not a new one.
        Assert.Empty(ChangeTracker.Scan(f, State(t0.AddHours(2), added), t0.AddHours(2)).New);
        // Seeing the same difference twice still leaves exactly one stored change.
        Assert.Single(f.Changes);

        // A snapshot without the entry closes the item: nothing stays open and its state reads
        // 원래대로.
        var gone = ChangeTracker.Scan(f, State(t0.AddHours(3)), t0.AddHours(3));
        Assert.Equal(0, gone.Open);
        Assert.Equal("원래대로", f.Changes[0].State);
    }

    [Fact]
    public void RevertCatalog_picks_the_way_by_kind_and_refuses_what_it_cannot_undo()
    {
        // Builds a minimal change: Before is the value before the change, and Safer marks a change
        // that left the PC safer.
        ConfigChange C(ChangeKind k, string target = "x", string before = "", bool safer = false) =>
            new() { Kind = k, Target = target, Before = before, Safer = safer };

        var startup = RevertCatalog.For(C(ChangeKind.StartupAdded));
        Assert.Equal((RevertWay.DisableStartup, RevertGrade.Auto), (startup.Way, startup.Grade));
        // An added startup entry marked safer needs no revert at all.
        Assert.Equal(RevertGrade.NotNeeded, RevertCatalog.For(C(ChangeKind.StartupAdded, safer: true)).Grade);
        // A setting whose earlier value was 1 can be restored, but with an earlier value of 0 no
        // way is offered, so the catalog judges by the old value and not only by the kind.
        Assert.Equal(RevertWay.RestoreSetting, RevertCatalog.For(C(ChangeKind.SettingChanged, "fw:public", "1")).Way);
        Assert.Equal(RevertWay.None, RevertCatalog.For(C(ChangeKind.SettingChanged, "fw:public", "0")).Way);
        // A baseline without the hosts text can only be restored by hand.
        Assert.Equal(RevertWay.UserAction, RevertCatalog.For(C(ChangeKind.SettingChanged, "hosts"), new ConfigState()).Way);
        // An installed update can only be removed conditionally, at high risk and with a restart.
        var update = RevertCatalog.For(C(ChangeKind.UpdateInstalled, "KB5000001"));
        Assert.Equal((RevertGrade.Conditional, Zennerix.Core.Planning.Risk.High, true), (update.Grade, update.Risk, update.Reboot));
    }

    [Fact]
    public void BootHelper_keeps_security_tools_and_puts_slow_items_first()
    {
        // Only enabled entries are classified: the disabled Off entry never appears in the result.
        var list = BootHelper.Classify(
            [
                new StartupEntry("HKLM", "V3 Lite", @"C:\Program Files\AhnLab\V3Lite\V3Lite.exe", true),
                new StartupEntry("HKCU", "KakaoTalk", @"C:\Kakao\KakaoTalk.exe", true),
                new StartupEntry("HKCU", "SlowTool", @"C:\Tools\slowtool.exe -bg", true),
                new StartupEntry("HKCU", "Off", @"C:\Tools\off.exe", false),
            ],
            ["slowtool.exe"]);

        // The entry whose executable is in the slow list comes first and is advised off, an
        // ordinary app is asked about, and the antivirus entry is kept and goes last; No counts
        // from 1 in output order.
        Assert.Equal(["SlowTool", "KakaoTalk", "V3 Lite"], list.Select(c => c.Entry.Name));
        Assert.Equal([BootAdvice.Off, BootAdvice.Ask, BootAdvice.Keep], list.Select(c => c.Advice));
        Assert.Equal([1, 2, 3], list.Select(c => c.No));
        // Choosing 3 points at the kept security entry, and Pick returns nothing for it.
        Assert.Empty(BootHelper.Pick(list, "3"));
    }

    [Fact]
    public void SpaceHelper_moves_old_files_asks_about_new_ones_and_keeps_data_files()
    {
        var now = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        const long gb = 1L << 30;
        // The files are 2, 3 and 1 GiB, plus one of 10 bytes that is too small to be listed.
        var list = SpaceHelper.ClassifyBigFiles(
            [
                new BigFile(@"C:\U\Downloads\new.iso", 2 * gb, now.AddDays(-2), "다운로드"),
                new BigFile(@"C:\U\Downloads\mail.pst", 3 * gb, now.AddDays(-90), "다운로드"),
                new BigFile(@"C:\U\Videos\old.mp4", gb, now.AddDays(-40), "동영상"),
                new BigFile(@"C:\U\Videos\small.mp4", 10, now.AddDays(-40), "동영상"),
            ], now);

        // The 40-day-old video is moved and the 2-day-old download is asked about. The mail data
        // file is kept although it is 90 days old and the largest. The list comes back in that
        // advice order.
        Assert.Equal([MoveAdvice.Move, MoveAdvice.Ask, MoveAdvice.Keep], list.Select(c => c.Advice));
        Assert.Equal(["old.mp4", "new.iso", "mail.pst"], list.Select(c => c.File.Path.Split('\\').Last()));
    }

    [Fact]
    public void AsrHelper_blocks_standard_rules_and_others_only_after_a_quiet_audit_week()
    {
        // Builds a status for rule index rule in mode with hits audit events; a null mode means
        // the rule has no setting yet.
        AsrStatus S(int rule, AsrMode? mode, int hits = 0) => new(AsrHelper.Rules[rule], mode, hits, 0, "");

        // Rule 0 is blocked at once even with no setting, while rule 5 must first go through an
        // audit.
        Assert.Equal(AsrAdvice.BlockNow, AsrHelper.Advise(S(0, null), 0));
        Assert.Equal(AsrAdvice.StartAudit, AsrHelper.Advise(S(5, AsrMode.Off), 0));
        // One day short of QuietDays, or any audit hits even after 30 days, keeps the audit;
        // reaching QuietDays with no hits allows blocking.
        Assert.Equal(AsrAdvice.KeepAudit, AsrHelper.Advise(S(5, AsrMode.Audit), AsrHelper.QuietDays - 1));
        Assert.Equal(AsrAdvice.KeepAudit, AsrHelper.Advise(S(5, AsrMode.Audit, hits: 2), 30));
        Assert.Equal(AsrAdvice.BlockNow, AsrHelper.Advise(S(5, AsrMode.Audit), AsrHelper.QuietDays));
        Assert.Equal(AsrAdvice.Done, AsrHelper.Advise(S(5, AsrMode.Block), 0));
    }
}
