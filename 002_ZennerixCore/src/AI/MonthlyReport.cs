namespace Zennerix.Core.AI;

using Zennerix.Core.Incidents;

/// <summary>월간 보고서 본문 줄 목록.</summary>
public static class MonthlyReport
{
    public static List<string> Build(string scope, int year, int month,
        IncidentFile incidents, IEnumerable<Prediction> predictions,
        IEnumerable<FleetAlert> alerts, IEnumerable<SecurityIncident> security, int consults)
    {
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Local);
        // AddMonths rolls the year, so month 12 ends at January 1 of the next year; to is an
        // exclusive bound.
        var to   = from.AddMonths(1);

        // This is an overlap test, not a start-date test: an incident spanning two months is
        // counted in both months' reports.
        var inc = incidents.Items.Where(i => i.LastSeen >= from && i.FirstSeen < to).ToList();
        var lines = new List<string>
        {
            $"■ Zennerix AI 월간 보고서 — {scope} · {year}년 {month}월",
            "",
            $"1. 장애: {inc.Count}건 (열림 {inc.Count(i => i.IsOpen)}건, 재발 합계 {inc.Sum(i => i.Recurrences)}회)",
        };

        // 장애 종류는 발생 횟수 상위 5개만 싣는다.
        foreach (var g in inc.GroupBy(i => i.Title)
                             .OrderByDescending(g => g.Sum(i => i.Count)).Take(5))
            lines.Add($"   - {g.Key}: 발생 {g.Sum(i => i.Count)}회");

        var pred = predictions.Where(p => p.Level is "경고" or "주의").ToList();
        lines.Add($"2. 고장 예측: 경고·주의 {pred.Count}건 (추세 추정)");
        foreach (var p in pred)
            lines.Add($"   - [{p.Level}] {p.Title}: {(p.DaysLeft is null ? "" : $"약 {p.DaysLeft}일 남음, ")}{p.Basis}");

        var al = alerts.ToList();
        lines.Add($"3. 회사 공통 경보: {al.Count}건");
        foreach (var a in al)   // 전부 싣는다
            lines.Add($"   - {a.Kind}: {a.Title} ({a.Devices}대) — {a.Basis}");

        // 보안 사건은 '이벤트(각 줄)'가 아니라 '사건(묶음) 단위'로 센다.
        var sec = security.Where(s => s.Signals.Any(x => x.Utc >= from.ToUniversalTime()
                                                     && x.Utc <  to.ToUniversalTime())).ToList();
        // A case is kept if any of its signals falls in the month, with the local bounds turned
        // into UTC, so a multi-month case appears in each month.
        lines.Add($"4. 보안 사건: {sec.Count}건 (위험 {sec.Count(s => s.Level == SecLevel.위험)} · "
                + $"경고 {sec.Count(s => s.Level == SecLevel.경고)} · 오탐 판정 {sec.Count(s => s.FalsePositive is true)})");
        lines.Add($"5. AI 상담: {consults}회");
        lines.Add("");
        lines.Add("※ 예측은 지난 기록의 직선 추세이며 실제 고장 시점을 보장하지 않습니다.");
        return lines;
    }
}
