/*
 * Drives BackupCenter end to end against a throwaway data folder and a throwaway folder used as
 * the backup target, with two real files placed in a fresh folder on the desktop. Each test builds
 * new centers through Center, so nothing passes between calls except what lands on disk: the
 * marker and root folder written by setup, the change log, backup_state.json and the copies under
 * the target. Setup must succeed before backup, verify, restore or the auto tick do real work, so
 * every test calls SetupAsync first. Printed lines collect in _out, and the log is read back
 * through Log.
 */
using DravoRia;
using DravoRia.Platform;
using Zennerix.Core.Backup;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

/// <summary>
/// The backup jobs as Program.cs runs them ("backup setup|now|status|verify|restore|apps|drivers|key",
/// exit codes as Program maps them) and the service's hourly tick, on a scratch data folder and a
/// scratch folder standing in for the external drive. The test host's HOME is a scratch folder
/// (Zennerix.Tests.csproj), so "personal files" are the files these tests put there.
/// </summary>
public class JobsBackupTests : IDisposable
{
    /// <summary>
    /// Now has a setter so the auto-tick test can jump whole weeks ahead; the one instance is
    /// handed to every center, so each sees the moved time.
    /// </summary>
    private sealed class Clock(DateTime now) : IClock { public DateTime Now { get; set; } = now; }

    /// <summary>
    /// The GUID keeps runs from sharing a data folder or target, and Dispose removes the whole
    /// tree.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-jobs-backup-" + Guid.NewGuid().ToString("N"));
    private readonly string _target;
    private readonly string _mine;
    private readonly AgentPaths _paths;
    /// <summary>
    /// Shared by every center, so a snapshot name the tests compute from _clock.Now matches the one
    /// the backup used.
    /// </summary>
    private readonly Clock _clock = new(DateTime.Now);
    /// <summary>
    /// Assertions look for exact lines in here, so tests that read _out[0] clear it first.
    /// </summary>
    private readonly List<string> _out = [];

    public JobsBackupTests()
    {
        // FullName gives the absolute path, which setup stores as the registered folder and the
        // setup test compares with LoadConfig.
        _target = Directory.CreateDirectory(Path.Combine(_dir, "usb")).FullName;
        _paths = new AgentPaths(Path.Combine(_dir, "data"));
        // A folder of our own among the personal folders (Desktop, which Documents = HOME takes in).
        _mine = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "j10-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(_mine, "가계부.txt"), "2026-05 전기요금 41,200원");
        // 5000 bytes of the repeating pattern 0 to 255 give a binary file that can be compared
        // byte for byte after restore, and that the verify test overwrites with zeros of the same
        // length.
        File.WriteAllBytes(Path.Combine(_mine, "photo.bin"), Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
    }

    public void Dispose()
    {
        Directory.Delete(_mine, true);
        // Restore writes new 'Zennerix 복원_*' folders on the desktop outside _dir, so they are
        // swept here as well.
        foreach (var d in Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zennerix 복원_*"))
            Directory.Delete(d, true);
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// A fresh center per call means state between calls travels only through files under _paths
    /// and _target.
    /// </summary>
    private BackupCenter Center(bool dryRun = false) => new(_paths, _clock, dryRun, _out.Add);

    /// <summary>
    /// The question callback answers yes to everything, as setup with --yes does; only the first
    /// test answers differently.
    /// </summary>
    private Task<bool> SetupAsync() => Center().SetupAsync(_target, _ => true, _ => null, default);

    private async Task BackupAsync()
    {
        // The second flag is false here; the image test passes true to ask for a system image.
        var run = await Center().BackupAsync(true, false, default);
        Assert.True(run.Ok, run.Summary);   // exit 0
    }

    /// <summary>
    /// Read afresh on every use, so assertions see lines written by any earlier center.
    /// </summary>
    private string Log => File.ReadAllText(_paths.ChangeLogFile);

    /// <summary>
    /// Maps an original under the profile to its copy: the part after the profile folder, leading
    /// slash trimmed, goes under root, files folder, user name and 'Documents'. For example,
    /// profile /h and file /h/Desktop/x/a.txt map to
    /// &lt;target&gt;/&lt;root&gt;/&lt;files&gt;/&lt;user&gt;/Documents/Desktop/x/a.txt.
    /// </summary>
    private string BackedUp(string file) =>
        Path.Combine(_target, BackupRules.RootFolder, BackupRules.FilesFolder, Environment.UserName, "Documents",
            file.Substring(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Length).TrimStart('/'));

    [Fact]
    public async Task Setup_asks_the_encryption_question_and_registers_the_folder_only_on_yes()
    {
        // "backup setup <folder>" answered "no" to the unencrypted-target question: nothing is written.
        Assert.False(await Center().SetupAsync(_target, q => !q.Contains("암호화"), _ => null, default));
        Assert.Contains("암호화: 암호화 상태를 확인하지 못함", _out);
        // No marker on the target means nothing was registered.
        Assert.False(File.Exists(Path.Combine(_target, BackupRules.MarkerName)));

        // "backup setup <folder> --yes"
        Assert.True(await SetupAsync());
        // The drive id is read back from the marker setup wrote, and the saved config must hold
        // that id and the same folder.
        var id = BackupRules.MarkerId(File.ReadAllLines(Path.Combine(_target, BackupRules.MarkerName)));
        Assert.Equal((id, _target), (Center().LoadConfig()!.DriveId, Center().LoadConfig()!.Folder));
        Assert.True(Directory.Exists(Path.Combine(_target, BackupRules.RootFolder)));
        Assert.Contains("백업 대상 등록: " + _target, Log);
    }

    [Fact]
    public async Task Backup_now_copies_settings_and_personal_files_and_restore_brings_them_back_on_the_desktop()
    {
        Assert.True(await SetupAsync());
        var run = await Center().BackupAsync(true, false, default);
        Assert.True(run.Ok, run.Summary);   // exit 0
        Assert.Equal(File.ReadAllText(Path.Combine(_mine, "가계부.txt")), File.ReadAllText(BackedUp(Path.Combine(_mine, "가계부.txt"))));
        // Settings snapshots sit in a folder named from the clock time, so computing it from
        // _clock.Now locates the one just made.
        var snapshot = Path.Combine(_target, BackupRules.RootFolder, BackupRules.SettingsFolder, BackupRules.SnapshotName(_clock.Now));
        Assert.True(File.Exists(Path.Combine(snapshot, "Zennerix설정", "backup_config.json")));
        Assert.Contains("백업: 개인 파일 Documents", Log);
        // The real run writes this state file; the dry-run test checks the same file stays absent.
        Assert.NotNull(BackupState.Load(Path.Combine(_paths.BaseDir, "backup_state.json")).LastFiles);

        // "backup restore Documents": a new folder on the desktop, the originals untouched.
        File.WriteAllText(Path.Combine(_mine, "가계부.txt"), "바뀐 내용");
        // The original was changed first, so the old text can only come from the backup, and the
        // later check shows restore left the original alone.
        Assert.True(await Center().RestoreAsync("Documents", _ => true, default));
        // Single fails if restore made no folder or more than one; the restored tree starts below
        // the profile, hence the Desktop subfolder.
        var restored = Directory.GetDirectories(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Zennerix 복원_Documents_*").Single();
        var back = Path.Combine(restored, "Desktop", Path.GetFileName(_mine));
        Assert.Equal("2026-05 전기요금 41,200원", File.ReadAllText(Path.Combine(back, "가계부.txt")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_mine, "photo.bin")), File.ReadAllBytes(Path.Combine(back, "photo.bin")));
        Assert.Equal("바뀐 내용", File.ReadAllText(Path.Combine(_mine, "가계부.txt")));
        Assert.Contains("백업에서 파일 꺼내기: Documents", Log);
    }

    [Fact]
    public async Task Backup_now_with_image_on_a_folder_target_is_partial()
    {
        Assert.True(await SetupAsync());
        // A system image cannot go to a plain folder target, so the run counts as ran but not Ok,
        // while personal files are still copied.
        var run = await Center().BackupAsync(true, true, default);
        // Ran but not Ok: Program exits 6.
        Assert.True(run.Ran && !run.Ok, run.Summary);
        Assert.Contains("시스템 이미지 건너뜀 (폴더 대상에는 만들지 않음", run.Summary);
        Assert.True(File.Exists(BackedUp(Path.Combine(_mine, "photo.bin"))));
    }

    [Fact]
    public async Task Dry_run_backup_copies_nothing_and_records_what_it_would_do()
    {
        // With no registered target even a dry run does not run.
        Assert.False((await Center(dryRun: true).BackupAsync(true, false, default)).Ran);   // not registered yet
        Assert.True(await SetupAsync());
        var run = await Center(dryRun: true).BackupAsync(true, false, default);
        Assert.True(run.Ok && run.Summary.EndsWith("(모의: 복사하지 않음)"), run.Summary);
        // No files folder shows nothing was copied, and no state file shows no backup was
        // recorded.
        Assert.False(Directory.Exists(Path.Combine(_target, BackupRules.RootFolder, BackupRules.FilesFolder)));
        Assert.False(File.Exists(Path.Combine(_paths.BaseDir, "backup_state.json")));
        Assert.Contains("백업: 개인 파일 Documents", Log);
        Assert.Contains("모의 (실행 안 함)", Log);
    }

    [Fact]
    public async Task Verify_needs_a_backup_passes_on_a_good_one_and_fails_when_a_copy_differs()
    {
        // Before setup and backup there is nothing to verify, so the result is null.
        Assert.Null(await Center().DrillAsync(default));   // exit 1
        Assert.True(await SetupAsync());
        // The newest file is always in the sample.
        File.SetLastWriteTimeUtc(Path.Combine(_mine, "photo.bin"), DateTime.UtcNow.AddHours(1));
        await BackupAsync();

        var good = await Center().DrillAsync(default);
        Assert.True(good!.Passed, Zennerix.Core.Readiness.RestoreDrill.Basis(good));   // exit 0

        var copy = BackedUp(Path.Combine(_mine, "photo.bin"));
        var when = File.GetLastWriteTimeUtc(copy);
        File.WriteAllBytes(copy, new byte[5000]);
        // Same length and the old write time put back leave size and timestamp unchanged, so only
        // a content comparison can catch the difference.
        File.SetLastWriteTimeUtc(copy, when);
        var bad = await Center().DrillAsync(default);
        Assert.False(bad!.Passed);   // exit 6
        Assert.Contains(bad.Items, i => i.Rel.EndsWith("photo.bin") && i.Note == "원본과 내용이 다름");
        // Each drill that runs appends one record: the passing and failing runs make two, and the
        // early null run adds none.
        Assert.Equal(2, Zennerix.Core.Readiness.RestoreDrill.Load(Path.Combine(_paths.LogDir, "복원검증.json")).Count);
    }

    [Fact]
    public async Task Status_reports_the_target_and_the_last_backups()
    {
        await Center().StatusAsync(default);
        Assert.Contains("백업 드라이브: 등록 안 됨", _out[0]);
        Assert.True(await SetupAsync());
        await BackupAsync();
        // Cleared so _out[0] is the header of the second status call, not setup or backup output.
        _out.Clear();
        await Center().StatusAsync(default);
        Assert.Contains("연결됨 " + _target, _out[0]);
        // Backup and status read the same clock value, so the age is zero days.
        Assert.Contains($"  마지막 개인 파일 백업: {_clock.Now:yyyy-MM-dd HH:mm} (0일 전)", _out);
        Assert.Contains("  복원 검증: 한 번도 안 함 ('backup verify')", _out);
        // One backup made exactly one settings snapshot.
        Assert.Contains(_out, l => l.StartsWith("  설정 백업 1개 · 가장 새것 " + BackupRules.SnapshotName(_clock.Now)));
    }

    [Fact]
    public async Task Apps_drivers_and_key_end_in_their_own_texts_where_windows_tools_are_missing()
    {
        Assert.True(await SetupAsync());
        await BackupAsync();
        // Without winget the backup made no app list and no driver copy (pnputil missing).
        Assert.False(await Center().RestoreAppsAsync(_ => true, default));
        Assert.Contains(_out, l => l.StartsWith("백업한 앱 목록이 없습니다"));
        Assert.False(await Center().RestoreDriversAsync(_ => true, default));
        Assert.Contains("백업한 드라이버가 없습니다.", _out);
        Assert.False(await Center().ShowKeyAsync(_ => true, default));
        Assert.Contains(_out, l => l.StartsWith(_paths.SystemDrive + " BitLocker 정보를 읽지 못했습니다 (manage-bde:"));
        Assert.Contains("BitLocker 복구 키 보기 (읽기만): 보일 키 없음", _out);
    }

    [Fact]
    public async Task Auto_tick_backs_up_and_verifies_when_due_then_waits_and_reminds_once_a_day_when_the_target_is_gone()
    {
        var notes = new List<string>();
        // Records titles only; returning true reports the notification as delivered.
        bool Notify(string title, string text) { notes.Add(title); return true; }

        Assert.Equal("꺼짐", await Center().AutoTickAsync(Notify, default));
        Assert.True(await SetupAsync());
        // The first tick after setup is due at once: it backs up settings, app list and files,
        // then runs a restore check.
        var first = await Center().AutoTickAsync(Notify, default);
        Assert.Contains("설정·앱 목록 완료", first);
        Assert.Contains("복원 검증 통과", first);
        Assert.True(File.Exists(BackedUp(Path.Combine(_mine, "가계부.txt"))));
        Assert.Contains(_out, l => l.StartsWith("자동 백업 시작"));
        // Straight after a full run nothing is due.
        Assert.Equal("기한 아님", await Center().AutoTickAsync(Notify, default));

        // A week later the next backup runs in the same process (the backup lock was freed)…
        _clock.Now = _clock.Now.AddDays(7);
        // This run could not start if the previous run in this process still held the backup lock.
        Assert.Contains("개인 파일 1곳 완료", await Center().AutoTickAsync(Notify, default));
        // …and a week after that, with the drive unplugged: one reminder, then none for 24 hours.
        _clock.Now = _clock.Now.AddDays(7);
        // Without the marker the registered folder is no longer recognised as the target.
        File.Delete(Path.Combine(_target, BackupRules.MarkerName));
        Assert.Equal("백업 대상 연결 안 됨 — 연결 안내 보냄", await Center().AutoTickAsync(Notify, default));
        Assert.Equal("백업 대상 연결 안 됨 (알림은 하루 한 번)", await Center().AutoTickAsync(Notify, default));
        // The second tick at the same moment is held back, so exactly one notification title was
        // recorded.
        Assert.Equal(new[] { "Zennerix 백업" }, notes);
    }
}
