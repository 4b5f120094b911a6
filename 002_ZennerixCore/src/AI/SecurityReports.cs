namespace Zennerix.Core.AI;

/// <summary>
/// 보고서.
/// 1) 사건 1건 보고서: 발생 일시·대상 PC·탐지 경위(규칙 ID)·위험 등급·조치 내역·현재 상태.
///    "어떤 규칙을 써서 몇 시각에 무엇을 했는지" 증거로 남긴다.
/// 2) 주간 요약: 지난주 탐지 건수·등급 분포·오탐률·많이 울린 규칙 TOP5.
/// </summary>
public static class SecurityReports
{
    public static List<string> Incident(SecurityIncident i, string device, string org)
    {
        // Min and Max throw on an empty Signals, so an incident must have at least one signal.
        var first = i.Signals.Min(s => s.Utc).ToLocalTime();
        var last = i.Signals.Max(s => s.Utc).ToLocalTime();
        var L = new List<string>
        {
            $"■ 보안 사건 보고서 {i.Id}",
            $"기관·회사: {org} / 대상 PC: {device}",
            $"발생 일시: {first:yyyy-MM-dd HH:mm} ~ {last:yyyy-MM-dd HH:mm}",
            $"위험 등급: {i.Level} ({i.RiskBasis})",
            "탐지 경위:",
        };
        // Signals are listed by time. The action log keeps its stored order.
        L.AddRange(i.Signals.OrderBy(s => s.Utc).Select(s => $"  {s.Utc.ToLocalTime():MM-dd HH:mm} [{s.RuleId}] {s.Title} — {s.Evidence} (c={s.Confidence:0.00})"));
        L.Add("조치 내역:");
        L.AddRange(i.Log.Select(e => $"  {e.Utc.ToLocalTime():MM-dd HH:mm} {e.By}: {e.What}"));
        // A null FalsePositive means not yet judged, so nothing is appended.
        L.Add($"현재 상태: {i.State}{(i.FalsePositive == null ? "" : i.FalsePositive == true ? " (오탐 판정)" : " (실제 위협 판정)")}");
        L.Add("※ 개인정보 유출이 의심되면 KISA(118)·개인정보보호위원회 신고 기한을 확인하세요.");
        return L;
    }

    public static List<string> Weekly(IEnumerable<SecurityIncident> all, DateTime fromUtc, DateTime toUtc)
    {
        // An incident counts if any of its signals falls in [from, to).
        var inRange = all.Where(i => i.Signals.Any(s => s.Utc >= fromUtc && s.Utc < toUtc)).ToList();
        var judged = inRange.Where(i => i.FalsePositive != null).ToList();
        var L = new List<string>
        {
            $"■ 주간 보안 보고서 {fromUtc.ToLocalTime():yyyy-MM-dd} ~ {toUtc.ToLocalTime().AddDays(-1):yyyy-MM-dd}",
            $"사건 {inRange.Count}건: 위험 {inRange.Count(i => i.Level == SecLevel.위험)} · 경고 {inRange.Count(i => i.Level == SecLevel.경고)} · 주의 {inRange.Count(i => i.Level == SecLevel.주의)} · 정보 {inRange.Count(i => i.Level == SecLevel.정보)}",
            judged.Count == 0 ? "오탐률: 판정된 사건 없음"
                : $"오탐률 = 오탐 {judged.Count(i => i.FalsePositive == true)} / 판정 {judged.Count} = {100.0 * judged.Count(i => i.FalsePositive == true) / judged.Count:0.0}%",
            "많이 울린 규칙:",
        };
        // Ties keep first-seen order because OrderByDescending is stable.
        L.AddRange(inRange.SelectMany(i => i.Signals).GroupBy(s => s.RuleId).OrderByDescending(g => g.Count()).Take(5)
            .Select(g => $"  {g.Key}: {g.Count()}회"));
        return L;
    }
}
