using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Changes;

/// <summary>
/// 부팅 도우미 조치 상태 — 조치 시각, 바꾼 항목, 조치 전 부팅 시간을 저장한다.
/// </summary>
public sealed class BootHelperState
{
    /// <summary>
    /// These JSON names are the keys in saved files, so renaming them stops older files from
    /// loading their values.
    /// </summary>
    [JsonPropertyName("적용시각")]
    public DateTime? AppliedUtc { get; set; }

    [JsonPropertyName("변경내역")]
    public List<BootChange> Changes { get; set; } = [];

    /// <summary>조치 전 부팅 시간(초).</summary>
    [JsonPropertyName("조치전부팅초")]
    public List<double> BeforeSeconds { get; set; } = [];

    /// <summary>
    /// JsonIgnore means this is worked out from Changes each time and is never saved.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<BootChange> Active => Changes.Where(c => c.RevertedUtc == null);

    /// <summary>
    /// A missing file or malformed JSON gives an empty state. Other read errors still throw.
    /// </summary>
    public static BootHelperState Load(string file)
    {
        try
        {
            return !File.Exists(file)
                ? new()
                : JsonSerializer.Deserialize<BootHelperState>(File.ReadAllText(file)) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temp file and then moving it means a failed write leaves the previous file
        // intact.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, overwrite: true);
    }
}

public sealed class BootChange
{
    [JsonPropertyName("구분")] public string Location { get; set; } = "";
    [JsonPropertyName("이름")] public string Name { get; set; } = "";
    [JsonPropertyName("명령")] public string Command { get; set; } = "";
    [JsonPropertyName("방법")] public string By { get; set; } = "";
    /// <summary>이전 값 hex (되돌리기용).</summary>
    [JsonPropertyName("이전값")] public string? PrevHex { get; set; }
    [JsonPropertyName("시각")] public DateTime WhenUtc { get; set; }
    [JsonPropertyName("되돌린시각")] public DateTime? RevertedUtc { get; set; }
    [JsonPropertyName("되돌림방법")] public string RevertedBy { get; set; } = "";
}
