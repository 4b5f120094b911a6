/*
 * Collects raw Windows event log records between two instants and turns them into timeline rows.
 * Collect builds one XPath time filter and passes it to four readers, one per log, each asking
 * EventRows for a fixed set of event IDs with Cap as the limit. Each reader maps a record to a
 * TimelineEvent with a label, a detail text and, where present, an account, address, URL or
 * process image. SecurityReads.Log wraps each reader with a readable log name and the notes list.
 * The rows from all four logs are merged into one list and sorted by UTC time.
 */
using System.Text.RegularExpressions;
using Zennerix.Core.AI;

namespace DravoRia.Platform;

/// <summary>
/// 사건 앞뒤의 원시 기록 — 증거 묶음의 타임라인 재료(읽기만). 로그온·프로세스·PowerShell·서비스 설치·
/// 계정 변경·로그 지움·Defender 탐지와 설정 변경을 시간 창 안에서 읽는다. 로그마다 따로 읽고,
/// 읽지 못한 로그는 notes 에 한 줄씩 남긴다. Image·Parent 는 프로세스 생성(4688) 기록에만 둔다 — 실행 기록의 수를 센다.
/// </summary>
public static class ForensicsCollector
{
    private const int Cap = 3000;
    /// <summary>
    /// A URL match runs until whitespace, a quote, an angle bracket or a parenthesis. This keeps a
    /// URL written inside quotes or call parentheses in a command line from pulling in the closing
    /// characters.
    /// </summary>
    private static readonly Regex UrlRx = new(@"https?://[^\s'""<>()]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>from~to(UTC, 포함) 의 원시 사건, 시간 순. 시각 종류가 정해지지 않은 값은 UTC 로 본다.</summary>
    public static List<TimelineEvent> Collect(DateTime from, DateTime to, List<string> notes)
    {
        var rows = new List<TimelineEvent>();
        // Both ends use inclusive comparisons, and both instants are written in the same UTC text
        // form that the filter compares against.
        var window = "TimeCreated[@SystemTime>='" + Utc(from) + "' and @SystemTime<='" + Utc(to) + "']";
        SecurityReads.Log(notes, "보안 로그(Security)", () => Security(rows, window));
        SecurityReads.Log(notes, "시스템 로그(System)", () => SystemLog(rows, window));
        SecurityReads.Log(notes, "PowerShell 기록", () => PowerShell(rows, window));
        SecurityReads.Log(notes, "Defender 기록", () => Defender(rows, window));
        // OrderBy is a stable sort, so rows with equal times keep the reading order: Security,
        // System, PowerShell, Defender.
        return rows.OrderBy(r => r.Utc).ToList();
    }

    /// <summary>
    /// Only Local values are converted. Utc and Unspecified values are formatted as they are, so an
    /// Unspecified local time is read as UTC. The output has milliseconds and a trailing Z.
    /// </summary>
    private static string Utc(DateTime t) =>
        (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);

    private static void Security(List<TimelineEvent> rows, string window)
    {
        const string Log = "Security";
        foreach (var e in EventRows.Read(Log, $"*[System[(EventID=4624 or EventID=4625 or EventID=4688 or EventID=4720 or EventID=4732 or EventID=1102) and {window}]]", Cap))
        {
            var utc = e.Time.ToUniversalTime();
            switch (e.Id)
            {
                case 4624 or 4625:
                    var ip = Ip(e["IpAddress"]);
                    var user = e["TargetUserName"];
                    rows.Add(new TimelineEvent(utc, e.Id == 4624 ? "로그온" : "로그온 실패",
                        $"{user} (유형 {e["LogonType"]}{(ip is null ? "" : ", " + ip)})", Log, Ip: ip, Account: user));
                    break;
                case 4688:
                    // When the command line is empty, the new process name is used as the detail;
                    // a URL is searched for only in the command line.
                    var cmd = e["CommandLine"];
                    rows.Add(new TimelineEvent(utc, "프로세스", cmd.Length > 0 ? cmd : e["NewProcessName"], Log,
                        Url: FirstUrl(cmd), Account: e["SubjectUserName"], Image: e["NewProcessName"], Parent: e["ParentProcessName"]));
                    break;
                case 4720:
                    rows.Add(new TimelineEvent(utc, "계정 생성", $"{e["TargetUserName"]} (만든 사람 {e["SubjectUserName"]})", Log,
                        Account: e["TargetUserName"]));
                    break;
                case 4732:
                    // Falls back to the member SID when the name is empty or "-".
                    var member = e["MemberName"] is { Length: > 0 } and not "-" ? e["MemberName"] : e["MemberSid"];
                    rows.Add(new TimelineEvent(utc, "그룹 추가", $"{member} → {e["TargetUserName"]} (바꾼 사람 {e["SubjectUserName"]})", Log,
                        Account: member));
                    break;
                case 1102:
                    rows.Add(new TimelineEvent(utc, "기록 삭제", "보안 로그 지움", Log, Account: e["SubjectUserName"]));
                    break;
            }
        }
    }

    private static void SystemLog(List<TimelineEvent> rows, string window)
    {
        const string Log = "System";
        foreach (var e in EventRows.Read(Log, $"*[System[(EventID=7045 or EventID=104) and {window}]]", Cap))
        {
            var utc = e.Time.ToUniversalTime();
            // Event 7045 records a service install; any other row here is event 104, whose detail
            // names the channel or falls back to a generic word.
            if (e.Id == 7045)
                rows.Add(new TimelineEvent(utc, "서비스 설치", $"{e["ServiceName"]}: {e["ImagePath"]}", Log,
                    Account: e["AccountName"]));
            else
                rows.Add(new TimelineEvent(utc, "기록 삭제", $"{(e["Channel"] is { Length: > 0 } c ? c : "이벤트")} 로그 지움", Log));
        }
    }

    private static void PowerShell(List<TimelineEvent> rows, string window)
    {
        const string Log = "Microsoft-Windows-PowerShell/Operational";
        foreach (var e in EventRows.Read(Log, $"*[System[EventID=4104 and {window}]]", Cap))
        {
            var text = e["ScriptBlockText"];
            // Empty script blocks are skipped. A longer block keeps its first 500 characters plus
            // "…", but the URL is taken from the full text, so a URL past the cut is still found.
            if (text.Length == 0) continue;
            rows.Add(new TimelineEvent(e.Time.ToUniversalTime(), "PowerShell", text.Length > 500 ? text[..500] + "…" : text, Log,
                Url: FirstUrl(text)));
        }
    }

    private static void Defender(List<TimelineEvent> rows, string window)
    {
        const string Log = "Microsoft-Windows-Windows Defender/Operational";
        foreach (var e in EventRows.Read(Log, $"*[System[(EventID=1116 or EventID=1117 or EventID=5001 or EventID=5007) and {window}]]", Cap))
        {
            var utc = e.Time.ToUniversalTime();
            // Trim removes the stray spaces left when the detection fields are empty; the default
            // arm only ever sees 5007 because the query asks for no other ID.
            rows.Add(e.Id switch
            {
                1116 or 1117 => new TimelineEvent(utc, "악성코드", $"{e["Threat Name"]} ({e["Action Name"]}) {e["Path"]}".Trim(), Log,
                    Account: e["Detection User"]),
                5001 => new TimelineEvent(utc, "백신 설정", "실시간 보호 꺼짐", Log),
                _ => new TimelineEvent(utc, "백신 설정", "설정 변경: " + e["New Value"], Log),
            });
        }
    }

    /// <summary>로그의 주소 칸 — 비었거나 "-"·루프백이면 null.</summary>
    private static string? Ip(string v) => v is "" or "-" or "::1" or "127.0.0.1" ? null : v;

    /// <summary>
    /// Only the first URL in the text is kept; text with no match gives null.
    /// </summary>
    private static string? FirstUrl(string text) => UrlRx.Match(text) is { Success: true } m ? m.Value : null;
}
