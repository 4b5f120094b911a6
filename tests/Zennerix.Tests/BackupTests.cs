/*
 * Drives BackupRules.Due from a saved BackupConfig and a BackupState file. It checks that a
 * missing config loads as null and that a missing state makes both backups due. It also checks
 * that a corrupt state file loads as an empty state instead of throwing.
 */
using Zennerix.Core.Backup;

namespace Zennerix.Tests;

public class BackupTests
{
    [Fact]
    public void Saved_config_and_state_decide_which_backups_are_due()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zx-backup-" + Guid.NewGuid());
        var cfgFile = Path.Combine(dir, "backup_config.json");
        var stFile = Path.Combine(dir, "backup_state.json");
        var now = new DateTime(2026, 5, 10, 12, 0, 0);

        Assert.Null(BackupConfig.Load(cfgFile));
        new BackupConfig { DriveId = "d1", IntervalDays = 3, AutoImage = true, ImageIntervalDays = 14 }.Save(cfgFile);
        var cfg = BackupConfig.Load(cfgFile)!;
        Assert.Equal(("d1", 3), (cfg.DriveId, cfg.IntervalDays));

        // Nothing recorded yet: everything is due.
        Assert.Equal((true, true), BackupRules.Due(cfg, BackupState.Load(stFile), now));

        // Files and settings were backed up one day ago against an interval of 3 days, so they are
        // not due, while the image is exactly 14 days old against ImageIntervalDays 14 and is due,
        // giving (false, true).
        File.WriteAllText(stFile, $"{{\"LastFiles\":\"{now.AddDays(-1):s}\",\"LastSettings\":\"{now.AddDays(-1):s}\",\"LastImage\":\"{now.AddDays(-14):s}\"}}");
        Assert.Equal((false, true), BackupRules.Due(cfg, BackupState.Load(stFile), now));

        // Broken JSON yields a state with no LastFiles, the same as having no file at all.
        File.WriteAllText(stFile, "{ broken");
        Assert.Null(BackupState.Load(stFile).LastFiles);
        Directory.Delete(dir, true);
    }
}
