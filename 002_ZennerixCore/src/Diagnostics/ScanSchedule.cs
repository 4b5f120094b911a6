using System.IO;
using System.Text.Json;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 정기 검사 실행 설정(요일·시각·알림). 파일에 저장해 두고 다음 실행 시각을 계산한다.
/// </summary>
public sealed class ScanSchedule
{
    /// <summary>설정 파일명.</summary>
    public const string FileName = "scan_schedule.json";

    /// <summary>보기·변경에 쓰는 요일 표식 — 한글 한 글자(UI·파일 공용).</summary>
    public static readonly string[] DayChoices = ["월", "화", "수", "목", "금", "토", "일", "평일", "매일"];
    /// <summary>
    /// The values "00" to "23" are two digits, matching the {Hour:00} format in Describe.
    /// </summary>
    public static readonly string[] HourChoices = Enumerable.Range(0, 24).Select(h => h.ToString("00", System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    public bool Enabled { get; set; } = true;
    /// <summary>요일: 한글 한 글자, "평일", "매일".</summary>
    public string Days { get; set; } = "월";
    public int Hour { get; set; } = 10;
    public int Minute { get; set; }
    /// <summary>검사가 끝나면 알릴까.</summary>
    public bool Notify { get; set; } = true;

    public static string Ko(DayOfWeek d) => "일월화수목금토"[(int)d].ToString(); // C# DayOfWeek: 0=일요일

    /// <summary>이 설정의 요일 목록.</summary>
    public IEnumerable<DayOfWeek> DayList() => Days switch
    {
        "매일" => Enum.GetValues<DayOfWeek>(),
        "평일" => [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday],
        _ => Enum.GetValues<DayOfWeek>().Where(d => Ko(d) == Days).DefaultIfEmpty(DayOfWeek.Monday),
    };

    /// <summary>이 설정으로 다음에 돌 시각(켜져 있지 않으면 null).</summary>
    public DateTime? Next(DateTime now)
    {
        if (!Enabled) return null;
        // The values are clamped again because Hour and Minute can be set directly, not only
        // through Load.
        var h = Math.Clamp(Hour, 0, 23);
        var m = Math.Clamp(Minute, 0, 59);
        // DayList is never empty, so Min cannot throw. For weekdays at 10:00 seen on Friday at
        // 11:00, the result is Monday 10:00.
        return DayList().Select(d => Schedule.NextWeekly(now, d, h, m)).Min();
    }

    /// <summary>파일에서 읽되, 깨졌거나 없으면 넘겨받은 기본 요일·시각으로.</summary>
    public static ScanSchedule Load(string baseDir, DayOfWeek fallbackDay, int fallbackHour, int fallbackMinute)
    {
        // Only IO, JSON and access errors fall back to the defaults; any other exception still
        // propagates.
        try
        {
            var p = Path.Combine(baseDir, FileName);
            // A file holding the JSON literal null deserializes to null and takes the fallback.
            if (File.Exists(p) && JsonSerializer.Deserialize<ScanSchedule>(File.ReadAllText(p)) is { } s)
            {
                // A null Days also fails this check and becomes Monday.
                if (!DayChoices.Contains(s.Days)) s.Days = "월"; // 알 수 없는 값 교정
                s.Hour = Math.Clamp(s.Hour, 0, 23);
                s.Minute = Math.Clamp(s.Minute, 0, 59);
                return s;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { }
        // The fallback is always a single day, never "평일" or "매일".
        return new ScanSchedule { Days = Ko(fallbackDay), Hour = Math.Clamp(fallbackHour, 0, 23), Minute = Math.Clamp(fallbackMinute, 0, 59) };
    }

    public void Save(string baseDir)
    {
        // Write failures are not caught here, and Hour and Minute are saved as they stand.
        File.WriteAllText(Path.Combine(baseDir, FileName),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Only a single day gets the "요일" suffix, for example "월요일 10:00".
    /// </summary>
    public string Describe() => Enabled
        ? $"{Days}{(Days is "평일" or "매일" ? "" : "요일")} {Hour:00}:{Minute:00}{(Notify ? " · 끝나면 알림" : "")}"
        : "꺼짐";
}
