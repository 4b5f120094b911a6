using System.Security.Cryptography;
using System.Text.Json;

namespace Zennerix.Core.Updates;

/// <summary>교체가 쓰는 OS 동작 — 서비스와 새 실행 파일 확인. Core 는 Windows API 를 직접 부르지 않는다.</summary>
public interface IAgentUpdateHost
{
    bool ServiceRunning();
    void StopService();
    void StartService();
    /// <summary>설치 폴더의 새 버전이 정상인가. 아니면 이유를 <paramref name="why"/> 에.</summary>
    bool Healthy(string targetDir, string version, out string why);
    /// <summary>파일이 아직 잡혀 있어 다시 해 보기 전에 쉰다(<paramref name="attempt"/> = 몇 번째 실패).</summary>
    void Pause(int attempt);
}

/// <summary>
/// 설치 폴더의 프로그램 파일을 새 버전으로 바꾸는 교체 — 기록(작업 폴더의 swap.json)을 남기며 한다.
/// 서비스 중지 → 바뀔 파일 백업 → 교체 → 서비스 시작 → 상태 확인. 확인에 실패하거나 도중에 오류가 나면
/// 백업으로 되돌린다. 끊긴 교체(프로그램이 죽거나 PC 가 꺼짐)는 기록이 남아 <see cref="Recover"/> 로 되돌린다.
/// </summary>
public sealed class AgentUpdateSwap
{
    public const string JournalName = "swap.json";
    /// <summary>파일이 잡혀 있을 때 한 파일을 몇 번까지 해 보는지.</summary>
    public const int MaxAttempts = 5;

    /// <summary>교체 기록. State: Prepared(백업 중, 설치 폴더는 그대로) → Swapping(교체 중) → Swapped(상태 확인 중)
    /// → Committed, 또는 RollingBack → RolledBack / RollbackFailed.</summary>
    /// <param name="Backup">바뀌는 기존 파일 이름 → 백업의 SHA-256.</param>
    /// <param name="Added">설치 폴더에 없던 새 파일 이름 — 되돌릴 때 지운다.</param>
    public sealed record Journal(string Version, string InstallDir, string State, bool WasRunning,
        Dictionary<string, string> Backup, List<string> Added, DateTime StartedUtc, DateTime UpdatedUtc);

    /// <summary>교체 결과. Code: INSTALLED, ROLLED_BACK, ROLLBACK_FAILED, 또는 아무것도 바꾸지 않은 거부
    /// (UNFINISHED_SWAP, BAD_PAYLOAD, NOTHING_TO_RECOVER).</summary>
    public sealed record Result(bool Installed, string Code, List<string> Log);

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    readonly string _work;
    readonly IAgentUpdateHost _host;
    readonly Func<DateTime> _utcNow;
    readonly List<string> _log = new();

    public AgentUpdateSwap(string workDir, IAgentUpdateHost host, Func<DateTime> utcNow)
    {
        _work = Path.GetFullPath(workDir);
        _host = host;
        _utcNow = utcNow;
    }

    string JournalFile => Path.Combine(_work, JournalName);
    string BackupDir => Path.Combine(_work, "backup");

    /// <summary>작업 폴더의 교체 기록. 없거나 읽을 수 없으면 null.</summary>
    public static Journal? Read(string workDir)
    {
        var file = Path.Combine(workDir, JournalName);
        try { return File.Exists(file) ? JsonSerializer.Deserialize<Journal>(File.ReadAllText(file), Json) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>끝나지 않은 교체인가 — 확정도 되돌림도 아닌 기록. 되돌리기에 실패한 것도 여기 든다.</summary>
    public static bool Unfinished(Journal? j) => j is not null && j.State is not ("Committed" or "RolledBack");

    /// <summary>
    /// <paramref name="runDir"/> 의 파일(맨 위 파일만, DravoRia.exe 포함)로 <paramref name="installDir"/> 를 바꾼다.
    /// </summary>
    public Result Apply(string runDir, string installDir, string version)
    {
        runDir = Path.GetFullPath(runDir);
        installDir = Path.GetFullPath(installDir);
        if (Unfinished(Read(_work)))
            return Done(false, "UNFINISHED_SWAP", "끝나지 않은 교체 기록이 있어 시작하지 않음 → 먼저 되돌리기");
        var files = Directory.Exists(runDir) ? Directory.GetFiles(runDir).Select(Path.GetFileName).ToList() : [];
        if (!files.Any(f => string.Equals(f, AgentUpdatePackage.MainExe, StringComparison.OrdinalIgnoreCase))
            || Directory.GetDirectories(runDir).Length != 0 || !files.All(f => AgentUpdatePackage.SafeName(f)))
            return Done(false, "BAD_PAYLOAD", "새 파일 폴더가 배포 형식이 아님 (바꾸지 않음)");
        if (!Directory.Exists(installDir))
            return Done(false, "BAD_PAYLOAD", "설치 폴더가 없음: " + installDir);

        // An earlier finished swap of this release leaves its backup behind; it is not used again.
        if (Directory.Exists(BackupDir)) Directory.Delete(BackupDir, true);
        var now = _utcNow();
        var replaced = files.Where(f => File.Exists(Path.Combine(installDir, f))).Select(f => f).ToList();
        var j = new Journal(version, installDir, "Prepared", _host.ServiceRunning(), new(StringComparer.OrdinalIgnoreCase),
            files.Where(f => !replaced.Contains(f, StringComparer.OrdinalIgnoreCase)).Select(f => f).ToList(), now, now);
        // Prepared is written before anything stops or changes, so an interrupted swap is always
        // found by Unfinished.
        Save(j);
        _log.Add($"교체 시작 {version}: 바꿀 파일 {replaced.Count}개 · 새 파일 {j.Added.Count}개");
        try
        {
            if (j.WasRunning) { _host.StopService(); _log.Add("서비스 중지"); }
            Directory.CreateDirectory(BackupDir);
            foreach (var f in replaced)
            {
                var copy = Path.Combine(BackupDir, f);
                CopyDurable(Path.Combine(installDir, f), copy);
                j.Backup[f] = Hash(copy);
            }
            // Swapping is saved only once every backup is on disk with its hash, so a restore
            // from this state has a full set to restore from.
            Save(j = j with { State = "Swapping" });
            _log.Add($"백업 {j.Backup.Count}개");
            foreach (var f in files) Replace(Path.Combine(runDir, f), Path.Combine(installDir, f));
            Save(j = j with { State = "Swapped" });
            _log.Add($"파일 교체 {files.Count}개");
            if (j.WasRunning) { _host.StartService(); _log.Add("서비스 시작"); }
            if (!_host.Healthy(installDir, version, out var why))
            {
                _log.Add("상태 확인 실패: " + why);
                return Rollback(j);
            }
            Save(j with { State = "Committed" });
            _log.Add("상태 확인 통과 → 확정");
            return Done(true, "INSTALLED", null);
        }
        // Whatever stops the swap part-way, the service and the files go back to the journal's
        // last known state.
        catch (Exception e)
        {
            _log.Add("교체 중 오류: " + e.Message);
            return Rollback(j);
        }
    }

    /// <summary>끊긴 교체를 기록대로 되돌린다.</summary>
    public Result Recover(string installDir)
    {
        var j = Read(_work);
        if (!Unfinished(j)) return Done(false, "NOTHING_TO_RECOVER", "되돌릴 교체 기록이 없음");
        // The journal names the folder it changed; restoring its backup anywhere else would
        // overwrite files that were never backed up.
        if (!string.Equals(Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar), j!.InstallDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return Done(false, "ROLLBACK_FAILED", $"기록의 설치 폴더({j.InstallDir})가 이 설치 폴더와 다름 — 되돌리지 않음");
        _log.Add($"끊긴 교체 되돌리기 {j.Version} (기록 상태 {j.State})");
        return Rollback(j);
    }

    Result Rollback(Journal j)
    {
        // In Prepared the install folder was not touched yet, so only the service is put back.
        var restore = j.State != "Prepared";
        try
        {
            Save(j = j with { State = restore ? "RollingBack" : j.State });
            if (_host.ServiceRunning()) { _host.StopService(); _log.Add("서비스 중지"); }
            if (restore)
            {
                foreach (var f in j.Added)
                {
                    var p = Path.Combine(j.InstallDir, f);
                    if (File.Exists(p)) File.Delete(p);
                }
                foreach (var (f, hash) in j.Backup)
                {
                    var copy = Path.Combine(BackupDir, f);
                    if (Hash(copy) != hash) throw new InvalidDataException("백업이 기록과 다름: " + f);
                    Replace(copy, Path.Combine(j.InstallDir, f));
                    if (Hash(Path.Combine(j.InstallDir, f)) != hash) throw new InvalidDataException("되돌린 파일이 백업과 다름: " + f);
                }
                _log.Add($"이전 파일 {j.Backup.Count}개 되돌림 · 새 파일 {j.Added.Count}개 지움");
            }
            if (j.WasRunning) { _host.StartService(); _log.Add("서비스 시작"); }
            Save(j with { State = "RolledBack" });
            return Done(false, "ROLLED_BACK", "이전 버전으로 되돌림");
        }
        catch (Exception e)
        {
            _log.Add("되돌리기 실패: " + e.Message);
            // A Prepared journal stays Prepared: the folder was never touched, so a later Recover
            // only has the service to put back.
            try { Save(j with { State = restore ? "RollbackFailed" : j.State }); }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { _log.Add("기록 저장 실패: " + e2.Message); }
            return Done(false, "ROLLBACK_FAILED", "되돌리기 실패 → update recover 필요");
        }
    }

    Result Done(bool installed, string code, string? line)
    {
        if (line is not null) _log.Add(line);
        return new Result(installed, code, _log.ToList());
    }

    void Save(Journal j)
    {
        Directory.CreateDirectory(_work);
        var tmp = JournalFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var o = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(o, j with { UpdatedUtc = _utcNow() }, Json);
            o.Flush(true);
        }
        AuditReplaceLab.Move(tmp, JournalFile);
    }

    static string Hash(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s));
    }

    static void CopyDurable(string from, string to)
    {
        using var input = File.OpenRead(from);
        using var output = new FileStream(to, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        output.Flush(true);
    }

    /// <summary>
    /// The new file is written beside the target first and then moved over it. A file still held
    /// by the stopping service is tried again after a pause, up to MaxAttempts times.
    /// </summary>
    void Replace(string from, string to)
    {
        for (var attempt = 1; ; attempt++)
        {
            var stage = to + ".zennerix-" + Guid.NewGuid().ToString("N");
            try
            {
                CopyDurable(from, stage);
                File.Move(stage, to, true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                if (File.Exists(stage)) File.Delete(stage);
                if (attempt >= MaxAttempts) throw;
                _host.Pause(attempt);
            }
        }
    }
}
