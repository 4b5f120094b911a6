/*
 * Builds a read-only analysis of recent runs and remedies from one log folder. It reads the run
 * journal, the remedy ledger, the current remedy session file, the change log CSV and the last
 * one-click result. Build first fills the lists of one Analysis object in a fixed order. It then
 * calls Suggest, which only reads those lists to derive ranked suggestions, so Suggest must stay
 * last. Save renders the same object twice, as an HTML report through Html and as an indented JSON
 * file. Nothing in the log folder is changed.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zennerix.Core.Remediation;
using Zennerix.Core.Reporting;
using Zennerix.Core.Simple;

namespace Zennerix.Core.Insight;

/// <summary>
/// 학습 분석 — 조치 일지·조치 장부·조치 세션·변경 기록·간편 결과를 모아 실행 오류, 반복 루프,
/// 잘 안 듣는 조치를 찾고 개선 제안을 만든다. 읽기만 한다.
/// </summary>
public static class RunAnalysis
{
    /// <summary>바뀐 것 없이 이만큼 연달아 돌면 반복 루프.</summary>
    public const int LoopRuns = 3;

    /// <summary>연달아 돈 것으로 보는 실행 사이 간격.</summary>
    public static readonly TimeSpan LoopGap = TimeSpan.FromMinutes(30);

    /// <summary>최근 실행으로 보여 줄 개수.</summary>
    public const int RecentMax = 20;

    /// <summary>오류 묶음마다 남길 과정 줄 수.</summary>
    public const int SampleLines = 5;

    /// <summary>
    /// The window is `now` minus `days` up to `now`. For example, days = 7 reads the journal from a
    /// week before `now`.
    /// </summary>
    public static Analysis Build(string logDir, DateTime now, int days)
    {
        var a = new Analysis { From = now.AddDays(-days), To = now };
        var events = RunJournal.Read(logDir, a.From, now);
        a.Events = events.Count;
        // Only end lines are counted; start lines are used later to find unfinished runs. Kind
        // classifies each end in this order: any error text makes it failed, stopped and locked
        // keep their own result, and any other result counts as done. NoChange counts only Changed
        // == false, so a null Changed is never counted as "no change".
        var ends = events.Where(e => e.Result != RunJournal.Started).ToList();

        // 기능별 — 끝 줄만 센다 ("시작" 줄은 실행 하나에 하나씩 더 있을 뿐).
        foreach (var g in ends.GroupBy(e => e.Title).OrderByDescending(g => g.Count()))
            a.Funcs.Add(new FuncStat(g.Key, g.Count(),
                g.Count(e => Kind(e) == RunJournal.Done), g.Count(e => Kind(e) == RunJournal.Failed),
                g.Count(e => Kind(e) == RunJournal.Stopped), g.Count(e => Kind(e) == RunJournal.Locked),
                g.Count(e => e.Changed == false), g.Count(e => e.Dry),
                Math.Round(g.Average(e => e.Seconds), 1), g.Max(e => e.At)));

        // 반복 루프 — 같은 기능이 LoopGap 안쪽 간격으로 이어 돌았는데 바뀐 것이 없었다.
        foreach (var g in ends.Where(e => Kind(e) != RunJournal.Locked).GroupBy(e => e.Title))
        {
            // Locked ends are left out of loop detection. The events of each function are walked
            // in the order the journal returned them, and GroupBy keeps that order.
            var run = new List<RunEvent>();
            // The appended null is a sentinel. It forces one last pass that checks the run still
            // open after the final event.
            foreach (var e in g.Append(null))
            {
                // An event joins the open run when its gap from the previous kept event is at most
                // LoopGap; a negative gap also passes. For example, ends at 10:00, 10:20, 10:45
                // and 11:30 give one run of the first three (gaps of 20 and 25 minutes). 11:30 is
                // 45 minutes after 10:45, so it closes that run.
                if (e is not null && (run.Count == 0 || e.At - run[^1].At <= LoopGap)) { run.Add(e); continue; }
                var noChange = run.Count(x => x.Changed == false);
                // A run counts as a loop only when it has at least LoopRuns events and at least
                // LoopRuns of them had Changed == false. For example, three unchanged runs from
                // 10:00 to 10:45 give LoopRow(title, 10:00, 10:45, 3, 3).
                if (run.Count >= LoopRuns && noChange >= LoopRuns)
                    a.Loops.Add(new LoopRow(g.Key, run[0].At, run[^1].At, run.Count, noChange));
                // The event that broke the run starts the next run. At the sentinel the run is
                // left as it is, because the loop ends there.
                run = e is null ? run : [e];
            }
        }

        // 실행 오류 — 기능과 오류 문장이 같은 것끼리.
        foreach (var g in ends.Where(e => !string.IsNullOrEmpty(e.Error)).GroupBy(e => (e.Title, Error: e.Error!))
                     .OrderByDescending(g => g.Count()))
            a.Errors.Add(new ErrorGroup(g.Key.Title, g.Key.Error, g.Count(), g.Min(e => e.At), g.Max(e => e.At),
                g.OrderByDescending(e => e.At).First().Lines.Take(SampleLines).ToList()));

        // 끝나지 않은 실행 — "시작" 줄만 있고 같은 RunId 의 끝 줄이 없다 (창·명령이 멎었다).
        var ended = ends.Where(e => e.RunId.Length > 0).Select(e => e.RunId).ToHashSet();
        // A run is unfinished when its start line has a RunId that no end line shares. Empty
        // RunIds are skipped on both sides because they cannot be matched.
        foreach (var s in events.Where(e => e.Result == RunJournal.Started && e.RunId.Length > 0 && !ended.Contains(e.RunId)))
            a.Unfinished.Add(new Unfinished(s.Title, s.At, s.Mode, s.Lines));

        // Recent holds the RecentMax newest end lines, newest first.
        a.Recent.AddRange(ends.OrderByDescending(e => e.At).Take(RecentMax));

        // 조치 장부 — 문제 항목별로 어떤 방법이 얼마나 들었는지.
        var ledger = RemedyLedger.Load(logDir);
        // Ledger items are sorted by key with ordinal comparison, so Items and Methods come out in
        // the same order on every run.
        foreach (var (item, entry) in ledger.Items.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Each item adds one row per method it tried, plus one summary row below with its last
            // method, not-done count and snooze time.
            foreach (var (method, st) in entry.Methods)
                a.Methods.Add(new MethodRow(item, method, st.Tries, st.Success, st.Error, st.NoEffect));
            a.Items.Add(new ItemRow(item, entry.Method, entry.NotDoneTotal, entry.Impossible, entry.SnoozeUntil));
        }
        var (success, error, noEffect, notDone, impossible) = ledger.Totals();
        // The assignment is positional. Totals() returns (success, error, noEffect, notDone,
        // impossible), while Html reads Totals as (Ok, No, Impossible, Wait, Err). The variables
        // are therefore placed in that order, and swapping them would mislabel the report.
        a.Totals = (success, noEffect, impossible, notDone, error);

        // 지금 조치 세션 — 무엇을 했고 무엇이 남았는지.
        if (Remedy.Load(Path.Combine(logDir, "조치세션_현재.json")) is { } session)
        {
            // The session fields are filled only when the current-session file loads. Otherwise
            // they keep their defaults, which Html shows as "none".
            a.SessionId = session.Id;
            a.SessionConclusion = Remedy.Conclusion(session);
            var (done, notDoneList, howTo) = Remedy.Final(session);
            a.Done.AddRange(done);
            a.NotDone.AddRange(notDoneList);
            a.HowTo.AddRange(howTo);
        }

        // 변경 기록에서 실패한 변경 — 내용별로.
        foreach (var g in SimpleCsv.Read(Path.Combine(logDir, "change_log.csv"))
                     .Where(r => r.Length >= 4 && r[3].StartsWith("실패", StringComparison.Ordinal))
                     .Select(r => (At: DateTime.TryParseExact(r[0], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : (DateTime?)null, Task: r[2], Result: r[3]))
                     .Where(x => x.At is { } t && t >= a.From && t <= now)
                     .GroupBy(x => x.Task).OrderByDescending(g => g.Count()))
        {
            // Rows are kept only when they have at least 4 columns, column 3 starts with the
            // failure word, and column 0 parses exactly as "yyyy-MM-dd HH:mm:ss" inside the
            // window. Rows are grouped by the task in column 2. The newest row in each group
            // supplies the result shown.
            var last = g.OrderByDescending(x => x.At).First();
            // At cannot be null here, because rows whose time did not parse were filtered out
            // above.
            a.ChangeFails.Add(new ChangeFail(g.Key, last.Result, g.Count(), last.At!.Value));
        }

        // 간편 모드 마지막 결과 — 단계별 표시.
        if (OneClickStore.Load(Path.Combine(logDir, "간편_최근결과.json")) is { } oc && oc.EndedUtc.ToLocalTime() >= a.From)
        {
            // The one-click result is shown only if it ended inside the window; the comparison is
            // made in local time. The first line is its end time and conclusion, followed by one
            // line per step.
            a.OneClick.Add($"{oc.EndedUtc.ToLocalTime():yyyy-MM-dd HH:mm} · {OneClickFlow.Conclusion(oc)}");
            // Each step line is its mark, then its name, then ": note" only when the note is not
            // empty.
            a.OneClick.AddRange(oc.Steps.Select(x => $"{OneClickFlow.Mark(x.State)} {OneClickFlow.Name(x.Step)}{(x.Note.Length > 0 ? ": " + x.Note : "")}"));
        }

        // Suggest must run after every list above is filled, because it reads Funcs, Methods,
        // ChangeFails, Loops, Items and Unfinished.
        Suggest(a);
        return a;
    }

    /// <summary>끝 줄의 결과 분류 — 오류 문장이 있으면 오류, 모르는 결과 문구는 완료로 센다.</summary>
    private static string Kind(RunEvent e) =>
        !string.IsNullOrEmpty(e.Error) || e.Result == RunJournal.Failed ? RunJournal.Failed
        : e.Result is RunJournal.Stopped or RunJournal.Locked ? e.Result
        : RunJournal.Done;

    /// <summary>
    /// 개선 제안 — "주의"(고장·실패가 반복), "개선"(헛돌거나 막힌 기능), "참고"(알아 둘 것). 주의가 먼저.
    /// </summary>
    private static void Suggest(Analysis a)
    {
        // Thresholds are fixed here, apart from RemedyLedger.SnoozeAfter.
        var s = new List<Suggestion>();
        // A function is flagged when it has at least 3 errors, or errors in at least half its
        // runs. For example, 2 errors in 4 runs gives 2*2 = 4 ≥ 4 and is flagged, while 2 errors
        // in 5 runs is not.
        foreach (var f in a.Funcs.Where(f => f.Errors > 0 && (f.Errors >= 3 || f.Errors * 2 >= f.Runs)))
            s.Add(new("주의", f.Title, $"{f.Runs}번 중 {f.Errors}번 실행 오류 — 오류 묶음의 문장과 과정 줄을 확인하세요"));
        // A method is flagged after at least 2 tries with zero successes, whatever the mix of
        // failures and no-effect results.
        foreach (var m in a.Methods.Where(m => m.Tries >= 2 && m.Success == 0))
            s.Add(new("주의", m.Item, $"'{m.Method}'을(를) {m.Tries}번 했지만 해결되지 않음 (실패 {m.Error} · 효과 없음 {m.NoEffect}) — 다른 방법을 먼저 안내하세요"));
        foreach (var c in a.ChangeFails.Where(c => c.Count >= 2))
            s.Add(new("주의", "변경", $"'{c.Task}' 변경이 {c.Count}번 실패 (마지막: {c.Result})"));
        foreach (var l in a.Loops)
            s.Add(new("개선", l.Title, $"{l.From:MM-dd HH:mm}~{l.To:HH:mm} 동안 {l.Runs}번 연달아 실행했지만 {l.NoChange}번은 바뀐 것이 없음 — 다시 눌러도 안 되는 이유를 화면에 알려 주세요"));
        foreach (var f in a.Funcs.Where(f => f.Locked >= 2))
            s.Add(new("개선", f.Title, $"잠긴 기능을 {f.Locked}번 다시 요청 — 왜 잠겼는지와 여는 방법을 더 잘 보이게 하세요"));
        // An item is flagged when its not-done count reaches the ledger's snooze threshold.
        foreach (var i in a.Items.Where(i => i.NotDone >= RemedyLedger.SnoozeAfter))
            s.Add(new("개선", i.Item, $"문제를 알렸지만 {i.NotDone}번 조치하지 않음 — 사용자가 할 수 있는 안내인지 확인하세요"));
        foreach (var u in a.Unfinished)
            s.Add(new("참고", u.Title, $"{u.At:MM-dd HH:mm}에 시작하고 끝 기록이 없음 (창을 닫았거나 멈춤)"));
        // When no rule fires, a single "note" row keeps the suggestion table from ever being
        // empty.
        if (s.Count == 0) s.Add(new("참고", "전체", "이 기간에 반복 오류·헛도는 기능이 없습니다"));
        // OrderBy is stable, so rows of the same level keep the order they were added in. Any
        // level other than the two named ones sorts last.
        a.Suggestions.AddRange(s.OrderBy(x => x.Level switch { "주의" => 0, "개선" => 1, _ => 2 }));
    }

    /// <summary>
    /// IncludeFields lets field-based members serialize. Relaxed escaping writes Korean text as it
    /// is, which suits a file meant to be read, not embedded in HTML.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        IncludeFields = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// 보고서(HTML)와 개선 자료(JSON, 개발·지원 담당에게 보낼 것)를 보고서 폴더에 쓰고 두 경로를 돌려준다.
    /// 이름은 분 단위라 같은 분에 두 번 만들면 덮어쓴다.
    /// </summary>
    public static (string Report, string Json) Save(Analysis a, string reportDir, string machine, string version, DateTime now)
    {
        Directory.CreateDirectory(reportDir);
        // The minute-precision stem uses the invariant culture, so the digits in the file name do
        // not depend on the machine's locale.
        var stem = Path.Combine(reportDir, "실행분석_" + now.ToString("yyyyMMdd_HHmm", CultureInfo.InvariantCulture));
        var report = stem + ".html";
        var json = stem + ".json";
        // The HTML file is written with a UTF-8 BOM; the JSON file below is written without one.
        File.WriteAllText(report, Html(a, machine, version, now), new UTF8Encoding(true));
        // The analysis is wrapped with the machine name, version and creation time so the JSON
        // file can be read on its own.
        File.WriteAllText(json, JsonSerializer.Serialize(new { Machine = machine, Version = version, Made = now, Analysis = a }, Json), new UTF8Encoding(false));
        return (report, json);
    }

    private static string Html(Analysis a, string machine, string version, DateTime now)
    {
        // Every machine-, user- or log-derived string passes through E (HtmlEncode) before it
        // reaches the markup, including table headers and cells.
        static string E(string t) => WebUtility.HtmlEncode(t);
        var sb = new StringBuilder();
        // A table with no rows prints its heading and "none" in place of an empty table. The rows
        // are materialized once so they can be counted and then written.
        void Table(string title, string[] head, IEnumerable<string[]> rows)
        {
            var list = rows.ToList();
            sb.Append("<h2>").Append(E(title)).Append("</h2>");
            if (list.Count == 0) { sb.Append("<p class=sub>없음</p>"); return; }
            sb.Append("<table><tr>").Append(string.Concat(head.Select(h => "<th>" + E(h) + "</th>"))).Append("</tr>");
            foreach (var r in list) sb.Append("<tr>").Append(string.Concat(r.Select(c => "<td>" + E(c) + "</td>"))).Append("</tr>");
            sb.Append("</table>");
        }
        // N gives at most one decimal with the invariant culture. For example, 12.0 becomes "12"
        // and 4.5 stays "4.5".
        static string N(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        // T omits the year, so report times show only month, day and minute.
        static string T(DateTime t) => t.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture);

        sb.Append("<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><title>실행·조치 분석</title><style>")
          .Append("body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1b2a3a}table{border-collapse:collapse;width:100%;font-size:13px;margin-bottom:8px}")
          .Append("th,td{border-bottom:1px solid #dde3ea;padding:6px 8px;text-align:left;vertical-align:top}th{background:#f3f6f9}h2{font-size:16px;margin-top:22px}.sub{color:#667;font-size:12px}")
          .Append("</style></head><body>")
          .Append($"<h1>실행·조치 분석</h1><p class=sub>{E(machine)} · {a.From:yyyy-MM-dd} ~ {a.To:yyyy-MM-dd HH:mm} · 만든 때 {now:yyyy-MM-dd HH:mm} · Zennerix {E(version)} · 읽기만 해서 만든 보고서입니다</p>")
          .Append($"<p>실행 기록 {a.Events}건 · 기능 {a.Funcs.Count}개 · 실행 오류 {a.Funcs.Sum(f => f.Errors)}건 · 반복 루프 {a.Loops.Count}건 · ")
          .Append($"조치 결과 해결 {a.Totals.Ok} · 효과 없음 {a.Totals.No} · 조치 불가 {a.Totals.Impossible} · 미조치 {a.Totals.Wait} · 실행 실패 {a.Totals.Err}</p>");
        // Suggestions come first because they are already ranked by level in Suggest.
        Table("개선 제안", ["단계", "어디", "내용"], a.Suggestions.Select(x => new[] { x.Level, x.Area, x.Text }));
        Table("기능별 실행", ["기능", "실행", "완료", "오류", "취소", "잠김", "바뀐 것 없음", "모의", "평균 초", "마지막"],
            a.Funcs.Select(f => new[] { f.Title, $"{f.Runs}", $"{f.Ok}", $"{f.Errors}", $"{f.Stopped}", $"{f.Locked}", $"{f.NoChange}", $"{f.Dry}", N(f.AvgSec), T(f.Last) }));
        Table("반복 루프", ["기능", "처음", "마지막", "실행", "바뀐 것 없음"],
            a.Loops.Select(l => new[] { l.Title, T(l.From), T(l.To), $"{l.Runs}", $"{l.NoChange}" }));
        Table("실행 오류", ["기능", "오류", "횟수", "처음", "마지막", "과정 줄"],
            a.Errors.Select(x => new[] { x.Title, x.Error, $"{x.Count}", T(x.First), T(x.Last), string.Join(" / ", x.Sample) }));
        Table("조치 방법별 결과", ["문제", "방법", "시도", "해결", "실패", "효과 없음"],
            a.Methods.Select(m => new[] { m.Item, m.Method, $"{m.Tries}", $"{m.Success}", $"{m.Error}", $"{m.NoEffect}" }));
        Table("문제별 상태", ["문제", "마지막 방법", "미조치", "조치 불가", "보류"],
            a.Items.Select(i => new[] { i.Item, i.LastMethod, $"{i.NotDone}", $"{i.Impossible}", i.Snooze is { } sn ? T(sn) : "" }));
        // An empty SessionId is shown as "none". Otherwise the done, not-done and how-to lists are
        // each joined with " · " and encoded.
        sb.Append("<h2>지금 조치 세션</h2>").Append(a.SessionId.Length == 0 ? "<p class=sub>없음</p>"
            : $"<p>{E(a.SessionId)} — {E(a.SessionConclusion)}</p><p>조치: {E(string.Join(" · ", a.Done))}</p><p>미조치: {E(string.Join(" · ", a.NotDone))}</p><p>해결 방법: {E(string.Join(" · ", a.HowTo))}</p>");
        Table("실패한 변경", ["내용", "마지막 결과", "횟수", "마지막"], a.ChangeFails.Select(c => new[] { c.Task, c.Result, $"{c.Count}", T(c.Last) }));
        Table("끝나지 않은 실행", ["기능", "시작", "방식"], a.Unfinished.Select(u => new[] { u.Title, T(u.At), u.Mode }));
        // Each one-click line is encoded on its own and then joined with <br>, so the break tags
        // are not escaped.
        sb.Append("<h2>간편 모드 마지막 결과</h2>").Append(a.OneClick.Count == 0 ? "<p class=sub>없음</p>"
            : "<p>" + string.Join("<br>", a.OneClick.Select(E)) + "</p>");
        // Dry runs get a marker after their result, and a null error is shown as an empty cell.
        Table("최근 실행", ["시각", "어디서", "기능", "결과", "초", "오류"],
            a.Recent.Select(e => new[] { T(e.At), e.Source, e.Title, e.Result + (e.Dry ? " (모의)" : ""), N(e.Seconds), e.Error ?? "" }));
        return sb.Append("</body></html>").ToString();
    }
}
