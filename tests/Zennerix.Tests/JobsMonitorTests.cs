/*
 * Runs the monitor, metrics, health, security, incidents, guide, compliance and inventory work
 * through the same code their commands call. Each test gets a fresh data folder, made and ensured
 * in the constructor and deleted in Dispose. FixedClock pins "now", so date windows and file names
 * can be checked against exact times. Some tests read the real host, for example its event and
 * security logs, and expect what happens when those cannot be read.
 */
using System.Reflection;
using DravoRia;
using DravoRia.Platform;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zennerix.Core.Inventory;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Readiness;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;

namespace Zennerix.Tests;

/// <summary>감시·장애·안내·준비도 명령(monitor, metrics, health, security, incidents, guide, compliance, inventory)을
/// 명령이 부르는 처리 코드로 돌린다. 데이터 폴더는 시험마다 새 임시 폴더.</summary>
public sealed class JobsMonitorTests : IDisposable
{
    /// <summary>
    /// A test clock that always returns the time it was built with.
    /// </summary>
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    private readonly string _root = Path.Combine(Path.GetTempPath(), "zx-jobs9-" + Guid.NewGuid().ToString("N"));
    private readonly AgentPaths _paths;
    private readonly List<string> _out = [];

    public JobsMonitorTests() { _paths = new AgentPaths(_root); _paths.Ensure(); }
    /// <summary>
    /// An IOException during cleanup is swallowed, so a file still held open does not fail a test
    /// that has already passed.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_root, true); } catch (IOException) { } }

    [Fact]
    public void Monitor_summary_reads_last_months_file_and_lists_alerts_of_the_past_week()
    {
        // "Now" is 00:30 on the 1st of a month, so the last 24 hours span last month's file and
        // this month's.
        var now = new DateTime(2026, 3, 1, 0, 30, 0);
        var log = new MonitorLog(_paths.LogDir);
        log.WriteSample(new MonitorSample(now.AddHours(-25), 99, 99, 1, 99), "C");   // 24시간 밖
        log.WriteSample(new MonitorSample(now.AddHours(-2), 40, 60, 12.5, 10), "C");  // 2월 파일
        log.WriteSample(new MonitorSample(now.AddMinutes(-10), 20, 50, 10, 30), "C"); // 3월 파일
        log.WriteAlert(now.AddDays(-8), new MonitorAlert("FREE", "저장 공간 부족", "오래됨"));
        log.WriteAlert(now.AddHours(-1), new MonitorAlert("CPU", "CPU 과부하", "많이 씀"));

        // Of the three samples, only the two within 24 hours count. The expected CPU average is
        // (40 + 20) / 2 = 30 and the maximum is 40.
        Commands.MonitorSummary(_paths, new FixedClock(now), _out.Add);

        Assert.Contains(_out, l => l.Contains("CPU%") && l.Contains("평균    30") && l.Contains("최고    40"));
        Assert.Contains(_out, l => l.Contains("남은 공간 최저 10.0%"));
        Assert.Contains("  측정 2회", _out);
        // The alert from 8 days ago falls outside the 7-day window, so only the CPU alert is
        // counted and listed.
        Assert.Contains("최근 7일 알림 1건", _out);
        Assert.Contains(_out, l => l.Contains("CPU 과부하: 많이 씀"));
    }

    /// <summary>monitor test-alert --service: 요청 파일을 서비스의 처리 코드가 받아 결과를 쓰면 명령이 그 답을 보여 준다.
    /// 여기(사용자 세션 없음)서는 서비스 답이 '보내지 못함'이다.</summary>
    [Fact]
    public async Task Service_test_alert_is_answered_through_the_request_file()
    {
        // Built with default options only; just its private request and alert methods are used
        // below.
        var service = new MonitorService(NullLogger<MonitorService>.Instance, Options.Create(new MonitorOptions()),
            Options.Create(new SecurityOptions()), Options.Create(new HealthOptions()));
        // TakeTestRequest is a private static method and SendTestAlert a private instance method,
        // so both are reached through reflection. Their names must match the service code exactly.
        var take = typeof(MonitorService).GetMethod("TakeTestRequest", BindingFlags.NonPublic | BindingFlags.Static)!;
        var send = typeof(MonitorService).GetMethod("SendTestAlert", BindingFlags.NonPublic | BindingFlags.Instance)!;
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Polls every 100 ms until a request has been taken, then sends the alert. The 30-second
        // token stops the loop if no request ever arrives.
        var serviceLoop = Task.Run(async () =>
        {
            while (!(bool)take.Invoke(null, [_paths])!) await Task.Delay(100, stop.Token);
            send.Invoke(service, [_paths]);
        });

        Assert.True(await Commands.ServiceTestAlertAsync(_paths, _out.Add, stop.Token));
        await serviceLoop;
        // Taking the request must remove its file.
        Assert.False(File.Exists(MonitorService.TestRequestFile(_paths)));
        Assert.Contains(_out, l => l.StartsWith("서비스 응답: ") && l.EndsWith("보내지 못함 (로그인한 사용자 세션을 찾지 못함)"));
    }

    /// <summary>서비스가 없으면 20초 뒤 false(명령은 exit 5). 예전 요청의 결과 파일은 답으로 치지 않는다.</summary>
    [Fact]
    public async Task Service_test_alert_fails_when_only_an_old_result_is_there()
    {
        File.WriteAllText(MonitorService.TestResultFile(_paths), "2026-01-01 09:00:00 보냄");
        // The result file's time is set 5 minutes back, so it predates the request and must not
        // count as the answer.
        File.SetLastWriteTime(MonitorService.TestResultFile(_paths), DateTime.Now.AddMinutes(-5));

        // With no service running, the call waits its full 20 seconds and then returns false.
        Assert.False(await Commands.ServiceTestAlertAsync(_paths, _out.Add, CancellationToken.None));
        Assert.Contains(_out, l => l.StartsWith("20초 안에 서비스 응답이 없습니다"));
    }

    /// <summary>metrics --now: 오늘 줄은 한 번만 남는다 (읽지 못한 수치는 빼고).</summary>
    [Fact]
    public void Metrics_now_records_today_once_leaving_unread_event_counts_out()
    {
        var now = new DateTime(2026, 5, 4, 10, 0, 0);
        // The first call on a day records a row and returns a summary starting with that day.
        Assert.True(DailyMetricsCollector.CollectIfDue(_paths, now, [], out var first));
        Assert.StartsWith("2026-05-04 · ", first);
        Assert.Contains("이벤트 기록", first);                        // 이 호스트엔 이벤트 로그가 없다
        // Because the event log cannot be read here, no crash or WHEA row may be stored at all,
        // rather than a zero.
        Assert.DoesNotContain(new DailyMetricsStore(_paths.LogDir).ReadAll(), m => m.Key is MetricKeys.Crashes or MetricKeys.Whea);
        // Three hours later on the same day, nothing new is recorded and the reason is returned
        // instead.
        Assert.False(DailyMetricsCollector.CollectIfDue(_paths, now.AddHours(3), [], out var second));
        Assert.Equal("오늘 기록이 이미 있음", second);
        Assert.Equal(["2026-05-04"], new DailyMetricsStore(_paths.LogDir).ReadAll().Select(m => m.Day).Distinct());
    }

    /// <summary>health 요약 줄: 충돌은 많은 순, WHEA 는 치명적 18번을 따로, 못 한 확인은 '확인 못함'.</summary>
    [Fact]
    public void Health_summary_counts_top_crashes_fatal_whea_and_unknown_checks()
    {
        var week = new HealthSignals { UnexpectedShutdowns = 2 };
        // a.exe and A.EXE are counted as one program, so the expected row lists a.exe(2) before
        // b.exe(1), highest count first.
        week.AppCrashes.AddRange(["b.exe", "a.exe", "A.EXE"]);
        // Two of the three WHEA IDs are 18, so the fatal count in the expected row is 2.
        week.WheaIds.AddRange([18, 19, 18]);

        // Only the rows at indexes 0, 2 and 5 and the last row are checked. The null in NetCheck
        // is the one check reported as not done.
        var rows = HealthRules.Summary(week, [], null!, new NetCheck(true, true, null, false));

        Assert.Equal("  프로그램 충돌: 3건 — a.exe(2), b.exe(1)", rows[0]);
        Assert.Equal("  하드웨어 오류(WHEA): 3건 (치명적 18번 2건)", rows[2]);
        Assert.Equal("  지금 멈춰 있는 핵심 서비스: 없음", rows[5]);
        Assert.Equal("  연결: 공유기 정상 · DNS 확인 못함 · 인터넷 실패", rows[^1]);
    }

    /// <summary>security [시간]: 읽지 못한 기록은 '참고'로 남고 나머지 항목은 그대로 센다.</summary>
    [Fact]
    public void Security_summary_lists_every_count_and_notes_what_could_not_be_read()
    {
        // Reads the real host's logs for the last 24 hours, so the output depends on what this
        // machine allows to be read.
        var lines = SecurityRules.Summary(SecurityCollector.Collect(DateTime.Now.AddHours(-24), true)).ToList();

        // Heading lines are those not indented and not starting with the note prefix. Their text
        // before the first colon must be these six headings, in this order.
        Assert.Equal(["Defender 탐지", "로그온 실패", "원격 로그온", "새 서비스", "관리자 그룹 추가", "시작 프로그램"],
            lines.Where(l => !l.StartsWith(" ") && !l.StartsWith("참고:")).Select(l => l.Split(':')[0]));
        // The security log is expected to be unreadable here, so it shows up as a note rather than
        // a missing heading.
        Assert.Contains(lines, l => l.StartsWith("참고: 보안 로그(Security)"));
    }

    [Fact]
    public void Incidents_are_shown_noted_fixed_and_resolved_by_their_short_number()
    {
        var now = new DateTime(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);
        var clock = new FixedClock(now);
        // The first incident of the day gets sequence 0001 in its ID, and the short number 1
        // refers to it below.
        var inc = IncidentRecorder.Alert(_paths, now, new MonitorAlert("FREE", "저장 공간 부족", "C: 남은 공간 5%"))!;
        Assert.Equal("INC-20260504-0001", inc.Id);

        Assert.Equal(0, Commands.Incidents(_paths, clock, ["show", "1"], _out.Add));
        // An unknown short number returns 2 with a hint to list the numbers.
        Assert.Equal(2, Commands.Incidents(_paths, clock, ["show", "2"], _out.Add));
        Assert.Equal("그 번호의 장애가 없습니다. incidents list 로 번호를 보세요.", _out[^1]);
        Assert.Equal(2, Commands.Incidents(_paths, clock, ["note", "1"], _out.Add));       // 글 없음
        // The words after the number are joined with spaces into one note.
        Assert.Equal(0, Commands.Incidents(_paths, clock, ["fixed", "1", "임시", "파일", "정리"], _out.Add));
        // The subcommand is matched ignoring case, and the full incident ID is accepted in place
        // of the short number.
        Assert.Equal(0, Commands.Incidents(_paths, clock, ["RESOLVE", inc.Id, "확인함"], _out.Add));
        // An incident that is already resolved cannot be resolved again.
        Assert.Equal(2, Commands.Incidents(_paths, clock, ["resolve", "1"], _out.Add));    // 이미 해결됨

        var saved = IncidentRecorder.Read(_paths).Items.Single();
        Assert.False(saved.IsOpen);
        // Only the user's actions are compared here; the recorder may add actions of its own,
        // which are left out.
        Assert.Equal(["임시 파일 정리", "확인함"], saved.Actions.Where(a => a.By is "수동 기록" or "사용자").Select(a => a.Note));
        _out.Clear();
        // No arguments lists the incidents, one line per ID, with its title.
        Assert.Equal(0, Commands.Incidents(_paths, clock, [], _out.Add));
        Assert.Contains(_out, l => l.Contains("INC-20260504-0001  [") && l.Contains("저장 공간 부족"));
    }

    /// <summary>guide (인자 없음): 최근 점검에서 나온 안내는 같은 알림이 와도 한 번만, 새 알림의 안내는 따로 붙는다.</summary>
    [Fact]
    public void Guide_matches_the_latest_check_and_adds_only_new_entries_for_recent_alerts()
    {
        var now = new DateTime(2026, 5, 4, 10, 0, 0);
        var results = new ResultSet();
        results.Add("디스크", "C: 드라이브 용량", Status.Warn, "남은 공간 8%");
        // One warning saved an hour before "now" gives a latest check at 09:00 with 95 points, as
        // the expected line shows.
        new HistoryStore(_paths.HistoryDir).Save(results, now.AddHours(-1), "1.0");
        var log = new MonitorLog(_paths.LogDir);
        // This alert matches the same guidance as the disk warning from the check, so that
        // guidance must appear only once.
        log.WriteAlert(now.AddHours(-2), new MonitorAlert("FREE", "저장 공간 부족", "C: 8%"));
        // The blue-screen alert adds one more guidance entry, introduced by its own alert line.
        log.WriteAlert(now.AddDays(-1), new MonitorAlert("BSOD", "블루스크린 발생", "다시 시작됨"));

        Commands.Guide(_paths, new FixedClock(now), null!, _out.Add);

        Assert.Contains(_out, l => l.StartsWith("최근 점검 (2026-05-04 09:00, 95점)의 위험·주의 항목에 맞는 조치 안내 1가지"));
        Assert.Contains("최근 7일 알림에 맞는 조치 안내 1가지", _out);
        Assert.Contains(_out, l => l.StartsWith("알림: ") && l.EndsWith("블루스크린 발생"));
        Assert.Single(_out, l => l.StartsWith("■ 저장 공간 부족"));
    }

    /// <summary>compliance: 달은 yyyy-MM 만(아니면 사용법·exit 2), 증적은 그 달(끝 제외)의 실제 변경·점검만 센다.</summary>
    [Fact]
    public void Compliance_evidence_counts_only_real_changes_and_checks_inside_the_month()
    {
        // Month 13 and a month without a leading zero are both rejected.
        Assert.Null(ComplianceReport.MonthRange("2026-13"));
        Assert.Null(ComplianceReport.MonthRange("2026-5"));
        void Change(DateTime at, string what, string result, bool dry = false)
            => new CsvChangeLog(_paths.ChangeLogFile, new FixedClock(at)).Write(what, result, dry);
        // Changes one second before the month starts and exactly at the next month's start both
        // fall outside, because the month's end is exclusive.
        Change(new DateTime(2026, 10, 31, 23, 59, 59), "임시 파일 정리", "성공");
        Change(new DateTime(2026, 11, 3, 9, 0, 0), "개인 파일 백업", "성공");
        Change(new DateTime(2026, 11, 3, 9, 5, 0), "네트워크 초기화", "실패: 권한");
        // The dry-run change is not counted as a real change.
        Change(new DateTime(2026, 11, 4, 9, 0, 0), "방화벽 켜기", "성공", dry: true);
        Change(new DateTime(2026, 12, 1, 0, 0, 0), "임시 파일 정리", "성공");
        var checks = new ResultSet();
        // An empty check saved late on the last day counts. The one saved at the next month's
        // midnight does not.
        new HistoryStore(_paths.HistoryDir).Save(checks, new DateTime(2026, 11, 30, 23, 0, 0), "1.0");
        new HistoryStore(_paths.HistoryDir).Save(checks, new DateTime(2026, 12, 1, 0, 0, 0), "1.0");

        var m = ComplianceCenter.Evidence(_paths, "2026-11");

        // This gives two real changes, one of them failed, one backup and one check. The empty
        // check's score is 100.
        Assert.Equal((2, 1, 1, 1, 100), (m.Changes, m.ChangesFailed, m.Backups, m.Checks, m.MinScore));
    }

    /// <summary>inventory: WMI 가 다 막혀도 보고서는 이름만으로 나오고, 프로그램 목록의 쉼표·따옴표는 한 칸에 남는다.</summary>
    [Fact]
    public void Inventory_report_marks_unread_values_and_keeps_each_program_in_one_csv_row()
    {
        var info = new AssetInfo { ComputerName = "PC<1>" };
        // The program name holds both a comma and double quotes, to test CSV escaping. Date turns
        // the compact yyyyMMdd text into a date.
        info.Software.Add(new SoftwareItem("7-Zip, \"x64\"", "23.01", "Igor", InventoryReport.Date("20240102")));

        static string H(string s) => System.Net.WebUtility.HtmlEncode(s);
        var html = InventoryReport.Html(info, new DateTime(2026, 5, 4, 10, 0, 0), "1.0");
        var csv = InventoryReport.SoftwareCsv(info.Software).Split([Environment.NewLine], StringSplitOptions.RemoveEmptyEntries);

        // The computer name must be HTML-encoded in the report.
        Assert.Contains("PC&lt;1&gt;", html);
        // A value that could not be read, here the serial number, shows as a placeholder in its
        // table cell.
        Assert.Contains($"<th>{H("일련번호")}</th><td>{H("(읽지 못함)")}</td>", html);
        // Each field is quoted, and the name's double quotes come out as single quotes, so the
        // comma stays inside one cell.
        Assert.Equal("\"7-Zip, 'x64'\",\"23.01\",\"Igor\",\"2024-01-02\"", csv[1]);
    }
}
