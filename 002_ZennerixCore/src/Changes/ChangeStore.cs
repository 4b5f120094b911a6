using System.Text.Json;

namespace Zennerix.Core.Changes;

/// <summary>변경 추적 파일(ChangeFile) 읽기·쓰기.</summary>
public static class ChangeStore
{
    /// <summary>
    /// 파일이 없으면 빈 파일. 형식이 깨진 파일은 JsonException 을 그대로 던진다 — 빈 것으로 읽고 저장하면
    /// 기준점과 변경 기록을 덮어써 잃기 때문이다.
    /// </summary>
    public static ChangeFile Load(string file) =>
        File.Exists(file)
            ? JsonSerializer.Deserialize<ChangeFile>(File.ReadAllText(file), ChangeJson.Options) ?? new ChangeFile()
            : new ChangeFile();

    /// <summary>임시 파일에 쓴 뒤 바꿔 넣는다 — 쓰다 멈춰도 이전 파일은 온전하다.</summary>
    public static void Save(string file, ChangeFile f)
    {
        var dir = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, ChangeJson.Options));
        File.Move(tmp, file, overwrite: true);
    }
}
