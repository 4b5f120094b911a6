/*
 * Backs up a PC to a registered external drive or folder. Registration writes a marker file whose
 * ID is matched later to find the target. Each run copies the app's settings, a winget app list
 * and exported drivers, the fixed personal folders, and optionally a wbadmin system image, into a
 * fixed folder layout on the target. BackupRules decides names, retention, due dates and exit-code
 * meaning; this class carries out the steps, sending every write through the change executor that
 * logs to change_log.csv and honours dry-run. Timestamps saved after each run drive AutoTickAsync,
 * which backs up, reminds and runs restore drills. Restore drills hash a daily sample against
 * originals, and the restore methods copy files out, reinstall apps or drivers, or show BitLocker
 * keys.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DravoRia.Platform;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Readiness;
using Zennerix.Core.Safety;

namespace DravoRia;

/// <summary>
/// 백업 센터 — 외장 드라이브 등록, 설정·앱 목록 + 개인 파일 [+ 시스템 이미지] 백업, 복원 검증, 되살리기.
/// 무엇을 어디에 어떻게 백업할지는 <see cref="BackupRules"/> 가 정하고(사용자가 고르지 않음), 이 클래스는 PC 에서
/// 그대로 실행한다. 백업 드라이브를 바꾸는 일은 모두 변경 실행기(기록·모의 실행)를 지난다.
/// 드라이브 대신 폴더를 등록할 수도 있다(드라이브 문자가 없는 PC·시험). 폴더 대상은 시스템 이미지를 만들지 않는다.
/// </summary>
public sealed class BackupCenter
{
    private readonly AgentPaths _paths;
    private readonly IClock _clock;
    private readonly bool _dryRun;
    private readonly Action<string> _echo;
    /// <summary>
    /// When true, AutoTickAsync shows a "don't unplug the drive" notice before an automatic backup
    /// starts.
    /// </summary>
    private readonly bool _safetyNotice;
    /// <summary>
    /// When false, Where shortens shown paths to their last segment.
    /// </summary>
    private readonly bool _withPath;
    /// <summary>
    /// Every change to the PC or the target goes through this executor, which writes the CSV change
    /// log and carries the dry-run flag. Read-only queries such as pnputil /enum-drivers or wbadmin
    /// get versions bypass it.
    /// </summary>
    private readonly IChangeExecutor _exec;

    /// <summary>단계별 진행률(null = 모름)·세부 상태 콜백.</summary>
    public Action<int?, string>? Progress { get; set; }

    /// <param name="safetyNotice">자동 백업을 시작할 때 "드라이브를 뽑지 마세요" 알림을 띄운다(서비스).</param>
    /// <param name="withPath">안내 줄에 백업 폴더·복원 폴더의 전체 경로를 보인다(명령줄). 창은 짧게 보인다.</param>
    public BackupCenter(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo, bool safetyNotice = false, bool withPath = true)
    {
        _paths = paths; _clock = clock; _dryRun = dryRun; _echo = echo;
        _safetyNotice = safetyNotice; _withPath = withPath;
        // Ensure is called on the paths before the CSV change log is opened on
        // paths.ChangeLogFile.
        _paths.Ensure();
        _exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), dryRun, echo);
    }

    /// <summary>
    /// Config and state files live in the base data folder. Their json copies are therefore
    /// included in every settings snapshot.
    /// </summary>
    private string ConfigFile => Path.Combine(_paths.BaseDir, "backup_config.json");
    private string StateFile => Path.Combine(_paths.BaseDir, "backup_state.json");
    /// <summary>
    /// Drill history and the robocopy log go to the log folder.
    /// </summary>
    private string DrillFile => Path.Combine(_paths.LogDir, RestoreDrill.HistoryName);
    private string RobocopyLog => Path.Combine(_paths.LogDir, "backup_robocopy.log");

    /// <summary>백업 설정. 아직 등록하지 않았으면 null.</summary>
    public BackupConfig? LoadConfig() => BackupConfig.Load(ConfigFile);

    // ============================ 대상(드라이브·폴더) ============================

    /// <summary>등록된 백업 대상의 루트(드라이브 "E:\" 또는 폴더). 연결돼 있지 않거나 식별 파일이 맞지 않으면 null.</summary>
    private string? TargetRoot(BackupConfig cfg)
    {
        // An empty DriveId means nothing is registered. A folder target counts as connected only
        // while its marker ID still equals DriveId, so a different folder later placed at that
        // path is refused.
        if (cfg.DriveId.Length == 0) return null;
        if (cfg.Folder.Length > 0)
            return Directory.Exists(cfg.Folder) && MarkerIdAt(cfg.Folder) == cfg.DriveId ? cfg.Folder : null;
        // Drive targets are looked up by BackupDrives.Find from the config. Host-missing features
        // and IO or access errors are read as "not connected" instead of being thrown.
        try { return BackupDrives.Find(cfg, _paths.SystemLetter)?.Root; }
        catch (Exception e) when (IsHostGap(e) || e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>폴더 대상의 식별 파일 ID (드라이브는 <see cref="BackupDrives.MarkerId"/>).</summary>
    private static string? MarkerIdAt(string root)
    {
        try
        {
            string path = Path.Combine(root, BackupRules.MarkerName);
            // Only the first 10 lines of the marker are given to MarkerId. A missing file, or an
            // IO or access error, gives null.
            return File.Exists(path) ? BackupRules.MarkerId(File.ReadLines(path).Take(10)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>이 런타임에 없는 Windows 기능(WMI·이벤트 로그 등)을 불렀을 때 나는 예외.</summary>
    private static bool IsHostGap(Exception e) =>
        e is NotImplementedException or PlatformNotSupportedException or TypeLoadException or DllNotFoundException
            or EntryPointNotFoundException or System.Management.ManagementException or System.Runtime.InteropServices.COMException;

    /// <summary>
    /// Recognises only a bare root such as "E:\" or "e:/" and returns "E". A longer path such as
    /// "E:\Backup" gives null, which is how folder targets are told apart from drive targets.
    /// </summary>
    private static char? LetterOf(string root) =>
        root.Length == 3 && root[1] == ':' && (root[2] == '\\' || root[2] == '/') ? char.ToUpperInvariant(root[0]) : null;

    private static BitLockerState Encryption(char letter)
    {
        // Only host-gap exceptions become Unknown; any other exception from the BitLocker query
        // propagates to the caller.
        try { return BackupDrives.BitLocker(letter); }
        catch (Exception e) when (IsHostGap(e)) { return BitLockerState.Unknown; }
    }

    /// <summary>
    /// With paths turned off, only the last segment is shown: "E:\Backup\" becomes "Backup".
    /// </summary>
    private string Where(string path) => _withPath ? path : Path.GetFileName(path.TrimEnd('\\', '/'));

    /// <summary>
    /// Every path on the target is built from these three helpers: root\RootFolder, then the
    /// settings and files subfolders below it.
    /// </summary>
    private string BackupDir(string root) => Path.Combine(root, BackupRules.RootFolder);
    private string SettingsDir(string root) => Path.Combine(BackupDir(root), BackupRules.SettingsFolder);
    private string FilesDir(string root) => Path.Combine(BackupDir(root), BackupRules.FilesFolder);

    // ============================ 드라이브 등록 ============================

    /// <summary>
    /// 백업용 외장 드라이브(또는 폴더) 등록 — 암호화 여부를 보여 주고, 암호화되지 않았으면 한 번 더 묻는다.
    /// 드라이브를 지우거나 포맷하지 않고 식별 파일과 Zennerix백업 폴더만 만든다.
    /// </summary>
    public async Task<bool> SetupAsync(string? drive, Func<string, bool> confirm, Func<string, string?> prompt, CancellationToken ct,
        Func<string, IReadOnlyList<string>, int?>? choose = null)
    {
        // Quotes left over from pasted paths are trimmed before the input is checked.
        var input = drive?.Trim().Trim('"');
        if (string.IsNullOrEmpty(input))
        {
            var vols = new List<BackupVolume>();
            // If listing volumes fails, the list stays empty and the user is asked to type a
            // letter or folder instead.
            try { vols = BackupDrives.Volumes(_paths.SystemLetter, out _).Where(v => v.Ready).ToList(); }
            catch (Exception e) when (IsHostGap(e) || e is IOException or UnauthorizedAccessException) { }
            // A chooser callback from the window takes precedence. The command line, or a PC where
            // no ready volume was found, falls back to the typed prompt.
            if (vols.Count > 0 && choose is not null)
            {
                var pick = choose("백업할 외장 드라이브를 고르세요 (지우거나 포맷하지 않습니다).", vols.Select(BackupDrives.Describe).ToList());
                if (pick is null) { _echo("취소했습니다 (바꾼 것 없음)."); return false; }
                // The chooser returns an index into vols, and its letter becomes the input, as if
                // it had been typed.
                input = vols[pick.Value].Letter.ToString();
            }
            else
            {
                if (vols.Count == 0) _echo("시스템 드라이브 말고 연결된 드라이브를 찾지 못했습니다. 외장 하드·USB 를 꽂았는지 확인하세요.");
                foreach (var v in vols) _echo("  " + BackupDrives.Describe(v));
                input = prompt("백업할 드라이브 문자(예: E) 또는 폴더 경로를 입력하세요:")?.Trim().Trim('"');
                if (string.IsNullOrEmpty(input)) { _echo("취소했습니다 (바꾼 것 없음)."); return false; }
            }
        }

        string root;
        string label;
        string folder = "";
        BitLockerState enc;
        // Drive-letter input is tried first. Anything else must be an existing rooted folder,
        // otherwise registration is refused.
        if (BackupRules.DriveLetter(input!) is char letter)
        {
            // The letter is compared case-insensitively with the Windows system drive, which can
            // never be a backup target.
            if (char.ToUpperInvariant(_paths.SystemLetter[0]) == letter)
            { _echo($"{letter}: 는 Windows 가 설치된 드라이브입니다. 백업은 다른(외장) 드라이브에 해야 PC 가 고장 나도 남습니다."); return false; }
            BackupVolume? v = null;
            try { v = BackupDrives.Volume(letter, _paths.SystemLetter); }
            catch (Exception e) when (IsHostGap(e) || e is IOException or UnauthorizedAccessException) { }
            if (v is null) { _echo($"{letter}: 드라이브를 찾지 못했습니다."); return false; }
            // A volume that isn't ready is printed with its description and refused.
            if (!v.Ready) { _echo(BackupDrives.Describe(v)); return false; }
            _echo(BackupDrives.Describe(v));
            root = v.Root;
            label = $"{letter}:";
            enc = Encryption(letter);
        }
        else if (Path.IsPathRooted(input!) && Directory.Exists(input!))
        {
            // The full path is stored as cfg.Folder. A non-empty Folder is what marks the target
            // as a folder from then on, which also rules out system images.
            root = Path.GetFullPath(input!);
            folder = root;
            label = root;
            // Folders under the app's own data folder are refused, because backups read from that
            // folder (settings copies the json files there).
            if (BackupRules.IsUnder(root, [_paths.BaseDir]))
            { _echo("Zennerix 데이터 폴더 안에는 백업하지 않습니다."); return false; }
            _echo("폴더를 백업 드라이브 대신 씁니다: " + root + " (같은 디스크면 디스크 고장에는 대비되지 않습니다 · 시스템 이미지는 만들지 않음)");
            // BitLocker is queried only when the folder sits on a non-system drive root. A folder
            // on the system drive, or a UNC path whose root isn't "X:\", reports Unknown.
            enc = LetterOf(Path.GetPathRoot(root) ?? "") is char fl && fl != char.ToUpperInvariant(_paths.SystemLetter[0]) ? Encryption(fl) : BitLockerState.Unknown;
        }
        else { _echo("드라이브 문자(예: E) 또는 있는 폴더의 전체 경로를 입력하세요: " + input); return false; }

        _echo("암호화: " + enc.Korean());
        // Any state that Protects rejects, including Unknown, needs an explicit yes. Declining
        // changes nothing.
        if (!enc.Protects() && !confirm($"백업 대상({label})이 암호화돼 있지 않거나 확인하지 못했습니다 ({enc.Korean()}).\n"
                + "드라이브를 잃어버리면 누구나 백업한 개인 파일을 읽을 수 있습니다. BitLocker To Go 로 암호화한 뒤 등록하기를 권합니다.\n\n"
                + "그래도 이 대상을 백업용으로 등록할까요?"))
        { _echo("등록하지 않았습니다 (바꾼 것 없음). 암호화한 뒤 다시 하세요."); return false; }

        // 이미 Zennerix 백업 드라이브였으면 같은 ID 를 이어 쓴다(예전 백업을 그대로 인정).
        var id = MarkerIdAt(root) ?? Guid.NewGuid().ToString();
        // This second confirmation comes after the ID is chosen but before anything is written.
        if (!confirm($"{label} 을(를) 백업 대상으로 등록합니다.\n지우거나 포맷하지 않고, 식별 파일({BackupRules.MarkerName})과 {BackupRules.RootFolder} 폴더만 만듭니다.\n\n등록할까요?"))
        { _echo("취소했습니다 (바꾼 것 없음)."); return false; }

        // An existing config is loaded so settings such as Auto and IntervalDays survive
        // re-registration. Only DriveId and Folder are replaced.
        var cfg = LoadConfig() ?? new BackupConfig();
        // The marker file, the backup folder and the config save run in one executor step, so
        // registration is logged as a single change and fails as a whole.
        var ok = await _exec.RunAsync($"백업 대상 등록: {label} (ID {id[..8]}…, {enc.Korean()})", _ =>
        {
            // The marker is written as UTF-8 with a BOM and carries the ID, machine name and time.
            // Its ID is what MarkerIdAt and BackupDrives match on later runs.
            File.WriteAllLines(Path.Combine(root, BackupRules.MarkerName),
                BackupRules.MarkerLines(id, Environment.MachineName, _clock.Now), new UTF8Encoding(true));
            Directory.CreateDirectory(BackupDir(root));
            cfg.DriveId = id;
            cfg.Folder = folder;
            cfg.Save(ConfigFile);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        if (!ok) { _echo("등록하지 못했습니다 (change_log.csv 참고)."); return false; }
        // In dry-run the run is only recorded and the method still returns true, but nothing is
        // registered.
        if (_dryRun) { _echo($"모의 실행이라 {label} 을(를) 등록하지 않았습니다 (기록만)."); return true; }
        _echo($"백업 대상을 등록했습니다: {label}. 이제 'backup now' 또는 [지금 백업]으로 백업하세요."
              + (cfg.Auto ? $" 자동 백업: {cfg.IntervalDays}일마다." : ""));
        return true;
    }

    // ============================ 백업 ============================

    /// <summary>설정·앱 목록 + 개인 파일 [+ 시스템 이미지] 백업. 백업 잠금을 쥔 동안만 한다.</summary>
    public async Task<BackupRun> BackupAsync(bool manual, bool image, CancellationToken ct)
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0)
            return new BackupRun(false, false, "백업 드라이브가 등록되지 않았습니다 — 먼저 'backup setup' (창: 백업 마법사)");
        // 모의 실행은 잠금과 무관하게 무엇을 할지 보여 준다. 실제 백업은 무료판 기간 안에서만.
        if (!_dryRun && FreeLicense.Locked(_paths, _clock.Now) is { } locked) return new BackupRun(false, false, locked);
        var root = TargetRoot(cfg);
        if (root is null)
            return new BackupRun(false, false, "등록한 백업 대상이 연결돼 있지 않습니다" + (cfg.Folder.Length > 0 ? $" ({cfg.Folder})" : "")
                                               + ". 외장 드라이브를 꽂은 뒤 다시 하세요.");
        // The lock is held until the method returns and gate is disposed. A second caller is
        // refused at once instead of waiting.
        using var gate = new BackupLock();
        if (!gate.TryEnter()) return new BackupRun(false, false, "다른 백업이 이미 진행 중입니다. 끝난 뒤 다시 하세요.");

        // One timestamp is used for the snapshot name and for all state fields, so they match.
        var now = _clock.Now;
        var kind = manual ? "수동" : "자동";
        _echo($"{kind} 백업 시작 → {Where(BackupDir(root))}");
        var parts = new List<string>();
        // Each step is combined with &=, so one failed step marks the run partial while the later
        // steps still run.
        var allOk = true;

        Progress?.Invoke(0, "설정·앱 목록 백업 중");
        var (settingsOk, settingsText) = await SettingsSnapshotAsync(root, now, ct).ConfigureAwait(false);
        parts.Add("설정·앱 목록 " + settingsText);
        allOk &= settingsOk;

        var (filesOk, filesText) = await FilesAsync(root, ct).ConfigureAwait(false);
        parts.Add("개인 파일 " + filesText);
        allOk &= filesOk;

        // null means no image was attempted. Only true updates LastImage.
        bool? imageOk = null;
        if (image)
        {
            Progress?.Invoke(null, "시스템 이미지 만드는 중 (30분~수 시간)");
            var (ok, text) = await ImageAsync(root, ct).ConfigureAwait(false);
            imageOk = ok;
            parts.Add("시스템 이미지 " + text);
            allOk &= ok;
        }

        // State is written only for real runs, and only for steps that succeeded. A failed step
        // keeps its older timestamp.
        if (!_dryRun)
        {
            var st = BackupState.Load(StateFile);
            if (settingsOk) st.LastSettings = now;
            if (filesOk) st.LastFiles = now;
            if (imageOk == true) st.LastImage = now;
            st.Save(StateFile);
        }
        Progress?.Invoke(100, allOk ? "백업 끝" : "백업 끝 (일부 실패)");
        // Reaching this line means the backup ran (Ran = true). Every early return above reports
        // Ran = false, which AutoTickAsync uses to tell "could not start" apart from "partly
        // failed".
        return new BackupRun(true, allOk, string.Join(" · ", parts) + (_dryRun ? " (모의: 복사하지 않음)" : ""));
    }

    /// <summary>설정 백업 폴더(설정_yyyyMMdd_HHmm): 앱 목록(winget), Zennerix 설정, 바뀐 경우 드라이버. 오래된 것은 정리한다.</summary>
    private async Task<(bool Ok, string Text)> SettingsSnapshotAsync(string root, DateTime now, CancellationToken ct)
    {
        var baseDir = SettingsDir(root);
        // The snapshot folder name comes from the time via SnapshotName, in the yyyyMMdd_HHmm
        // pattern the summary gives.
        var name = BackupRules.SnapshotName(now);
        var dir = Path.Combine(baseDir, name);
        var notes = new List<string>();
        var ok = await _exec.RunAsync($"백업: 설정·앱 목록 ({name})", _ =>
        {
            Directory.CreateDirectory(dir);
            // Zennerix 자신의 설정(백업·자동 복구·원격 등) — 새 PC 에서 같은 설정으로 시작하게.
            var own = Path.Combine(dir, "Zennerix설정");
            Directory.CreateDirectory(own);
            // Every top-level json file in the base data folder is copied, overwriting same-named
            // copies, so the backup config and state files themselves are included.
            foreach (var f in Directory.GetFiles(_paths.BaseDir, "*.json"))
                File.Copy(f, Path.Combine(own, Path.GetFileName(f)), true);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // If the snapshot folder could not be made, the app list and drivers are skipped and the
        // step fails.
        if (!ok) return (false, "실패");

        // 설치 앱 목록 — winget 이 없으면(서비스·다른 계정) 건너뛴다.
        var appsFile = Path.Combine(dir, "앱목록.json");
        // Only the presence of the winget executable is checked. When it is absent, a note is
        // added but the step does not fail.
        if (!File.Exists(Native.WingetPath)) notes.Add("앱 목록 건너뜀 (winget 없음)");
        else
        {
            int code = 0;
            var apps = await _exec.RunAsync("백업: 설치 앱 목록 (winget export)", async c =>
            {
                code = await Native.RunChangeAsync("winget.exe",
                    $"export -o {BackupRules.QuotePath(appsFile)} --accept-source-agreements --disable-interactivity",
                    TimeSpan.FromMinutes(10), c).ConfigureAwait(false);
                // A non-zero exit counts as failure only when no export file was written at all.
                if (code != 0 && !File.Exists(appsFile)) throw new InvalidOperationException($"winget 종료 코드 {code}");
            }, ct).ConfigureAwait(false);
            // Shows the package count when the exported file parses, otherwise just "app list". A
            // failed export is noted without failing the settings step.
            notes.Add(!apps ? "앱 목록 실패" : File.Exists(appsFile) && BackupRules.WingetPackageCount(File.ReadAllText(appsFile)) is int n ? $"앱 {n}개" : "앱 목록");
        }

        // Drivers are exported into this same snapshot folder. Their fingerprint, however, lives
        // in the parent settings folder so it carries over between snapshots.
        notes.Add(await DriversAsync(baseDir, dir, ct).ConfigureAwait(false));

        // 설정 백업은 최근 8개만 둔다 — 이름에 날짜가 있어 이름 순서가 곧 시간 순서.
        if (!_dryRun && Directory.Exists(baseDir))
            foreach (var old in BackupRules.SnapshotsToDelete(Directory.GetDirectories(baseDir).Select(Path.GetFileName).OfType<string>()))
                await _exec.RunAsync("백업 정리: 오래된 설정 백업 " + old, _ =>
                { Directory.Delete(Path.Combine(baseDir, old), true); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        // Returns Ok = true once the snapshot folder was written; app-list and driver problems
        // appear only in the text. Each old snapshot above is deleted in its own executor run, so
        // one failed delete is logged without stopping the rest.
        return (true, "완료 (" + string.Join(", ", notes.Where(n => n.Length > 0)) + ")");
    }

    /// <summary>드라이버 백업 — 드라이버 목록이 지난번과 다를 때만 내보낸다(pnputil). 드라이버가 든 설정 백업은 최근 2개만 둔다.</summary>
    private async Task<string> DriversAsync(string baseDir, string snapshotDir, CancellationToken ct)
    {
        string list;
        try
        {
            // Listing drivers is read-only and runs outside the executor. A non-zero exit or a
            // failed start skips drivers without failing the step.
            var o = await Native.RunReadOnlyAsync("pnputil.exe", "/enum-drivers", ct).ConfigureAwait(false);
            if (o.ExitCode != 0) return $"드라이버 건너뜀 (pnputil 종료 코드 {o.ExitCode})";
            list = o.Text;
        }
        catch (Exception e) when (e is Win32Exception or TimeoutException or InvalidOperationException)
        { return "드라이버 건너뜀 (pnputil 을 실행하지 못함: " + e.Message + ")"; }
        // The current driver list is reduced to a fingerprint and compared with the one saved at
        // the last successful export. If they are equal, no driver folder is added to this
        // snapshot.
        var fp = BackupRules.DriverFingerprint(list);
        var fpFile = Path.Combine(baseDir, BackupRules.DriverFingerprintFile);
        if (File.Exists(fpFile) && File.ReadAllText(fpFile).Trim() == fp) return "드라이버 바뀐 것 없음";
        var target = Path.Combine(snapshotDir, BackupRules.DriverFolder);
        int code = 0;
        var ok = await _exec.RunAsync("백업: 드라이버 내보내기 (pnputil /export-driver)", async c =>
        {
            Directory.CreateDirectory(target);
            code = await Native.RunChangeAsync("pnputil.exe", $"/export-driver * {BackupRules.QuotePath(target)}",
                TimeSpan.FromMinutes(30), c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"pnputil 종료 코드 {code}");
            // The fingerprint is written only after pnputil exits with 0, so a failed export is
            // tried again on the next run.
            File.WriteAllText(fpFile, fp);
        }, ct).ConfigureAwait(false);
        if (!ok) return "드라이버 실패";
        if (!_dryRun)
        {
            // Collects the snapshots that hold a driver folder. DriverCopiesToDelete picks which
            // to prune, and only their driver subfolder is removed; the rest of each snapshot
            // stays.
            var withDrivers = Directory.GetDirectories(baseDir)
                .Where(d => Directory.Exists(Path.Combine(d, BackupRules.DriverFolder)))
                .Select(Path.GetFileName).OfType<string>();
            foreach (var old in BackupRules.DriverCopiesToDelete(withDrivers))
                await _exec.RunAsync("백업 정리: 오래된 드라이버 백업 " + old, _ =>
                { Directory.Delete(Path.Combine(baseDir, old, BackupRules.DriverFolder), true); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        }
        return "드라이버 내보냄";
    }

    // ----- 개인 파일 -----

    /// <summary>개인 파일 폴더 하나: 누구의(사용자 폴더 이름) 어떤 폴더(Documents 등)가 어디에 있는가.</summary>
    private sealed record Source(string User, string Name, string Path);

    /// <summary>백업하는 폴더 — 사용자가 고르지 않는다.</summary>
    private static readonly (string Name, Environment.SpecialFolder? Folder)[] Known =
    [
        ("Desktop", Environment.SpecialFolder.DesktopDirectory),
        ("Documents", Environment.SpecialFolder.MyDocuments),
        ("Pictures", Environment.SpecialFolder.MyPictures),
        ("Videos", Environment.SpecialFolder.MyVideos),
        ("Music", Environment.SpecialFolder.MyMusic),
        ("Downloads", null),
    ];

    /// <summary>
    /// 지금 계정의 개인 폴더(옮겨 둔 위치 그대로). 서비스(SYSTEM)로 돌면 로그온했던 사용자 프로필마다의 같은 이름 폴더.
    /// </summary>
    private List<Source> Sources()
    {
        var me = Environment.UserName;
        var list = new List<Source>();
        // For a normal account, special-folder lookups follow redirected folders. A folder that
        // doesn't exist comes back as an empty path, which SkipReason or the existence check in
        // FilesAsync then skips.
        if (!IsServiceAccount(me))
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Downloads has no SpecialFolder value (its entry is null), so it is built from the
            // profile path. With no profile path it becomes empty and is skipped.
            foreach (var (name, folder) in Known)
                list.Add(new(me, name, folder is { } f ? Environment.GetFolderPath(f)
                                                         : profile.Length > 0 ? Path.Combine(profile, "Downloads") : ""));
            return list;
        }
        // When running as SYSTEM or a machine account, each profile gets the six fixed names
        // joined directly onto it, so redirected folders of those users are not followed. The
        // profile folder name becomes the user label in the backup path.
        List<string> profiles = [];
        try { profiles = ConfigCollector.ProfileDirs(); }
        catch (Exception e) when (IsHostGap(e) || e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        foreach (var dir in profiles)
            foreach (var (name, _) in Known)
                list.Add(new(Path.GetFileName(dir.TrimEnd('\\', '/')), name, Path.Combine(dir, name)));
        return list;
    }

    /// <summary>
    /// Machine accounts are recognised by a trailing "$", as in "PC01$". SYSTEM is matched
    /// case-insensitively.
    /// </summary>
    private static bool IsServiceAccount(string user) =>
        user.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) || user.EndsWith("$", StringComparison.Ordinal);

    private async Task<(bool Ok, string Text)> FilesAsync(string root, CancellationToken ct)
    {
        var sources = Sources();
        var filesDir = FilesDir(root);
        int done = 0, failed = 0, skipped = 0;
        for (int i = 0; i < sources.Count; i++)
        {
            var s = sources[i];
            // Progress maps the folders onto 10–90%. With 6 sources, i = 3 reports 10 + 3*80/6 =
            // 50.
            Progress?.Invoke(10 + i * 80 / Math.Max(1, sources.Count), $"개인 파일 백업 중: {s.Name}");
            var why = BackupRules.SkipReason(s.Path);
            if (why.Length == 0 && !Directory.Exists(s.Path)) why = "폴더 없음";
            // 다른 백업 폴더 안에 든 폴더는 두 번 복사하지 않는다(그 폴더 백업에 들어감). 백업 대상 안의 폴더도 뺀다
            // (백업 대상이 이 폴더 안이면 복사할 때 그 부분만 뺀다).
            var parent = why.Length > 0 ? null : sources.Where((t, j) => j != i && t.Path.Length > 0 && Directory.Exists(t.Path)
                    && BackupRules.IsUnder(s.Path, [t.Path]) && (!BackupRules.IsUnder(t.Path, [s.Path]) || j < i)).FirstOrDefault();
            // For two sources that are the same path, or nested both ways, only the later one is
            // skipped (j < i), so exactly one copy is made.
            if (parent is not null) why = $"{parent.Name} 백업에 이미 포함됨";
            // A source inside the backup target is skipped entirely. A target inside a source is
            // handled the other way, as an exclusion during the copy.
            if (why.Length == 0 && BackupRules.IsUnder(s.Path, [root])) why = "백업 대상 안의 폴더";
            if (why.Length > 0) { _echo($"  {s.Name}: 건너뜀 — {why}"); skipped++; continue; }
            var skipOffline = false;
            // For cloud-synced folders, CloudDecision reads the file attributes and may refuse the
            // whole folder. When it allows the folder, skipOffline makes the copy leave out files
            // whose data isn't stored locally.
            if (InCloud(s.Path))
            {
                // Attributes leaves out files under the backup root, so a target inside the cloud
                // folder doesn't affect the decision.
                var (cloudOk, detail) = BackupRules.CloudDecision(Attributes(s.Path, root));
                _echo($"  {s.Name} (클라우드 폴더): {detail}");
                if (!cloudOk) { skipped++; continue; }
                skipOffline = true;
            }
            // The destination is files\<user>\<folder>, the layout that Original and RestoreAsync
            // read back.
            var dst = Path.Combine(filesDir, s.User, s.Name);
            string detailText = "";
            var ok = await _exec.RunAsync($"백업: 개인 파일 {s.Name} ({s.User}) → {dst}", async c =>
            {
                Directory.CreateDirectory(dst);
                // Both the backup target and the app's data folder are excluded from the copy when
                // they lie inside the source.
                var (code, note) = await CopyAsync(s.Path, dst, skipOffline, [root, _paths.BaseDir], c).ConfigureAwait(false);
                // Robocopy turns the exit code, real or imitated by CopyTree, into good/text. A
                // bad code throws so the executor logs that folder as failed.
                var (good, text) = BackupRules.Robocopy(code);
                detailText = text + note;
                if (!good) throw new IOException(detailText);
            }, ct).ConfigureAwait(false);
            _echo($"  {s.Name}: {(ok ? "완료" : "실패")}{(detailText.Length > 0 ? " — " + detailText : "")}");
            if (ok) done++; else failed++;
        }
        // If every folder was skipped, the step counts as failed, so LastFiles is not stamped for
        // a run that copied nothing.
        if (done == 0 && failed == 0)
            return (false, $"백업할 폴더가 없음 (건너뜀 {skipped}곳)");
        return (failed == 0, $"{done}곳 완료" + (failed > 0 ? $", {failed}곳 실패" : "") + (skipped > 0 ? $", {skipped}곳 건너뜀" : ""));
    }

    /// <summary>OneDrive 같은 클라우드 동기화 폴더 안인가.</summary>
    private static bool InCloud(string path)
    {
        // Cloud roots come from the OneDrive environment variables. Unset or empty variables are
        // dropped, so with none set no folder counts as cloud.
        var roots = new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" }
            .Select(Environment.GetEnvironmentVariable).OfType<string>().Where(r => r.Length > 0).ToList();
        return roots.Count > 0 && BackupRules.IsUnder(path, roots);
    }

    private static IEnumerable<int> Attributes(string dir, string exclude) =>
        SafePaths.EnumerateFilesNoLinks(dir).Where(f => !BackupRules.IsUnder(f.FullName, [exclude])).Select(f => (int)f.Attributes);

    /// <summary>
    /// 폴더 복사 — robocopy(새·바뀐 파일만, 링크는 따라가지 않음, 백업에만 남은 파일은 지우지 않음).
    /// robocopy 를 실행할 수 없으면 같은 규칙으로 직접 복사한다. 돌려주는 값은 robocopy 종료 코드 형식.
    /// </summary>
    private async Task<(int Code, string Note)> CopyAsync(string src, string dst, bool skipOffline, IReadOnlyList<string> exclude, CancellationToken ct)
    {
        var inside = exclude.Where(x => BackupRules.IsUnder(x, [src])).ToList();
        // 제외할 폴더가 원본 안에 있으면 robocopy 인자로는 못 뺀다 — 직접 복사로 간다.
        if (inside.Count == 0)
        {
            try
            {
                // The robocopy exit code is returned as it is; BackupRules.Robocopy interprets it.
                // A Win32Exception means robocopy could not be started and falls through to the
                // direct copy, while other exceptions propagate.
                var code = await Native.RunChangeAsync("robocopy.exe", BackupRules.RobocopyArgs(src, dst, RobocopyLog, skipOffline),
                    TimeSpan.FromHours(12), ct).ConfigureAwait(false);
                return (code, "");
            }
            catch (Win32Exception) { }   // robocopy 없음 — 아래에서 직접 복사
        }
        // The direct copy runs on the thread pool. When robocopy failed to start, inside is empty
        // and only the fixed rules apply.
        return await Task.Run(() => CopyTree(src, dst, skipOffline, inside, ct), ct).ConfigureAwait(false);
    }

    /// <summary>robocopy /E /XJ /FFT /XF desktop.ini 와 같은 규칙의 직접 복사. 수정 시각 2초 차이는 같은 파일로 본다.</summary>
    private static (int Code, string Note) CopyTree(string src, string dst, bool skipOffline, IReadOnlyList<string> exclude, CancellationToken ct)
    {
        int copied = 0, failed = 0;
        // The trailing separator is removed so the substring taken for each relative path starts
        // right after the source root.
        var srcFull = Path.GetFullPath(src).TrimEnd('\\', '/');
        foreach (var f in SafePaths.EnumerateFilesNoLinks(srcFull))
        {
            ct.ThrowIfCancellationRequested();
            // Excluded subtrees are checked per file, because the enumeration itself doesn't prune
            // them.
            if (exclude.Count > 0 && BackupRules.IsUnder(f.FullName, exclude)) continue;
            if (f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            // Skips placeholder files whose data is not local when asked to, so copying doesn't
            // force a download.
            if (skipOffline && ((int)f.Attributes & (BackupRules.AttrOffline | BackupRules.AttrRecallOnDataAccess | BackupRules.AttrRecallOnOpen)) != 0) continue;
            var rel = f.FullName.Substring(srcFull.Length).TrimStart('\\', '/');
            var target = new FileInfo(Path.Combine(dst, rel));
            try
            {
                // A file is treated as already copied when its length matches and the times differ
                // by 2 s or less. A 1.5 s difference counts as the same file; 3 s causes a copy.
                if (target.Exists && target.Length == f.Length
                    && Math.Abs((target.LastWriteTimeUtc - f.LastWriteTimeUtc).TotalSeconds) <= 2) continue;
                Directory.CreateDirectory(target.DirectoryName!);
                File.Copy(f.FullName, target.FullName, true);
                // The source's write time is stamped onto the copy so the next run's 2-second
                // comparison treats them as equal.
                File.SetLastWriteTimeUtc(target.FullName, f.LastWriteTimeUtc);
                copied++;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { failed++; }
        }
        // Robocopy-style bits: 8 when any file failed, 1 when any file was copied. For example, 5
        // copied and 1 failed gives 9, and nothing to do gives 0.
        int code = (failed > 0 ? 8 : 0) | (copied > 0 ? 1 : 0);
        return (code, $" (직접 복사: {copied}개 복사{(failed > 0 ? $", {failed}개 실패" : "")})");
    }

    // ----- 시스템 이미지 -----

    /// <summary>이미지에 필요한 공간 안내 — 실행 전 확인 창에 넣는다.</summary>
    public string ImageSpacePreview()
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0) return "백업 드라이브가 등록되지 않았습니다.";
        // Folder targets never get an image, so no space estimate is shown for them.
        if (cfg.Folder.Length > 0) return "폴더 대상에는 시스템 이미지를 만들지 않습니다 (외장 드라이브를 등록하세요).";
        var st = BackupState.Load(StateFile);
        long? free = null;
        try { free = BackupDrives.Find(cfg, _paths.SystemLetter)?.Free; }
        catch (Exception e) when (IsHostGap(e) || e is IOException or UnauthorizedAccessException) { }
        // The estimate depends on the system drive's used space and on whether an image already
        // exists. The free space is null when the drive can't be read.
        return BackupRules.ImageSpaceText(BackupDrives.SystemUsed(_paths.SystemDrive), st.LastImage is not null, free, _paths.SystemLetter);
    }

    private async Task<(bool Ok, string Text)> ImageAsync(string root, CancellationToken ct)
    {
        // Only a bare drive root can take a wbadmin image. A folder target returns failure here,
        // which marks the run partial.
        if (LetterOf(root) is not char letter) return (false, "건너뜀 (폴더 대상에는 만들지 않음 — 외장 드라이브를 등록하세요)");
        var st = BackupState.Load(StateFile);
        // The space required is smaller or larger depending on whether an earlier image exists, as
        // decided by ImageSpaceNeeded.
        long need = BackupRules.ImageSpaceNeeded(st.LastImage is not null, BackupDrives.SystemUsed(_paths.SystemDrive));
        try
        {
            var free = new DriveInfo(root).AvailableFreeSpace;
            // Refuses before starting wbadmin when free space is below the need, reporting both
            // sizes.
            if (free < need) return (false, $"공간 부족 (필요 {Units.FormatSize(need)}, 남은 공간 {Units.FormatSize(free)})");
        }
        catch (IOException) { return (false, "백업 드라이브의 남은 공간을 읽지 못함"); }
        int code = 0;
        var ok = await _exec.RunAsync($"백업: 시스템 이미지 ({_paths.SystemDrive} → {letter}:, wbadmin)", async c =>
        {
            // Backs up the system drive plus all critical volumes to the target letter without
            // prompting. Any exit code other than 0 counts as failure.
            code = await Native.RunChangeAsync("wbadmin.exe",
                $"start backup -backupTarget:{letter}: -include:{_paths.SystemDrive} -allCritical -quiet",
                TimeSpan.FromHours(8), c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"wbadmin 종료 코드 {code}");
        }, ct).ConfigureAwait(false);
        return ok ? (true, "완료") : (false, "실패 (change_log.csv 참고)");
    }

    // ============================ 상태 ============================

    /// <summary>백업 상태와 이미지 목록 (읽기만).</summary>
    public async Task StatusAsync(CancellationToken ct)
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0) { _echo("백업 드라이브: 등록 안 됨 ('backup setup' 또는 창의 백업 마법사)"); return; }
        var root = TargetRoot(cfg);
        var now = _clock.Now;
        // At most the first 8 characters of the ID are shown, so shorter IDs print in full.
        _echo($"백업 대상: {(cfg.Folder.Length > 0 ? "폴더 " + Where(cfg.Folder) : "외장 드라이브")} (ID {cfg.DriveId[..Math.Min(8, cfg.DriveId.Length)]}…) — "
              + (root is null ? "연결 안 됨" : "연결됨 " + Where(root)));
        if (root is not null && LetterOf(root) is char l) _echo("  암호화: " + Encryption(l).Korean());
        var st = BackupState.Load(StateFile);
        _echo("  마지막 개인 파일 백업: " + BackupRules.Ago(st.LastFiles, now));
        _echo("  마지막 설정·앱 목록 백업: " + BackupRules.Ago(st.LastSettings, now));
        _echo("  마지막 시스템 이미지: " + BackupRules.Ago(st.LastImage, now));
        _echo($"  자동 백업: {(cfg.Auto ? $"켬 ({cfg.IntervalDays}일마다{(cfg.AutoImage ? $", 이미지 {cfg.ImageIntervalDays}일마다" : "")})" : "끔")}");
        // Uses the same due rules as AutoTickAsync, so this line predicts what the next automatic
        // run will do.
        var (doFiles, doImage) = BackupRules.Due(cfg, st, now);
        if (doFiles || doImage) _echo("  → 백업할 때가 됐습니다" + (doImage ? " (시스템 이미지 포함)" : ""));
        var drill = RestoreDrill.Last(DrillFile);
        _echo("  복원 검증: " + (drill is null ? "한 번도 안 함 ('backup verify')" : $"{drill.TimeUtc.ToLocalTime():yyyy-MM-dd} {RestoreDrill.Summary(drill)}"));
        // Everything below needs the target to be connected.
        if (root is null) return;
        var snaps = Directory.Exists(SettingsDir(root)) ? Directory.GetDirectories(SettingsDir(root)).Select(Path.GetFileName).OfType<string>().ToList() : [];
        _echo($"  설정 백업 {BackupRules.SnapshotsToDelete(snaps, 0).Count}개 · 가장 새것 {BackupRules.LatestSnapshot(snaps) ?? "없음"}");
        if (LetterOf(root) is not char letter) return;
        try
        {
            // Listing images is read-only. The last entry of WbadminVersions is shown as the
            // newest.
            var o = await Native.RunReadOnlyAsync("wbadmin.exe", $"get versions -backupTarget:{letter}:", ct).ConfigureAwait(false);
            var versions = BackupRules.WbadminVersions(o.Text);
            _echo(versions.Count == 0 ? "  시스템 이미지: 드라이브에 없음"
                : $"  시스템 이미지 {versions.Count}개 · 가장 새것 {versions[^1].ToLocalTime():yyyy-MM-dd HH:mm}");
        }
        catch (Exception e) when (e is Win32Exception or TimeoutException or InvalidOperationException)
        { _echo("  시스템 이미지 목록을 읽지 못했습니다 (wbadmin: " + e.Message + ")"); }
        // Only the first line of the space preview is printed in the status.
        _echo("  " + ImageSpacePreview().Split('\n')[0]);
    }

    // ============================ 복원 검증 ============================

    /// <summary>
    /// 복원 검증 — 백업한 개인 파일 표본을 끝까지 읽어 해시를 원본과 비교한다(읽기만). 결과는 Logs\복원검증.json 에 쌓는다.
    /// 백업 대상이 없거나 연결돼 있지 않으면 null.
    /// </summary>
    public async Task<DrillResult?> DrillAsync(CancellationToken ct)
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0) { _echo("백업 드라이브가 등록되지 않아 복원 검증을 할 수 없습니다."); return null; }
        var root = TargetRoot(cfg);
        if (root is null) { _echo("백업 대상이 연결돼 있지 않아 복원 검증을 할 수 없습니다. 외장 드라이브를 꽂고 다시 하세요."); return null; }
        var nowUtc = _clock.Now.ToUniversalTime();
        var st = BackupState.Load(StateFile);
        // Records "X:" for a drive target or the word for folder on a folder target.
        var r = new DrillResult { TimeUtc = nowUtc, Drive = LetterOf(root) is char l ? l + ":" : "폴더" };
        r.Settings = SettingsNote(root);
        r.Image = st.LastImage is { } li ? $"마지막 이미지 {li:yyyy-MM-dd}" : "이미지 없음";
        var filesDir = FilesDir(root);
        // With no files folder or no recorded file backup, an error result is still made and
        // appended to the history below.
        if (!Directory.Exists(filesDir) || st.LastFiles is null)
            r.Error = "개인 파일 백업이 없습니다 (먼저 'backup now')";
        else
        {
            Progress?.Invoke(null, "복원 검증: 백업 목록 읽는 중");
            var full = Path.GetFullPath(filesDir).TrimEnd('\\', '/');
            // Each entry holds the path relative to the files folder (user\folder\…) plus the size
            // and time as stored in the backup.
            var all = await Task.Run(() => SafePaths.EnumerateFilesNoLinks(full)
                .Select(f => new DrillFile(f.FullName.Substring(full.Length).TrimStart('\\', '/'), f.Length, f.LastWriteTimeUtc)).ToList(), ct).ConfigureAwait(false);
            // 같은 날에는 같은 표본 — 다시 돌려도 결과를 비교할 수 있다.
            var pick = RestoreDrill.Pick(all, (int)(nowUtc.Ticks / TimeSpan.TicksPerDay));
            // The seed counts whole days since DateTime.MinValue in UTC, so the sample changes at
            // UTC midnight, not local midnight. An empty pick sets Error, and the loop below then
            // does nothing.
            if (pick.Count == 0) r.Error = "백업에 검증할 파일이 없습니다";
            var sources = Sources();
            var lastBackupUtc = st.LastFiles?.ToUniversalTime();
            for (int i = 0; i < pick.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var f = pick[i];
                Progress?.Invoke(i * 100 / pick.Count, $"복원 검증 {i + 1}/{pick.Count}");
                var bak = new FileInfo(Path.Combine(full, f.Rel));
                // The backup file is always read to the end and hashed. The original is hashed
                // only when SameVersion says it still matches the backed-up version; otherwise a
                // changed original would show as a false mismatch.
                var bh = await Task.Run(() => Hash(bak.FullName), ct).ConfigureAwait(false);
                string? oh = null;
                var note = "";
                var orig = Original(sources, f.Rel);
                if (orig is null || !File.Exists(orig)) note = "원본 없음 (백업만 읽음)";
                else
                {
                    var o = new FileInfo(orig);
                    if (!RestoreDrill.SameVersion(o.Length, o.LastWriteTimeUtc, f.Size, f.ModifiedUtc, lastBackupUtc))
                        note = "원본이 백업 뒤 바뀜 (백업만 읽음)";
                    else
                    {
                        oh = await Task.Run(() => Hash(orig), ct).ConfigureAwait(false);
                        if (oh is null) note = "원본을 읽지 못함 (백업만 읽음)";
                    }
                }
                // Judge receives null for the original whenever no comparison was possible, so
                // those items rest only on reading the backup.
                var outcome = RestoreDrill.Judge(bh, oh);
                // These notes replace any earlier reason, because a read failure or mismatch
                // matters more.
                if (outcome == DrillOutcome.읽기실패) note = "백업 파일을 읽지 못함";
                else if (outcome == DrillOutcome.불일치) note = "원본과 내용이 다름";
                r.Items.Add(new DrillItem(f.Rel, f.Size, outcome, note));
                // Bytes adds up the sampled sizes from the listing, whatever each outcome was.
                r.Bytes += f.Size;
            }
        }
        // Every result, errors included, is appended to the history that StatusAsync and the
        // 30-day due check in AutoTickAsync read.
        RestoreDrill.Append(DrillFile, r);
        Progress?.Invoke(100, "복원 검증 끝");
        _echo("복원 검증 " + RestoreDrill.Summary(r));
        foreach (var bad in r.Items.Where(x => x.Outcome is DrillOutcome.불일치 or DrillOutcome.읽기실패))
            _echo($"  ✘ {bad.Rel}: {bad.Note}");
        return r;
    }

    /// <summary>백업 안의 상대 경로(사용자\폴더\…)에 해당하는 원본 경로. 모르면 null.</summary>
    private static string? Original(List<Source> sources, string rel)
    {
        // Splits into at most 3 parts: "u1\Documents\a\b.txt" gives user "u1", folder "Documents"
        // and "a\b.txt". Deeper separators stay in the last part.
        var parts = rel.Split(['\\', '/'], 3);
        if (parts.Length < 3) return null;
        var s = sources.FirstOrDefault(x => x.User.Equals(parts[0], StringComparison.OrdinalIgnoreCase)
                                            && x.Name.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
        // Maps back through the current Sources, so a folder that has since moved is compared at
        // its new place.
        return s is null || s.Path.Length == 0 ? null : Path.Combine(s.Path, parts[2]);
    }

    /// <summary>SHA-256 (16진). 읽지 못하면 null.</summary>
    private static string? Hash(string file)
    {
        try
        {
            using var sha = SHA256.Create();
            // Opened with ReadWrite and Delete sharing so files held open by other programs can
            // still be read. The buffer is 64 KB.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16);
            // Returns the 32-byte digest as 64 uppercase hex characters.
            return Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private string SettingsNote(string root)
    {
        var dir = SettingsDir(root);
        var names = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OfType<string>().ToList() : [];
        // Reports on the newest snapshot only; an empty settings folder gives "no settings
        // backup".
        var latest = BackupRules.LatestSnapshot(names);
        if (latest is null) return "설정 백업 없음";
        var apps = Path.Combine(dir, latest, "앱목록.json");
        try
        {
            return latest + (File.Exists(apps)
                ? BackupRules.WingetPackageCount(File.ReadAllText(apps)) is int n ? $" (앱 목록 {n}개 읽힘)" : " (앱 목록 형식 오류)"
                : " (앱 목록 없음)");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return latest + " (앱 목록을 읽지 못함)"; }
    }

    // ============================ 되살리기 ============================

    /// <summary>
    /// 개인 파일 꺼내기 — 폴더 이름이 없으면 백업된 폴더 목록만 보여 준다. 이름이 있으면 그 폴더를 바탕 화면의
    /// 새 폴더로 복사한다(지금 PC 의 파일은 덮어쓰지 않음).
    /// </summary>
    public async Task<bool> RestoreAsync(string? folder, Func<string, bool> confirm, CancellationToken ct)
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0) { _echo("백업 드라이브가 등록되지 않았습니다."); return false; }
        var root = TargetRoot(cfg);
        if (root is null) { _echo("백업 대상이 연결돼 있지 않습니다. 외장 드라이브를 꽂고 다시 하세요."); return false; }
        var filesDir = FilesDir(root);
        // Walks two levels, files\<user>\<folder>, matching the layout FilesAsync writes.
        var backed = Directory.Exists(filesDir)
            ? Directory.GetDirectories(filesDir).SelectMany(u => Directory.GetDirectories(u)
                .Select(d => (User: Path.GetFileName(u), Name: Path.GetFileName(d), Dir: d))).ToList()
            : [];
        if (backed.Count == 0) { _echo("백업한 개인 파일이 없습니다."); return false; }
        // With no folder name, it only lists what is backed up and returns true without copying.
        if (string.IsNullOrWhiteSpace(folder))
        {
            _echo("백업된 폴더 (마지막 백업 " + BackupRules.Ago(BackupState.Load(StateFile).LastFiles, _clock.Now) + "):");
            foreach (var b in backed)
            {
                var files = SafePaths.EnumerateFilesNoLinks(b.Dir).ToList();
                _echo($"  {b.Name}  ({b.User}) — 파일 {files.Count}개, {Units.FormatSize(files.Sum(f => f.Length))}");
            }
            return true;
        }
        // Forward slashes become backslashes, so "user/Documents" matches too.
        var want = folder!.Trim().Replace('/', '\\');
        var me = Environment.UserName;
        // Accepts "user\folder" or a bare folder name, both compared case-insensitively.
        var hits = backed.Where(b => want.Equals(b.User + "\\" + b.Name, StringComparison.OrdinalIgnoreCase)
                                     || want.Equals(b.Name, StringComparison.OrdinalIgnoreCase)).ToList();
        // 같은 이름이 여러 사용자에게 있으면 지금 계정 것을 고른다.
        var hit = hits.Count == 1 ? hits[0] : hits.FirstOrDefault(b => b.User.Equals(me, StringComparison.OrdinalIgnoreCase));
        // hit is a value tuple, so "none found" and "several, none for this account" both show up
        // as default, with Dir null.
        if (hit.Dir is null)
        {
            _echo(hits.Count > 1 ? $"'{folder}' 이(가) 여러 사용자에게 있습니다 — '사용자\\폴더' 로 적으세요 (예: {hits[0].User}\\{hits[0].Name})."
                                 : $"백업에 '{folder}' 폴더가 없습니다. 인자 없이 실행하면 목록을 봅니다.");
            return false;
        }
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Falls back to the current directory when there is no desktop path or it doesn't exist.
        var baseOut = desktop.Length > 0 && Directory.Exists(desktop) ? desktop : Directory.GetCurrentDirectory();
        // The name has minute precision. Restoring the same folder twice in one minute hits the
        // existence check below and fails.
        var dest = Path.Combine(baseOut, $"Zennerix 복원_{hit.Name}_{_clock.Now:yyyyMMdd_HHmm}");
        var count = SafePaths.EnumerateFilesNoLinks(hit.Dir).Count();
        if (!confirm($"백업의 {hit.Name} ({hit.User}, 파일 {count}개)를 바탕 화면의 새 폴더로 복사합니다:\n{Where(dest)}\n\n지금 PC 의 파일은 덮어쓰지 않습니다. 진행할까요?"))
        { _echo("취소했습니다."); return false; }
        string detail = "";
        var ok = await _exec.RunAsync($"백업에서 파일 꺼내기: {hit.Name} ({hit.User}) → {dest}", async c =>
        {
            // Refuses an existing folder so nothing already at the destination is merged or
            // overwritten.
            if (Directory.Exists(dest)) throw new IOException("같은 이름의 폴더가 이미 있습니다: " + dest);
            Directory.CreateDirectory(dest);
            // Copies back with no exclusions and no offline skipping. The same robocopy-or-direct
            // path as backup is used.
            var (code, note) = await CopyAsync(hit.Dir, dest, false, [], c).ConfigureAwait(false);
            var (good, text) = BackupRules.Robocopy(code);
            detail = text + note;
            if (!good) throw new IOException(detail);
        }, ct).ConfigureAwait(false);
        _echo(ok ? $"꺼냈습니다: {Where(dest)}" + (detail.Length > 0 ? $" ({detail})" : "") : "꺼내지 못했습니다 (change_log.csv 참고).");
        return ok;
    }

    /// <summary>가장 새 설정 백업 가운데 <paramref name="entry"/> 가 든 폴더.</summary>
    private string? LatestWith(string root, string entry)
    {
        var dir = SettingsDir(root);
        if (!Directory.Exists(dir)) return null;
        // Only snapshots that actually contain the entry are candidates. An older snapshot is used
        // when the newest one lacks it, for example drivers that were unchanged.
        var names = Directory.GetDirectories(dir).Select(Path.GetFileName).OfType<string>()
            .Where(n => File.Exists(Path.Combine(dir, n, entry)) || Directory.Exists(Path.Combine(dir, n, entry)));
        var latest = BackupRules.LatestSnapshot(names);
        return latest is null ? null : Path.Combine(dir, latest);
    }

    private string? ConnectedRoot()
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0) { _echo("백업 드라이브가 등록되지 않았습니다."); return null; }
        var root = TargetRoot(cfg);
        if (root is null) _echo("백업 대상이 연결돼 있지 않습니다. 외장 드라이브를 꽂고 다시 하세요.");
        return root;
    }

    /// <summary>백업한 앱 목록으로 없는 앱만 다시 설치(winget import — 이미 설치된 앱은 winget 이 건너뜀).</summary>
    public async Task<bool> RestoreAppsAsync(Func<string, bool> confirm, CancellationToken ct)
    {
        if (ConnectedRoot() is not { } root) return false;
        var snap = LatestWith(root, "앱목록.json");
        if (snap is null) { _echo("백업한 앱 목록이 없습니다 (winget 이 있는 PC 에서 'backup now' 를 하면 만들어집니다)."); return false; }
        var file = Path.Combine(snap, "앱목록.json");
        // An app list that doesn't parse gives null and stops before winget is even checked.
        var n = BackupRules.WingetPackageCount(File.ReadAllText(file));
        if (n is null) { _echo("앱 목록 형식을 읽지 못했습니다: " + Path.GetFileName(snap)); return false; }
        if (!File.Exists(Native.WingetPath))
        { _echo("winget(앱 설치 관리자)이 없거나, 서비스·다른 계정에서 실행 중이라 찾지 못했습니다. Microsoft Store 의 '앱 설치 관리자'를 설치하세요."); return false; }
        if (!confirm($"{Path.GetFileName(snap)} 에 백업한 앱 {n}개 가운데 이 PC 에 없는 앱만 winget 으로 설치합니다.\n설치 중 프로그램 창이 잠깐 뜰 수 있습니다. 진행할까요?"))
        { _echo("취소했습니다."); return false; }
        Progress?.Invoke(null, "앱 다시 설치 중 (winget)");
        int code = 0;
        var ok = await _exec.RunAsync($"백업한 앱 다시 설치 ({n}개 중 없는 것만, winget import)", async c =>
        {
            // Import skips unavailable packages and ignores versions. Any non-zero exit still
            // counts as failure, and it is also shown in hex.
            code = await Native.RunChangeAsync("winget.exe",
                $"import -i {BackupRules.QuotePath(file)} --ignore-unavailable --ignore-versions --accept-package-agreements --accept-source-agreements --disable-interactivity",
                TimeSpan.FromHours(3), c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"winget 종료 코드 {code} (0x{code:X8}) — 일부 앱을 설치하지 못했을 수 있음");
        }, ct).ConfigureAwait(false);
        _echo(ok ? "앱 다시 설치를 마쳤습니다." : "앱 다시 설치가 끝까지 되지 않았습니다 (change_log.csv 참고).");
        return ok;
    }

    /// <summary>백업한 드라이버 다시 설치 — 복원 지점을 먼저 만든다. 새 PC·재설치 뒤에만 쓴다.</summary>
    public async Task<bool> RestoreDriversAsync(Func<string, bool> confirm, CancellationToken ct)
    {
        if (ConnectedRoot() is not { } root) return false;
        var snap = LatestWith(root, BackupRules.DriverFolder);
        if (snap is null) { _echo("백업한 드라이버가 없습니다."); return false; }
        var dir = Path.Combine(snap, BackupRules.DriverFolder);
        if (!confirm($"{Path.GetFileName(snap)} 에 백업한 드라이버를 다시 설치합니다 (새 PC·Windows 재설치 뒤에만 권장).\n"
                     + "먼저 복원 지점을 만들고, 재부팅이 필요하면 알리기만 합니다. 진행할까요?"))
        { _echo("취소했습니다."); return false; }
        var restore = new WindowsRestorePoints(_exec, _paths);
        bool point;
        // Only a host-gap exception is turned into "no restore point"; other errors from creating
        // it propagate.
        try { point = await restore.CreateAsync("Zennerix 드라이버 다시 설치 전", ct).ConfigureAwait(false); }
        catch (Exception e) when (IsHostGap(e)) { point = false; }
        // Without a restore point, the user is asked a second time before any driver is installed.
        if (!point && !confirm("복원 지점을 만들지 못했습니다. 그래도 드라이버를 설치할까요? (문제가 생기면 되돌리기 어렵습니다)"))
        { _echo("설치하지 않았습니다."); return false; }
        Progress?.Invoke(null, "드라이버 다시 설치 중 (pnputil)");
        string detail = "";
        var ok = await _exec.RunAsync("백업한 드라이버 다시 설치 (pnputil /add-driver)", async c =>
        {
            // /subdirs picks up .inf files in the nested folders that the export created.
            // PnputilAdd decides which exit codes count as success.
            var code = await Native.RunChangeAsync("pnputil.exe", $"/add-driver {BackupRules.QuotePath(Path.Combine(dir, "*.inf"))} /subdirs /install",
                TimeSpan.FromHours(1), c).ConfigureAwait(false);
            var (good, text) = BackupRules.PnputilAdd(code);
            detail = text;
            if (!good) throw new InvalidOperationException(text);
        }, ct).ConfigureAwait(false);
        _echo(ok ? "드라이버: " + detail : "드라이버를 다시 설치하지 못했습니다 (change_log.csv 참고).");
        return ok;
    }

    /// <summary>BitLocker 복구 키 보기(읽기만) — 시스템 드라이브와 연결된 백업 드라이브. 키는 기록에 남기지 않는다.</summary>
    public async Task<bool> ShowKeyAsync(Func<string, bool> confirm, CancellationToken ct)
    {
        if (!confirm("BitLocker 복구 키(48자리 숫자)를 화면에 보여 줍니다. 주변에 다른 사람이 없는지 확인하세요.\n보여 줄까요?"))
        { _echo("취소했습니다."); return false; }
        var drives = new List<string> { _paths.SystemDrive };
        // The backup drive is added only when it is registered, connected and a bare drive root.
        // Folder targets are skipped.
        if (LoadConfig() is { } cfg && TargetRoot(cfg) is { } root && LetterOf(root) is char l) drives.Add(l + ":");
        var shown = false;
        foreach (var d in drives)
        {
            try
            {
                var o = await Native.RunReadOnlyAsync("manage-bde.exe", "-protectors -get " + d, ct).ConfigureAwait(false);
                // Matches the BitLocker recovery password form of eight 6-digit groups joined by
                // dashes, with duplicates dropped.
                var keys = Regex.Matches(o.Text, @"\d{6}(?:-\d{6}){7}").Cast<Match>().Select(m => m.Value).Distinct().ToList();
                // An output with no key is reported per drive and the loop moves on to the next
                // drive.
                if (keys.Count == 0) { _echo($"{d} 복구 키 없음 (BitLocker 가 꺼져 있거나 관리자 권한이 필요)"); continue; }
                foreach (var k in keys) _echo($"{d} 복구 키: {k}");
                shown = true;
            }
            catch (Exception e) when (e is Win32Exception or TimeoutException or InvalidOperationException)
            { _echo($"{d} BitLocker 정보를 읽지 못했습니다 (manage-bde: {e.Message})"); }
        }
        // Only a note goes to the change log. The keys themselves are written only to the echo
        // output.
        _exec.Note("BitLocker 복구 키 보기 (읽기만)", shown ? "화면에 표시함 (키는 기록하지 않음)" : "보일 키 없음");
        if (shown) _echo("복구 키를 다른 곳(종이·다른 기기)에 적어 두세요. 이 PC 안에만 두면 PC 가 잠겼을 때 볼 수 없습니다.");
        return shown;
    }

    // ============================ 자동 백업 (서비스) ============================

    /// <summary>
    /// 서비스가 한 시간마다 부른다. 자동 백업이 꺼져 있으면 "꺼짐", 할 일이 없으면 "기한 아님". 백업 대상이 연결돼
    /// 있지 않으면 하루 한 번만 알린다. 복원 검증도 30일마다 여기서 한다.
    /// </summary>
    public async Task<string> AutoTickAsync(Func<string, string, bool> notify, CancellationToken ct)
    {
        var cfg = LoadConfig();
        if (cfg is null || cfg.DriveId.Length == 0 || !cfg.Auto) return "꺼짐";
        var now = _clock.Now;
        var st = BackupState.Load(StateFile);
        var (doFiles, doImage) = BackupRules.Due(cfg, st, now);
        // A drill is due only once a file backup has ever been recorded.
        var drillDue = st.LastFiles is not null && RestoreDrill.Due(RestoreDrill.Last(DrillFile)?.TimeUtc, now.ToUniversalTime());
        if (!doFiles && !doImage && !drillDue) return "기한 아님";

        var root = TargetRoot(cfg);
        if (root is null)
        {
            // Reminders go out only for a due backup, not for a due drill alone, and no more often
            // than ShouldRemind allows.
            if (!(doFiles || doImage) || !BackupRules.ShouldRemind(st.LastReminder, now)) return "백업 대상 연결 안 됨 (알림은 하루 한 번)";
            var shown = notify("Zennerix 백업", $"백업할 때가 됐습니다 (마지막 개인 파일 백업 {BackupRules.Ago(st.LastFiles, now)}).\n"
                                              + "백업용 외장 드라이브를 연결하면 자동으로 백업합니다.");
            // 화면에 보인 경우에만 알린 것으로 센다 — 로그인한 사용자가 없으면 다음 시간에 다시 시도.
            if (shown && !_dryRun) { st.LastReminder = now; st.Save(StateFile); }
            return "백업 대상 연결 안 됨 — 연결 안내 " + (shown ? "보냄" : "못 보냄 (로그인한 사용자 없음)");
        }
        // The lock is only checked here; BackupAsync takes it itself, so a run already in progress
        // is left alone until the next hour.
        if (BackupLock.IsHeld()) return "다른 백업이 진행 중이라 다음에 확인";

        var results = new List<string>();
        if (doFiles || doImage)
        {
            if (_safetyNotice)
                notify("Zennerix 자동 백업", "자동 백업을 시작합니다" + (doImage ? " (시스템 이미지 포함, 오래 걸림)" : "")
                                             + ". 끝날 때까지 외장 드라이브를 뽑지 마세요.");
            // The image is included only when its own interval is due, as computed by Due.
            var run = await BackupAsync(false, doImage, ct).ConfigureAwait(false);
            results.Add(run.Summary);
            // Partial failure and failure to start get separate notifications. Success stays
            // silent apart from the returned summary.
            if (run.Ran && !run.Ok) notify("Zennerix 자동 백업 — 일부 실패", run.Summary);
            else if (!run.Ran) notify("Zennerix 자동 백업 못 함", run.Summary);
            // 방금 백업이 실패했으면 그 백업으로 복원 검증하지 않는다.
            if (!run.Ok) return string.Join(" · ", results);
        }
        // Since && binds tighter, this reads drillDue || (doFiles && Due(…)). The second part
        // covers the first-ever backup, where drillDue was false because LastFiles was still null.
        if (drillDue || doFiles && RestoreDrill.Due(RestoreDrill.Last(DrillFile)?.TimeUtc, now.ToUniversalTime()))
        {
            var drill = await DrillAsync(ct).ConfigureAwait(false);
            if (drill is not null)
            {
                results.Add("복원 검증 " + RestoreDrill.Summary(drill));
                // A failed drill notifies with its basis. The result is already in the history
                // file either way.
                if (!drill.Passed) notify("Zennerix 복원 검증 실패", RestoreDrill.Basis(drill) + "\n백업 드라이브 상태를 확인하고 다시 백업하세요.");
            }
        }
        return string.Join(" · ", results);
    }
}
