namespace Zennerix.Core.Remote;

/// <summary>원격 작업의 종류. 종류는 내장 목록으로만 둡니다.</summary>
public static class ActionKinds
{
    /// <summary>
    /// These string values, not the constant names, are what get matched and stored.
    /// </summary>
    public const string Scan = "scan";                 // 지금 점검
    public const string ApplyPlan = "apply-plan";       // 수정 계획 승인 실행
    public const string AutoFixPolicy = "autofix-policy";
    public const string SignerAdd = "signer-add";
    public const string RevertChange = "revert-change";     // 변경 되돌리기
    public const string AppInstall = "app-install";         // 앱 설치
    public const string SymptomCheck = "symptom-check";      // 증상으로 원인 찾기
    /// <summary>
    /// The constant is named EmergencySet, but its value is "emergency-policy".
    /// </summary>
    public const string EmergencySet = "emergency-policy";    // 긴급 자동 차단 설정
    /// <summary>
    /// Matching is ordinal and case-sensitive, so "Scan" is not a member. Any kind outside this set
    /// is not one of the allowed kinds.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Scan, ApplyPlan, AutoFixPolicy, SignerAdd, RevertChange, AppInstall, SymptomCheck, EmergencySet };

    /// <summary>원격으로 켜고 끌 수 있는 자동 복구 기능의 이름들.</summary>
    public static readonly string[] PolicyFlags =
        { "enabled", "dryRun", "restartServices", "cleanupLowDisk", "flushDnsOnFailure", "resetPrintQueue" };

    /// <summary>종류의 한글 이름 — 모르는 종류는 그대로 돌려줍니다.</summary>
    public static string Korean(string k) => k switch
    {
        Scan => "지금 점검",
        ApplyPlan => "수정 계획 승인 실행",
        AutoFixPolicy => "자동 복구 설정 변경",
        SignerAdd => "서명자 추가",
        RevertChange => "변경 되돌리기",
        AppInstall => "앱 설치",
        SymptomCheck => "증상으로 원인 찾기",
        EmergencySet => "긴급 자동 차단 설정",
        _ => k,
    };
}
