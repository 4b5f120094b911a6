using System.Globalization;
namespace Zennerix.Core.Changes;

public sealed record AsrRule(string Id, string Name, bool Standard);
/// <summary>
/// A null Mode means the rule has no value set, shown as "설정 없음".
/// </summary>
public sealed record AsrStatus(AsrRule Rule, AsrMode? Mode, int AuditHits, int BlockHits, string LastPath);

/// <summary>
/// Microsoft 가 이름 붙인 고정 16 개 (공격 표면 감소, ASR). 제어된 폴더 액세스
/// (랜섬웨어 백신)는 여기 아님.
/// </summary>
public static class AsrHelper
{
    public static readonly IReadOnlyList<AsrRule> Rules =
    [
        new("56a863a9-875e-4185-98a7-b882c64b5ce5", "취약한 서명 드라이버 악용 차단", true),
        new("9e6c4e1f-7d60-472f-ba1a-a39ef669e4b2", "LSASS 에서 자격 증명(암호) 훔치기 차단", true),
        new("e6db77e5-3df2-4cf1-b95a-636979351e5b", "WMI 이벤트 구독으로 숨어 남기 차단", true),
        new("d4f940ab-401b-4efc-aadc-ad5f3c50688a", "Office 앱이 다른 프로그램 실행 차단", false),
        new("3b576869-a4ec-4529-8536-b80a7769e899", "Office 앱이 실행 파일 만들기 차단", false),
        new("75668c1f-73b5-4cf0-bb93-3ecf5cb7cc84", "Office 앱이 다른 프로그램에 코드 넣기 차단", false),
        new("92e97fa1-2edf-4476-bdd6-9dd0b4dddc7b", "Office 매크로의 Win32 API 호출 차단", false),
        new("26190899-1602-49e8-8b27-eb1d0a1ce869", "Outlook 이 다른 프로그램 실행 차단", false),
        new("be9ba2d9-53ea-4cdc-84e5-9b1eeee46550", "메일·웹메일의 실행 파일 차단", false),
        new("d3e037e1-3eb8-44c8-a917-57927947596d", "JavaScript·VBScript 가 내려받은 파일 실행 차단", false),
        new("5beb7efe-fd9a-4556-801d-275e5ffc04cc", "난독화된 스크립트 실행 차단", false),
        new("7674ba52-37eb-4a4f-a9a1-f0f9a1619a2c", "Adobe Reader 가 다른 프로그램 실행 차단", false),
        new("b2b3f03d-6a65-4f7b-a9c7-1c7ef74a9ba4", "USB 의 서명 없는 프로그램 실행 차단", false),
        new("c1db55ab-c21a-4637-bb3f-a12568109d35", "랜섬웨어 고급 보호", false),
        new("c0033c00-d16d-4114-a5a0-dc9b3a7d2ceb", "복사·사칭한 시스템 도구 실행 차단", false),
        new("33ddedf1-c6e0-47cb-833e-de6133960387", "안전 모드로 몰래 다시 시작 차단", false),
    ];

    /// <summary>
    /// Ids match after trimming and ignoring case, so any casing resolves to the table entry.
    /// </summary>
    public static AsrRule? Find(string id) =>
        Rules.FirstOrDefault(r => string.Equals(r.Id, id.Trim(), System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only 0, 1, 2 and 6 are known modes. Any other number, such as 3, maps to null and counts as
    /// not set.
    /// </summary>
    public static AsrMode? ToMode(int? v) => v switch
    {
        0 => AsrMode.Off,
        1 => AsrMode.Block,
        2 => AsrMode.Audit,
        6 => AsrMode.Warn,
        _ => null
    };

    public static string ModeText(AsrMode? m) => m switch
    {
        AsrMode.Block => "차단",
        AsrMode.Audit => "기록만",
        AsrMode.Warn => "경고",
        AsrMode.Off => "꺼짐",
        _ => "설정 없음"
    };

    /// <summary>
    /// 차단 추천 = 확신이 있을 때만 (과차단이 더 위험). 표준 3 개는 평소 프로그램과
    /// 거의 충돌하지 않아 차단을 준다. 나머지는 이미 차단이면 손대지 않고, 꺼져 있으면
    /// 기록만부터, 기록만이면 걸린 기록이 없고 7 일 지난 경우에만 차단 — 7 일
    /// 안이거나 걸림이 있으면 기록 유지.
    /// </summary>
    public static AsrAdvice Advise(AsrStatus s, int auditDays)
    {
        // Block is checked first, so a standard rule already blocking reports Done, and standard
        // rules skip auditing. A non-standard rule in Warn mode falls through to KeepAudit.
        return s.Mode == AsrMode.Block ? AsrAdvice.Done :
            s.Rule.Standard ? AsrAdvice.BlockNow :
            s.Mode is null or AsrMode.Off ? AsrAdvice.StartAudit :
            s.Mode == AsrMode.Audit && s.AuditHits == 0 && auditDays >= QuietDays ? AsrAdvice.BlockNow :
            AsrAdvice.KeepAudit;
    }
    public const int QuietDays = 7;

    /// <summary>
    /// The day-count hint appears only while there are no hits and fewer than QuietDays days have
    /// passed.
    /// </summary>
    public static string AdviceText(AsrAdvice a, AsrStatus s, int auditDays) => a switch
    {
        AsrAdvice.Done => "이미 차단 중",
        AsrAdvice.BlockNow => s.Rule.Standard
            ? "차단 추천 (Microsoft 표준 보호 — 평소 프로그램과 거의 충돌하지 않음)"
            : string.Create(CultureInfo.InvariantCulture, $"차단 추천 (기록만 {auditDays}일 동안 걸린 것 없음)"),
        AsrAdvice.StartAudit => "기록만 켜기 추천 (먼저 무엇이 걸리는지 지켜봄)",
        _ => string.Create(CultureInfo.InvariantCulture, $"기록 유지 — {s.AuditHits}번 걸림{(s.LastPath.Length > 0 ? " (예: " + s.LastPath + ")" : "")}. 아는 프로그램이면 차단하지 마세요")
            + (auditDays >= QuietDays || s.AuditHits != 0 ? "" : string.Create(CultureInfo.InvariantCulture, $" · 기록 {auditDays}일째 ({QuietDays}일 지나면 판단)"))
    };

    // 이전 모드 표현 (되돌림용). 형식은 (ruleId, mode 또는 "-"). mode 는
    // AsrMode(0/1/2/6) 와 같은 값 — "-" 는 항목 없음(해제).
    public static string PrevText(string id, AsrMode? m) =>
        id + "=" + (m is { } v ? ((int)v).ToString(CultureInfo.InvariantCulture) : "-");

    /// <summary>"-" 는 항목 없음(해제). null 은 파싱 불가.</summary>
    public static (string RuleId, AsrMode? Mode)? ParsePrev(string s)
    {
        // The text must be exactly one id and one value. The returned id is the table's spelling,
        // not the input's.
        var kv = s.Split('=');
        if (kv.Length != 2 || Find(kv[0]) is not { } rule) return null;
        // "-" restores to no entry. This differs from a null return, which means the text could
        // not be read.
        if (kv[1] == "-") return (rule.Id, null);
        // A number outside 0, 1, 2 and 6 also fails, so an unknown stored mode is never restored.
        if (!int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            || ToMode(v) is not { } mode) return null;
        return (rule.Id, mode);
    }
}

public enum AsrAdvice { KeepAudit, BlockNow, StartAudit, Done }
