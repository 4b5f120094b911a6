using Zennerix.Core.Planning;
using Zennerix.Core.Results;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Remediation;

/// <summary>
/// '해결을 잇기' 세션 — 점검 → 조치 → 다시 점검을 하나의 흐름으로 잇는다.
/// </summary>
public sealed class RemedySession
{
    /// <summary>
    /// String and list properties default to empty so a fresh session has no null members to guard.
    /// </summary>
    public string Id { get; set; } = "";
    public DateTime Created { get; set; }
    public string Machine { get; set; } = "";
    public int ScoreBefore { get; set; }
    public int DangerBefore { get; set; }
    public int WarnBefore { get; set; }
    public List<RemedyItem> Items { get; set; } = new();
    public Dictionary<string, int> Runs { get; set; } = new();
    public List<string> NoChange { get; set; } = new();
    public List<string[]> NewIssues { get; set; } = new();

    /// <summary>조치 후 확인한 시각 — null 이면 아직 확인 전(허위성공 방지)</summary>
    public DateTime? VerifiedAt { get; set; }
    /// <summary>'해결 방법대로 직접 했어요 → 다시 점검'을 누른 시각 — 이 시각 뒤에 조치·다시 시작이 생기면 다시 누를 수 있다(무한 반복 방지)</summary>
    public DateTime? UserFixedAt { get; set; }
    /// <summary>다시 점검 후 점수·건수 (null 이면 아직 미확인)</summary>
    public int? ScoreAfter { get; set; }
    /// <summary>
    /// These are not nullable. They mean something only while ScoreAfter has a value.
    /// </summary>
    public int DangerAfter { get; set; }
    public int WarnAfter { get; set; }

    /// <summary>
    /// The computed counts are JsonIgnore, so they always reflect the current Items and are never
    /// stored.
    /// </summary>
    [JsonIgnore] public int AutoCount => Items.Count(i => i.Kind == RemedyKind.Auto);
    /// <summary>
    /// Manual lines with no fix are left out here, but the automatic count includes every Auto
    /// line.
    /// </summary>
    [JsonIgnore] public int UserCount => Items.Count(i => i.Kind == RemedyKind.User && !i.NoFix);
    [JsonIgnore] public int ResolvedCount => Items.Count(i => i.State == RemedyState.Resolved);
    /// <summary>
    /// Every state other than Open counts, including failed and remaining lines.
    /// </summary>
    [JsonIgnore] public int ActedCount => Items.Count(i => i.State != RemedyState.Open);
    /// <summary>
    /// 다음에 할 단계 — 저장 안 한다(항상 현재 항목을 보고 구한다).
    /// 1 = 자동 조치 열기(자동 조치한 항목이 아직 없음) · 2 = 수동 조치 열기 ·
    /// 3 = 다시 점검하러 가기(수동 조치 완료 항목이 있음) · 4 = 다시 점검을 마침.
    /// </summary>
    [JsonIgnore]
    public int Stage
    {
        get
        {
            // Once a recheck has happened this stays at 4, even if more actions follow.
            if (VerifiedAt != null) return 4;
            // A finished manual fix outranks automatic progress, so the session points to a
            // recheck first.
            if (Items.Any(i => i.Kind == RemedyKind.User && i.State == RemedyState.UserDone)) return 3;
            // Both a successful and a failed automatic run move the session on to manual fixes.
            if (Items.Any(i => i.Kind == RemedyKind.Auto && i.State is RemedyState.AutoDone or RemedyState.AutoFailed)) return 2;
            return 1;
        }
    }
}

/// <summary>세션 한 항목: 그룹 + 조치 + 상태 + 보고서 각 칸</summary>
public sealed class RemedyItem
{
    public string Key { get; set; } = "";
    public Status Before { get; set; }
    public bool Helper { get; set; }                 // 설정 보조 (자동 + 수동 병행)
    public string HelperKind { get; set; } = "";     // 보조 종류 — '지금 하지 않음' 기억 문구가 이 종류를 따른다
    public List<RemedyAttempt> Attempts { get; set; } = new(); // 이 항목에 시도한 방법들
    public RemedyKind Kind { get; set; }
    public FixKey? Fix { get; set; }
    public bool NoFix { get; set; }                  // 조치 없음 → 미조치/해결 방법
    public string NoFixReason { get; set; } = "";
    public string Area { get; set; } = "";           // 자동 매칭에 쓰인 상세 항목 이름 (이력 저장)
    // NoHelper: 보조 설정이 없어 자동 조치만 있는 항목
    public bool NoHelper { get; set; }
    public string Item { get; set; } = "";
    public string BeforeValue { get; set; } = "";
    public string FixTitle { get; set; } = "";
    public string KbId { get; set; } = "";
    public string KbTitle { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Steps { get; set; } = new();
    public string SettingsUri { get; set; } = "";
    public string SettingsLabel { get; set; } = "";

    /// <summary>
    /// New items start Open with no ActedAt, which is what IsTodo requires.
    /// </summary>
    public RemedyState State { get; set; } = RemedyState.Open;
    public DateTime? ActedAt { get; set; }
    public string ActionNote { get; set; } = "";
    public string ActedBy { get; set; } = "";        // 자동 | 수동
    /// <summary>
    /// This stays null until a recheck records the new status.
    /// </summary>
    public Status? After { get; set; }
    public string AfterValue { get; set; } = "";
    public string UsedMethod { get; set; } = "";   // 이 항목을 적용한 실제 방법 — 보고서 '적용 방법' 칸
}

/// <summary>'해결을 잇기'에서 같은 문제에 시도한 방법 한 줄 — 보고서의 '시도한 방법' 칸 재료</summary>
public sealed class RemedyAttempt
{
    /// <summary>
    /// ChangedSince compares this time with the last recheck or user-fix press, so an attempt made
    /// after either one allows another recheck.
    /// </summary>
    public DateTime At { get; set; }
    public string Method { get; set; } = "";   // fix:SfcDism | fix:DisableStartup … | 설정
    public string Title { get; set; } = "";
    public string By { get; set; } = "";       // 자동 | 수동
    public string Note { get; set; } = "";
    public string Result { get; set; } = "";   // 실행됨 | 완료 | 권한 필요 | 수동 확인 필요 | 다운로드 필요 | 설정 창 열림 | 지금 하지 않음 | 해결됨 …
}
