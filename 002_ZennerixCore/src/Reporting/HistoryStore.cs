using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zennerix.Core.Reporting;

public sealed class HistoryStore(string dir)
{
    /// <summary>
    /// Enums are stored as names, so files stay readable if enum values are renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    public string Save(Results.ResultSet results, DateTime now, string version)
    {
        Directory.CreateDirectory(dir);
        var entry = new Results.HistoryEntry(now.ToString("yyyy-MM-dd HH:mm"), version, results.Score, results.Items.ToList());
        // The zero-padded timestamp names sort by time under ordinal order, which LoadAll and
        // LoadLatest rely on. Saves within the same second overwrite each other.
        var path = Path.Combine(dir, now.ToString("yyyyMMdd_HHmmss") + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(entry, Json));
        return path;
    }

    public IEnumerable<Results.HistoryEntry> LoadAll()
    {
        if (!Directory.Exists(dir)) yield break;
        foreach (var p in Directory.GetFiles(dir, "*.json").OrderBy(p => Path.GetFileName(p), StringComparer.Ordinal))
        {
            Results.HistoryEntry? e = null;
            try { e = JsonSerializer.Deserialize<Results.HistoryEntry>(File.ReadAllText(p), Json); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { continue; }
            if (e != null) yield return e;
        }
    }

    public Results.HistoryEntry? LoadLatest()
    {
        if (!Directory.Exists(dir)) return null;
        var p = Directory.GetFiles(dir, "*.json").OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal).FirstOrDefault();
        if (p == null) return null;
        // Only the newest file is tried. If it can't be read, the result is null rather than an
        // older entry.
        try { return JsonSerializer.Deserialize<Results.HistoryEntry>(File.ReadAllText(p), Json); }
        catch { return null; }
    }
}
