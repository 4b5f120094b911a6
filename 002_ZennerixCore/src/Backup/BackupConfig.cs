using System.Text.Json;

namespace Zennerix.Core.Backup;

/// <summary>BitLocker 볼륨 상태 (BitLockerStateExt.Interpret 가 판정한다).</summary>
public enum BitLockerState { Unknown, NotEncrypted, Locked, Encrypted, Suspended, Encrypting, Decrypting }

/// <summary>
/// 백업 설정 (backup_config.json). 백업 드라이브를 등록할 때 생기고, 자동 백업 간격은 이 한 곳을 따른다
/// (BackupRules.Due, SettingsBoard 의 bk.* 항목).
/// </summary>
public sealed class BackupConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>등록한 백업 드라이브의 마커 ID (BackupRules.MarkerId). 비어 있으면 등록한 드라이브가 없다.</summary>
    public string DriveId { get; set; } = "";

    /// <summary>드라이브 대신 등록한 폴더(전체 경로). 비어 있으면 드라이브 문자로 찾는다.</summary>
    public string Folder { get; set; } = "";

    /// <summary>자동 백업 (개인 파일·설정).</summary>
    public bool Auto { get; set; } = true;
    public int IntervalDays { get; set; } = 7;

    /// <summary>자동 시스템 이미지.</summary>
    public bool AutoImage { get; set; }
    public int ImageIntervalDays { get; set; } = 28;

    /// <summary>
    /// 파일이 없거나 읽지 못하거나 형식이 깨졌으면 null — 호출 측은 "백업 설정 없음"으로 다룬다.
    /// </summary>
    public static BackupConfig? Load(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<BackupConfig>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>임시 파일에 쓴 뒤 바꿔 넣는다. 쓰기 오류는 호출 측으로 간다.</summary>
    public void Save(string file)
    {
        var dir = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, file, overwrite: true);
    }
}

/// <summary>마지막으로 한 백업 시각 (backup_state.json). 없으면 아직 한 적 없음.</summary>
public sealed class BackupState
{
    public DateTime? LastFiles { get; set; }
    public DateTime? LastSettings { get; set; }
    public DateTime? LastImage { get; set; }

    /// <summary>백업 드라이브 연결 안내를 마지막으로 띄운 때 (BackupRules.ShouldRemind).</summary>
    public DateTime? LastReminder { get; set; }

    /// <summary>파일이 없거나 읽지 못하거나 형식이 깨졌으면 빈 상태 (모든 백업이 기한 지남으로 보인다).</summary>
    public static BackupState Load(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<BackupState>(File.ReadAllText(file)) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    /// <summary>임시 파일에 쓴 뒤 바꿔 넣는다. 쓰기 오류는 호출 측으로 간다.</summary>
    public void Save(string file)
    {
        var dir = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, file, overwrite: true);
    }
}
