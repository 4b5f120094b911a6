namespace Zennerix.Core.Changes;

/// <summary>
/// 제어된 폴더 액세스 (랜섬웨어 백신, CFA). 보호된 폴더를 허용된 프로그램만
/// 건드리게 함. MS 기본값은 꺼짐.
/// </summary>
public static class CfaHelper
{
    /// <summary>
    /// Null and values outside 0 to 4 map to null, shown as "확인 못 함".
    /// </summary>
    public static CfaMode? ToMode(int? v) =>
        v is >= 0 and <= 4 ? (CfaMode)v.Value : null;

    public static string ModeText(CfaMode? m) => m switch
    {
        CfaMode.On => "켜짐 (차단)",
        CfaMode.Audit => "기록만",
        CfaMode.BlockDisk => "디스크 수정만 차단",
        CfaMode.AuditDisk => "디스크 수정만 기록",
        CfaMode.Off => "꺼짐",
        _ => "확인 못 함"
    };

    /// <summary>
    /// 켜기 추천 = 7 일 이상 기록만이고 걸림 없음 (ASR 규칙과 같은 기간) — 켜면 목록에
    /// 없는 프로그램이 보호 폴더에 쓸 때 차단될 수 있다.
    /// </summary>
    public static CfaAdvice Advise(CfaMode? m, int auditHits, int auditDays) =>
        m switch
        {
            CfaMode.On => CfaAdvice.Done,
            CfaMode.Audit or CfaMode.AuditDisk when auditHits == 0 && auditDays >= AsrHelper.QuietDays
                => CfaAdvice.TurnOn,
            CfaMode.Audit or CfaMode.AuditDisk or CfaMode.BlockDisk => CfaAdvice.KeepAudit,
            _ => CfaAdvice.StartAudit
        };
}

/// <summary>
/// Advise gives Done only for On. BlockDisk gets KeepAudit even after a quiet week, and null or Off
/// gets StartAudit.
/// </summary>
public enum CfaAdvice { KeepAudit, TurnOn, StartAudit, Done }
