using System.IO;
using System.Text.Json;

namespace Zennerix.Core.Simple;

/// <summary>마지막 결과의 직렬화.<br/>
/// 창이 닫히면 OneClickResult가 사라지므로 다시 열 때 잃지 않도록 디스크에 둔다.</summary>
public static class OneClickStore
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static void Save(string file, OneClickResult r)
    {
        // Creates the folder first so the first save succeeds when it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(r, Json));
    }

    /// <summary>없거나 망가졌으면 null.</summary>
    public static OneClickResult? Load(string file)
    {
        // Only malformed JSON maps to null; I/O errors still throw.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<OneClickResult>(File.ReadAllText(file), Json) : null; }
        catch (JsonException) { return null; }
    }
}
