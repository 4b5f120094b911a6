using System.Text.Json;

namespace Zennerix.Core.Changes;

/// <summary>Zennerix 가 적용한 설정 변경 한 건.</summary>
public sealed class SettingChange
{
    public DateTime WhenUtc { get; set; }
    public string Kind { get; set; } = "";
    public string Target { get; set; } = "";
    public string Prev { get; set; } = "";
    public string Title { get; set; } = "";
    public string By { get; set; } = "";
    public DateTime? RevertedUtc { get; set; }      // 되돌아갔으면 그 때
    public string RevertedBy { get; set; } = "";
}

/// <summary>설정 변경 기록을 담아 파일로 읽고 쓰는 상태.</summary>
public sealed class SettingHelperState
{
    public List<SettingChange> Changes { get; set; } = new();

    public static SettingHelperState Load(string file)
    {
        try
        {
            // A missing file, a JSON null or malformed JSON all load as an empty record; read
            // errors still throw.
            return File.Exists(file) ? JsonSerializer.Deserialize<SettingHelperState>(File.ReadAllText(file)) ?? new SettingHelperState()
                                     : new SettingHelperState();
        }
        catch (JsonException) { return new SettingHelperState(); }
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a temp file and then replacing it means an interrupted save leaves the old
        // file whole.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, file, overwrite: true);
    }

    public IEnumerable<SettingChange> Active => Changes.Where(c => c.RevertedUtc is null);
}
