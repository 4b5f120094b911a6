using DayOfWeek = System.DayOfWeek;

namespace DravoRia;

/// <summary>에이전트 설정(appsettings.json). 기본값은 안전 쪽.</summary>
public sealed class AgentOptions
{
    /// <summary>실행 스케줄: WeeklyDay의 WeeklyHour시 WeeklyMinute분(기본 월요일 10:00).</summary>
    public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Monday;
    public int WeeklyHour { get; set; } = 10;
    /// <summary>
    /// Defaults to 0, so the schedule starts at exactly 10:00.
    /// </summary>
    public int WeeklyMinute { get; set; }

    /// <summary>
    /// true(기본): 점검만 한다 — 어떤 조작도 하지 않고 실행 내용만 기록.
    /// false: 승인된 수정 조치를 실제로 실행한다.
    /// </summary>
    public bool DryRun { get; set; } = true;
}
