using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Incidents;

/// <summary>장애 기록 파일(incidents.json) 읽기·쓰기. 상태·수정 이름은 글자로 저장한다.</summary>
public static class IncidentStore
{
    public static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// 파일이 없으면 빈 기록. 깨진 파일은 JsonException 을 그대로 던진다 — 빈 기록으로 덮어써
    /// 이력을 잃지 않게 (IncidentRecorder.Update 는 이때 저장하지 않는다).
    /// </summary>
    public static IncidentFile Load(string file)
        => File.Exists(file) ? JsonSerializer.Deserialize<IncidentFile>(File.ReadAllText(file), Json) ?? new IncidentFile()
            : new IncidentFile();

    /// <summary>임시 파일에 다 쓴 뒤 바꿔 넣는다 — 쓰다 끊겨도 기존 기록이 깨지지 않는다.</summary>
    public static void Save(string file, IncidentFile f)
    {
        var dir = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, Json));
        File.Move(tmp, file, overwrite: true);
    }
}
