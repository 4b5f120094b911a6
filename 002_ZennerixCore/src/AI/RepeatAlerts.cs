namespace Zennerix.Core.AI;

/// <summary>
/// "경고는 1시간마다, 위험은 10분마다" — 울리고 끝이 아니라 대답(확인)할 때까지 간격을 두고 다시 확인.
/// 심각도가 올라가면 간격이 짧아진다(경고 1시간 → 위험 10분).
/// 이 규칙은 사건별 상태(마지막 발송 시각·확인 여부)로 판단하는 순수 코드 — 시계를 주입받아 테스트한다.
/// </summary>
public static class RepeatAlerts
{
    /// <summary>심각도별 반복 간격. 주의·정보는 반복하지 않음.</summary>
    public static TimeSpan? Every(SecLevel l) => l switch
    {
        SecLevel.경고 => TimeSpan.FromHours(1),
        SecLevel.위험 => TimeSpan.FromMinutes(10),
        _ => null
    };

    /// <summary>
    /// 지금 다시(또) 보내야 하는가.
    /// - 확인(acknowledged)하면 멈춘다
    /// - 아직 안 보냈으면(관리자 연결 전에 생긴 사건 등) 보낸다
    /// - 보낸 지 간격이 지났으면 또 보낸다
    /// </summary>
    public static bool Due(SecLevel l, DateTime? lastSentUtc, bool acknowledged, DateTime nowUtc)
    {
        // Levels below 주의 never send. 주의 sends once while unsent, then stops, because Every gives
        // it no interval.
        if (acknowledged || l < SecLevel.주의) return false;
        if (lastSentUtc == null) return true;
        var iv = Every(l);
        // A 위험 alert last sent at 10:00 is due again at exactly 10:10.
        return iv is { } gap && nowUtc - lastSentUtc.Value >= gap;
    }
}
