using System.Text.Json;
using Zennerix.Core.Monitoring;

namespace DravoRia;

/// <summary>
/// 명령이 읽는 설정 — appsettings.json 의 <c>Zennerix</c> 절. 실행 파일 옆, 없으면 현재 폴더의 파일을 본다
/// (서비스는 같은 값을 호스트 설정으로 읽는다).
/// </summary>
internal static class AppSettings
{
    /// <summary><c>Zennerix:{section}:{name}</c> 의 글 값(앞뒤 공백을 뗀다) — 처음 찾은 비지 않은 값, 없으면 "".</summary>
    public static string Text(string section, string name)
    {
        foreach (var dir in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        {
            try
            {
                string f = Path.Combine(dir, "appsettings.json");
                if (!File.Exists(f)) continue;
                using var d = JsonDocument.Parse(File.ReadAllText(f),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                if (d.RootElement.ValueKind == JsonValueKind.Object
                    && d.RootElement.TryGetProperty("Zennerix", out var z) && z.ValueKind == JsonValueKind.Object
                    && z.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object
                    && s.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    && v.GetString() is { } text && text.Trim().Length > 0)
                    return text.Trim();
            }
            catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { }
        }
        return "";
    }

    /// <summary>건강 감시 설정 — 인터넷 확인 주소는 파일을 따르고, 나머지는 기본값.</summary>
    public static HealthOptions Health()
    {
        var o = new HealthOptions();
        if (Text("Health", nameof(o.ProbeAddresses)) is { Length: > 0 } p) o.ProbeAddresses = p;
        return o;
    }
}
