using System.Text.Json;
using Zennerix.Core.Diagnostics;
using DravoRia.Platform;

namespace DravoRia;

/// <summary>
/// WorkAgent의 AgentOptions를 읽습니다 — appsettings.json.
/// </summary>
internal static class AgentSettingsFile
{
    public static AgentOptions Read()
    {
        AgentOptions o = new AgentOptions();
        try
        {
            // This reads from the program's own directory, not from AgentPaths.
            string f = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(f)) return o;
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(f),
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!d.RootElement.TryGetProperty("Zennerix", out JsonElement m)) return o;
            // Names match case-insensitively, and numeric strings also parse, for example "3"
            // gives Wednesday.
            if (m.TryGetProperty("WeeklyDay", out JsonElement day) && Enum.TryParse<DayOfWeek>(day.ToString(), true, out DayOfWeek dw))
                o.WeeklyDay = dw;
            // A missing or non-integer value keeps the default.
            if (m.TryGetProperty("WeeklyHour", out JsonElement hr) && hr.TryGetInt32(out int h)) o.WeeklyHour = h;
            if (m.TryGetProperty("WeeklyMinute", out JsonElement mi) && mi.TryGetInt32(out int mn)) o.WeeklyMinute = mn;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException
                                   or InvalidOperationException) { }
        // A failure partway keeps the values already read, and the rest stay at their defaults.
        return o;
    }
}
