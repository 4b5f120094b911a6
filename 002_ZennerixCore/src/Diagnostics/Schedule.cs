namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 자동 도우미(Windows 작업 스케줄러)의 다음 실행 시각 계산.
/// </summary>
public static class Schedule
{
    /// <summary>now 이후에 돌아오는 day 요일의 hour:minute.</summary>
    public static DateTime NextWeekly(DateTime now, DayOfWeek day, int hour, int minute = 0)
    {
        hour = Math.Clamp(hour, 0, 23);
        minute = Math.Clamp(minute, 0, 59);

        // Adding 7 keeps the remainder non-negative. For Monday(1) seen from Friday(5): (1-5+7)%7
        // = 3.
        int delta = ((int)day - (int)now.DayOfWeek + 7) % 7;
        var candidate = now.Date.AddDays(delta).AddHours(hour).AddMinutes(minute);

        // A time equal to now, or already past today, moves a week ahead.
        return candidate <= now ? candidate.AddDays(7) : candidate;
    }
}
