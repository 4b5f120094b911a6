using System.Text.Json;
using System.Text.Json.Serialization;
namespace Zennerix.Core.AI;

/// <summary>
/// 관리자 원격 배포 없이 **본인 PC에서** 직접 설정하는 보안 긴급 정책. 기본은 꺼짐.
/// 기존의 서명·기한 검증 경로(EmergencyPolicies, Remote/)는 그대로고,
/// 이 경로는 사람이 직접 켜서 쓰는, 중앙 관리가 없는 설치(자가호스팅·개인 PC)용 창구.
/// 원칙은 같다: **무엇을 자동으로 보호 조치할지는 사람 결정, 기본은 모두 꺼짐**.
/// </summary>
public sealed record LocalEmergency(bool Enabled, SecLevel MinLevel, string[] Allowed, string SetBy, DateTime SetUtc)
{
    public const string FileName = "emergency_policy.json";
    /// <summary>
    /// The enum converter stores SecLevel by name. Load must use these same options to read it
    /// back.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    public static readonly string[] Kinds = ["isolate", "block-ip", "kill-process"];
    /// <summary>
    /// Off lists every kind but is disabled, so AutoActions returns nothing.
    /// </summary>
    public static LocalEmergency Off => new(false, SecLevel.위험, Kinds, "", DateTime.MinValue);

    /// <summary>사용자가 "추천"을 눌렀을 때 — 정의된 조치 모두, 위험 등급 이상.</summary>
    public static LocalEmergency Recommended(string by, DateTime nowUtc)
        => new(true, SecLevel.위험, Kinds, by, nowUtc);

    /// <summary>쉼표 구분 문자열(CSV)이 정의된 종류만으로 이뤄졌는지.</summary>
    public static bool ValidAllowed(string csv)
    {
        var p = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // "isolate, block-ip" passes. "isolate,isolate" fails the duplicate check. "" or ","
        // leaves no entries and fails.
        return p.Length is > 0 and <= 3 && p.All(Kinds.Contains) && p.Distinct().Count() == p.Length;
    }

    /// <summary>이 상황에서 **자동 실행**할 조치들(제안된 것 중 허용분). 꺼져 있으면 빈 목록.</summary>
    public IReadOnlyList<SecAction> AutoActions(SecurityIncident i)
        => Enabled && i.Level >= MinLevel ? [.. i.Proposed.Where(a => Allowed.Contains(a.Kind))] : [];

    public string Describe() => Enabled
        ? $"켜짐: {MinLevel} 이상이면 {string.Join("·", Allowed.Select(KindKo))} 자동 실행 (설정 {SetBy}, {SetUtc.ToLocalTime():yyyy-MM-dd})"
        : "꺼짐 (모든 조치는 사람 승인 후 실행)";
    /// <summary>
    /// Unknown kinds are shown as they are.
    /// </summary>
    public static string KindKo(string k) => k switch
    {
        "isolate" => "네트워크 격리", "block-ip" => "IP 차단", "kill-process" => "프로세스 종료",
        _ => k
    };

    public static LocalEmergency Load(string file)
    {
        try
        {
            // A missing file, an unreadable file or bad JSON all fall back to Off.
            if (!File.Exists(file)) return Off;
            var e = JsonSerializer.Deserialize<LocalEmergency>(File.ReadAllText(file), Json);
            // One unknown kind in the file rejects the whole setting rather than filtering it out.
            return e is null || !e.Allowed.All(Kinds.Contains) ? Off : e;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return Off; }
    }
    public void Save(string file) => File.WriteAllText(file, JsonSerializer.Serialize(this, Json));
}
