using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Zennerix.Core.Changes;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Results;
using Zennerix.Core.Symptoms;

namespace Zennerix.Core.Remediation;

/// <summary>
/// '해결을 잇기' 세션의 흐름: 점검 결과로 세션을 만들고(Create),
/// 자동·직접 조치를 기록하고(ApplyAutoResults · MarkUserDone · MarkFailed), 다시 점검으로 판정한 뒤(Verify),
/// 안 된 항목은 같은 방법을 되풀이하지 않고 다음 방법으로 넘긴다(Advance).
/// 조치만 하고 다시 점검하지 않은 항목은 해결로 보지 않는다 (허위성공 방지).
/// </summary>
public static class Remedy
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>"블루스크린 (30일)" 처럼 기간 안의 기록을 세는 항목 — 조치해도 기록이 기간을 지나야 사라진다.</summary>
    private static readonly Regex HistoryItem = new(@"\(\d+일\)$", RegexOptions.CultureInvariant);

    // ---------------- 세션 만들기 · 파일 ----------------

    /// <summary>
    /// 점검 결과의 위험·주의 항목마다 한 줄 (나쁜 것부터, 같은 키는 한 번). 자동 수정이 있으면
    /// 장부에서 아직 실패하지 않은 방법 중 점수가 높은 것(MethodLadder), 없으면 조치 지식의 안내를 따른다.
    /// 소프트웨어로 못 고치는 하드웨어 항목과, 두 번 연속 조치하지 않아 보류된 항목은 '조치 없음'이다.
    /// </summary>
    public static RemedySession Create(ResultSet results, string systemLetter, DateTime now, string machine, RemedyLedger ledger)
    {
        var s = new RemedySession
        {
            Id = "R" + now.ToString("yyyyMMdd-HHmmss"), Created = now, Machine = machine,
            ScoreBefore = results.Score, DangerBefore = results.Count(Status.Danger), WarnBefore = results.Count(Status.Warn),
        };
        foreach (var r in results.Sorted().Where(r => r.Status.IsIssue()).GroupBy(r => r.Key).Select(g => g.First()))
        {
            var kbs = KnowledgeBase.ForCheck(r.Area, r.Item).ToList();
            var kb = kbs.FirstOrDefault(e => !e.Benign) ?? kbs.FirstOrDefault();
            var fix = MethodLadder.NextAuto(r.Key, kb?.Id, FixPlanBuilder.MapToFix(r, systemLetter), ledger);
            // 설정 화면 주소는 증상 원인 카탈로그에서 이 점검 항목을 근거로 쓰는 첫 원인의 것.
            var cause = SymptomCatalog.Causes.Values.FirstOrDefault(c => c.Uri is not null && c.Checks.Any(p => KnowledgeBase.Wildcard(p, r.Key)));
            var i = new RemedyItem
            {
                Key = r.Key, Before = r.Status, Area = r.Area, Item = r.Item, BeforeValue = r.Value,
                Kind = fix is null ? RemedyKind.User : RemedyKind.Auto, Fix = fix,
                FixTitle = fix is FixKey k ? FixCatalog.All[k].Title : "",
                KbId = kb?.Id ?? "", KbTitle = kb?.Title ?? "", Summary = kb?.Summary ?? "",
                Steps = kb is not null ? kb.Steps.Select(x => x.Text).ToList() : r.Action.Length > 0 ? [r.Action] : [],
                SettingsUri = cause?.Uri ?? "", SettingsLabel = cause?.UriLabel ?? "",
            };
            if (Escalation.HardwareReason(r.Key) is { } hw)
                NoFix(i, "조치 불가 — " + hw);
            else if (ledger.Items.TryGetValue(r.Key, out var e) && ledger.Snoozed(r.Key, now))
                NoFix(i, $"보류 — {RemedyLedger.SnoozeAfter}번 연속 조치하지 않아 {e.SnoozeUntil:MM-dd HH:mm}까지 다시 묻지 않습니다. 조치하면 보류가 풀립니다.");
            s.Items.Add(i);
        }
        return s;

        static void NoFix(RemedyItem i, string why)
        {
            i.NoFix = true;
            i.NoFixReason = why;
            i.Kind = RemedyKind.User;
            i.Fix = null;
            i.FixTitle = "";
        }
    }

    /// <summary>파일이 없거나 읽을 수 없으면 null.</summary>
    public static RemedySession? Load(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<RemedySession>(File.ReadAllText(file), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// 세션을 저장하고 같은 폴더의 조치 장부에 합친다. 장부는 같은 세션을 여러 번 합쳐도 다시 세지 않으므로
    /// 저장할 때마다 합쳐 둔다 — 다음 세션의 방법 고르기(MethodLadder)와 보류가 이 장부를 본다.
    /// </summary>
    public static void Save(string file, RemedySession s)
    {
        var d = Path.GetDirectoryName(file);
        var dir = string.IsNullOrEmpty(d) ? "." : d!;
        Directory.CreateDirectory(dir);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s, Json));
        File.Move(tmp, file, overwrite: true);
        var ledger = RemedyLedger.Load(dir);
        if (ledger.Absorb(s)) ledger.Save(dir);
    }

    // ---------------- 조치 기록 ----------------

    /// <summary>
    /// 실행한 수정 계획의 결과를 같은 수정을 가진 자동 항목에 적는다. 돌려주는 값 = 반영한 문제 수.
    /// 모의 실행·건너뜀은 시도로만 남기고 상태는 그대로 둔다 — 실제로 바뀐 것이 없으니 다음에 다시 할 수 있다.
    /// </summary>
    public static int ApplyAutoResults(RemedySession s, FixPlan plan, DateTime now, string by)
    {
        int n = 0;
        foreach (var p in plan.Items.Where(p => p.Status is not ("대기" or "승인 안 함")))
        {
            string method = "fix:" + p.Key;
            bool failed = p.Status.StartsWith("실패", StringComparison.Ordinal) || p.Status.StartsWith("일부 실패", StringComparison.Ordinal);
            foreach (var i in s.Items.Where(i => i.Kind == RemedyKind.Auto && i.Fix == p.Key && FollowUp.IsTodo(i)))
            {
                var a = new RemedyAttempt { At = now, Method = method, Title = p.Title, By = by, Note = p.Reason, Result = p.Status };
                i.Attempts.Add(a);
                n++;
                if (!Ran(a)) continue;
                i.State = failed ? RemedyState.AutoFailed : RemedyState.AutoDone;
                i.ActedAt = now;
                i.ActedBy = by;
                i.ActionNote = $"{p.Title}: {p.Status}";
                i.UsedMethod = method;
            }
        }
        return n;
    }

    /// <summary>이 세션에서 실제로 실행한 방법들("fix:키", "helper:종류", "manual") — 같은 조치를 다시 실행하지 않는 데 쓴다.</summary>
    public static HashSet<string> Executed(RemedySession s)
        => s.Items.SelectMany(i => i.Attempts).Where(Ran).Select(a => a.Method).ToHashSet(StringComparer.Ordinal);

    /// <summary>모의 실행과 건너뜀은 실행한 것이 아니다.</summary>
    private static bool Ran(RemedyAttempt a)
        => !a.Result.EndsWith("(모의)", StringComparison.Ordinal) && !a.Result.StartsWith("건너뜀", StringComparison.Ordinal);

    /// <summary>방법을 실행했지만 하지 못한 항목 (예: 설정 도우미 실패).</summary>
    public static void MarkFailed(RemedySession s, string key, string method, string note, DateTime now, string by)
        => Mark(s, key, method, note, now, by, "실패", RemedyState.AutoFailed);

    /// <summary>사람(또는 설정 도우미)이 조치했다고 표시 — 해결 여부는 다시 점검에서 판정한다.</summary>
    public static void MarkUserDone(RemedySession s, string key, string note, DateTime now, string by, string source = "manual")
        => Mark(s, key, source, note, now, by, "완료", RemedyState.UserDone);

    private static void Mark(RemedySession s, string key, string method, string note, DateTime now, string by, string result, RemedyState state)
    {
        var i = s.Items.FirstOrDefault(x => x.Key == key);
        if (i is null) return;
        i.Attempts.Add(new RemedyAttempt { At = now, Method = method, Title = MethodName(method), By = by, Note = note, Result = result });
        i.State = state;
        i.ActedAt = now;
        i.ActedBy = by;
        i.ActionNote = note;
        i.UsedMethod = method;
    }

    /// <summary>실행해서 잠긴 조치인가 — 잠금은 다시 점검(Verify)에서 풀린다.</summary>
    public static bool Locked(RemedySession? s, string gate)
        => s is not null && s.Runs.TryGetValue(gate, out int n) && n > 0;

    /// <summary>잠긴 버튼의 도움말.</summary>
    public static string LockedText(string buttonText)
        => $"'{buttonText.Replace(" — 실행함 (다시 점검 후)", "")}'은(는) 이미 실행했습니다. 같은 조치를 반복하지 않습니다 — "
           + "[다시 점검해서 결과 확인]을 하면 결과에 따라 다시 쓸 수 있습니다.";

    // ---------------- 다시 점검 · 다음 방법 ----------------

    /// <summary>
    /// 다시 점검 결과로 항목마다 판정한다: 정상(또는 결과에서 사라짐)이면 해결, 조치했는데 그대로면 남음,
    /// 기간 기록 항목은 기록이 기간을 지날 때까지 기다림. 조치하지 않은 줄과 실행 실패는 상태를 그대로 둔다.
    /// 세션에 없던 문제는 새 항목으로 따로 적는다.
    /// </summary>
    public static void Verify(RemedySession s, ResultSet results, DateTime now)
    {
        var byKey = results.Items.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.Last());
        s.VerifiedAt = now;
        s.ScoreAfter = results.Score;
        s.DangerAfter = results.Count(Status.Danger);
        s.WarnAfter = results.Count(Status.Warn);
        s.NoChange.Clear();
        foreach (var i in s.Items)
        {
            if (byKey.TryGetValue(i.Key, out var r))
            {
                i.After = r.Status;
                i.AfterValue = r.Value;
            }
            else
            {
                i.After = Status.Ok;
                i.AfterValue = "다시 점검 결과에 나타나지 않음";
            }
            if (!i.After.Value.IsIssue())
            {
                i.State = RemedyState.Resolved;
                continue;
            }
            if (i.ActedAt is not null && i.AfterValue == i.BeforeValue) s.NoChange.Add(i.Item);
            if (i.State is RemedyState.AutoDone or RemedyState.UserDone)
                i.State = IsHistoryItem(i.Item) ? RemedyState.HistoryPending : RemedyState.Remaining;
        }
        var keys = s.Items.Select(i => i.Key).ToHashSet(StringComparer.Ordinal);
        s.NewIssues = results.Sorted().Where(r => r.Status.IsIssue() && !keys.Contains(r.Key))
            .Select(r => new[] { StatusText.Korean(r.Status), r.Area, r.Item, r.Value }).ToList();
        s.Runs.Clear();
    }

    /// <summary>
    /// 조치했는데 안 된 항목(실행 실패·남음)을 다음 방법으로 넘긴다. 장부에서 실패한 방법과 이 세션에서
    /// 이미 실행한 방법은 다시 고르지 않는다. 남은 자동 수정이 없으면 직접 조치 안내로 바꾸고
    /// 에스컬레이션 안내를 앞에 붙인다. 다시 시작해야 결과가 보이는 방법은 BootJudgeAfter 동안 기다린다.
    /// 돌려주는 값 = 화면에 보일 안내 줄.
    /// </summary>
    public static List<string> Advance(RemedySession s, RemedyLedger ledger, DateTime now)
    {
        ledger.Absorb(s);
        var executed = Executed(s);
        var steps = new List<string>();
        foreach (var i in s.Items.Where(i => !i.NoFix && i.ActedAt is not null
                     && i.State is RemedyState.AutoFailed or RemedyState.Remaining))
        {
            string method = RemedyLedger.MethodOf(i);
            // 다시 시작해야 결과가 보이는 방법은 장부와 같이 BootJudgeAfter 가 지나기 전에는 넘기지 않는다.
            if (i.State == RemedyState.Remaining && RemedyLedger.NeedsBootMethod(method, i.Key)
                && now - i.ActedAt < RemedyLedger.BootJudgeAfter) continue;
            string was = MethodName(method);
            var next = MethodLadder.NextAuto(i.Key, i.KbId.Length > 0 ? i.KbId : null, null, ledger);
            if (next is FixKey k && !executed.Contains("fix:" + k))
            {
                i.Kind = RemedyKind.Auto;
                i.Fix = k;
                i.FixTitle = FixCatalog.All[k].Title;
                steps.Add($"{i.Item}: '{was}' 효과 없음 → 다음 자동 조치 '{i.FixTitle}'");
            }
            else
            {
                if (i.Fix is FixKey f)
                    i.Steps = Escalation.Next(f, i.Key).Lines.Concat(i.Steps).Distinct().ToList();
                i.Kind = RemedyKind.User;
                i.Fix = null;
                i.FixTitle = "";
                steps.Add($"{i.Item}: '{was}' 효과 없음 → 남은 자동 조치가 없어 직접 조치 안내");
            }
            i.State = RemedyState.Open;
            i.ActedAt = null;
            i.ActedBy = "";
            i.ActionNote = "";
            i.UsedMethod = "";
        }
        return steps;
    }

    // ---------------- 글 ----------------

    /// <summary>기간 안의 기록을 세는 점검 항목인가 ("… (30일)").</summary>
    public static bool IsHistoryItem(string item) => HistoryItem.IsMatch(item);

    public static bool IsNoAction(RemedyItem i) => i.NoFix;

    public static string NoActionText(RemedyItem i)
        => i.NoFixReason.Length > 0 ? i.NoFixReason : "Zennerix 가 할 수 있는 조치가 없습니다.";

    public static string StateText(RemedyState st) => st switch
    {
        RemedyState.Open => "할 일",
        RemedyState.AutoDone => "자동 조치함 (확인 전)",
        RemedyState.AutoFailed => "자동 조치 실패",
        RemedyState.UserDone => "직접 조치함 (확인 전)",
        RemedyState.Resolved => "해결됨",
        RemedyState.Remaining => "그대로 (다음 방법)",
        _ => "기록 기간 대기",
    };

    /// <summary>조치 방법 묶음 이름 — helper 면 설정 도우미가 함께 붙는다.</summary>
    public static string GroupText(RemedyItem i, bool helper)
        => IsNoAction(i) ? "조치 없음"
         : i.Kind == RemedyKind.Auto ? (helper ? "자동 조치 + 설정 도우미" : "자동 조치")
         : helper ? "설정 도우미" : "직접 조치";

    /// <summary>방법 키의 화면 이름.</summary>
    public static string MethodName(string method)
        => method == "manual" ? "직접 조치"
         : method.StartsWith("fix:", StringComparison.Ordinal) && Enum.TryParse<FixKey>(method[4..], out var k)
           && FixCatalog.All.TryGetValue(k, out var fi) ? fi.Title
         : method.StartsWith("helper:", StringComparison.Ordinal) ? "설정 도우미: " + SettingHelper.KindTitle(method[7..])
         : method;

    /// <summary>방법별 건수 한 줄.</summary>
    public static string MethodCounts(RemedySession s)
        => $"자동 조치 {s.AutoCount}건 · 설정 도우미 {s.Items.Count(i => i.Kind == RemedyKind.User && i.Helper && !i.NoFix)}건 · "
           + $"직접 조치 {s.Items.Count(i => i.Kind == RemedyKind.User && !i.Helper && !i.NoFix)}건 · 조치 없음 {s.Items.Count(i => i.NoFix)}건";

    /// <summary>세션 결론 한 줄 — 다시 점검 전에는 할 일, 뒤에는 전·후 점수와 해결 건수.</summary>
    public static string Conclusion(RemedySession s)
    {
        if (s.Items.Count == 0) return $"문제 없음 (점수 {s.ScoreBefore})";
        if (s.ScoreAfter is not int after)
            return $"문제 {s.Items.Count}건 (위험 {s.DangerBefore} · 주의 {s.WarnBefore}) — {MethodCounts(s)}";
        int left = s.Items.Count(i => i.State is not (RemedyState.Resolved or RemedyState.HistoryPending));
        int waiting = s.Items.Count(i => i.State == RemedyState.HistoryPending);
        return $"점수 {s.ScoreBefore} → {after} · 해결 {s.ResolvedCount}/{s.Items.Count}건"
               + (waiting > 0 ? $" · 기록 기간 대기 {waiting}건" : "")
               + (left > 0 ? $" · 남은 문제 {left}건" : " · 남은 문제 없음");
    }

    /// <summary>
    /// 결과 정리: 한 일(자동·직접 조치, 해결·기록 대기 포함), 아직 안 된 일, 남은 것의 해결 방법.
    /// </summary>
    public static (List<string> Done, List<string> NotDone, List<string> Solutions) Final(RemedySession s)
    {
        var done = new List<string>();
        var notDone = new List<string>();
        var solutions = new List<string>();
        foreach (var i in s.Items)
        {
            string head = $"[{StatusText.Korean(i.Before)}] {i.Item}";
            string after = i.After is Status a ? $" · 지금 [{StatusText.Korean(a)}] {i.AfterValue}" : "";
            if (FollowUp.IsDone(i) || i.State == RemedyState.HistoryPending)
            {
                string how = i.ActionNote.Length > 0 ? i.ActionNote : GroupText(i, i.Helper);
                done.Add($"{head} — {how} → {StateText(i.State)}{after}");
                continue;
            }
            string tried = string.Join(", ", i.Attempts.Where(Ran).Select(x => x.Title).Distinct());
            notDone.Add($"{head} — {(IsNoAction(i) ? "조치 없음" : StateText(i.State))}{(tried.Length > 0 ? " (시도: " + tried + ")" : "")}{after}");
            if (IsNoAction(i))
                solutions.Add($"{i.Item}: {NoActionText(i)}");
            else if (i.Kind == RemedyKind.Auto)
                solutions.Add($"{i.Item}: 자동 조치 '{i.FixTitle}'");
            else if (i.Steps.Count > 0)
                solutions.Add($"{i.Item}: " + string.Join(" → ", i.Steps));
        }
        return (done, notDone, solutions);
    }

    /// <summary>서버·원격 보고용 요약.</summary>
    public static RemedySummary Summarize(RemedySession s)
        => new(s.Id, s.Created, s.VerifiedAt, s.ScoreBefore, s.ScoreAfter, s.DangerBefore, s.DangerAfter,
            s.WarnBefore, s.WarnAfter, s.Items.Count, s.ResolvedCount, s.AutoCount, s.UserCount, Conclusion(s),
            s.Items.Select(i => new RemedyLine(i.Key, StatusText.Korean(i.Before), i.BeforeValue, GroupText(i, i.Helper),
                StateText(i.State), i.ActionNote, i.After is Status a ? $"[{StatusText.Korean(a)}] {i.AfterValue}" : "")).ToList());

    /// <summary>조치 결과 보고서 (조치 전·후) — 인터넷 없이 파일 하나로 열린다.</summary>
    public static string ReportHtml(RemedySession s, string version)
    {
        var rows = new StringBuilder();
        foreach (var i in s.Items)
        {
            string tried = string.Join("<br>", i.Attempts.Select(a =>
                $"{a.At:MM-dd HH:mm} {Enc(a.Title.Length > 0 ? a.Title : MethodName(a.Method))} — {Enc(a.Result)} ({Enc(a.By)})"));
            string after = i.After is Status a2 ? $"<span class='badge {Row(a2)}'>{Enc(StatusText.Korean(a2))}</span> {Enc(i.AfterValue)}" : "<span class='muted'>다시 점검 전</span>";
            rows.Append($"<tr><td><span class='badge {Row(i.Before)}'>{Enc(StatusText.Korean(i.Before))}</span> {Enc(i.Item)}<br><span class='muted'>{Enc(i.BeforeValue)}</span></td>"
                + $"<td>{Enc(GroupText(i, i.Helper))}{(IsNoAction(i) ? "<br><span class='muted'>" + Enc(NoActionText(i)) + "</span>" : "")}</td>"
                + $"<td>{(tried.Length > 0 ? tried : "<span class='muted'>없음</span>")}</td>"
                + $"<td>{Enc(i.UsedMethod.Length > 0 ? MethodName(i.UsedMethod) : "")}</td>"
                + $"<td>{Enc(StateText(i.State))}</td><td>{after}</td></tr>\n");
        }
        var (done, notDone, solutions) = Final(s);
        string list(List<string> l, string none) => l.Count == 0 ? $"<p class='muted'>{none}</p>"
            : "<ul>" + string.Concat(l.Select(x => "<li>" + Enc(x) + "</li>")) + "</ul>";
        string newIssues = s.NewIssues.Count == 0 ? ""
            : "<h2>다시 점검에서 새로 보인 문제</h2><ul>" + string.Concat(s.NewIssues.Select(x => "<li>" + Enc(string.Join(" · ", x)) + "</li>")) + "</ul>"
              + "<p class='muted'>새로 점검을 시작하면 조치 대상이 됩니다.</p>";
        string noChange = s.NoChange.Count == 0 ? ""
            : $"<p class='muted'>조치 뒤에도 값이 같은 항목: {Enc(string.Join(", ", s.NoChange))}</p>";
        string score = s.ScoreAfter is int sa ? $"{s.ScoreBefore} → {sa}" : $"{s.ScoreBefore} (다시 점검 전)";
        string counts = s.ScoreAfter is null ? $"위험 {s.DangerBefore} · 주의 {s.WarnBefore}"
            : $"위험 {s.DangerBefore} → {s.DangerAfter} · 주의 {s.WarnBefore} → {s.WarnAfter}";
        string verified = s.VerifiedAt is DateTime v ? v.ToString("yyyy-MM-dd HH:mm") : "아직 안 함";
        return
$"<!DOCTYPE html>\n<html lang=\"ko\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
$"<title>Zennerix 조치 결과 보고서 {Enc(s.Id)}</title>\n" +
$"<style>\n" +
$" body{{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1f2328;background:#fafafa}}\n" +
$" h1{{font-size:22px;margin:0 0 4px}} .sub{{color:#666;margin:0 0 16px}} h2{{font-size:17px;margin:22px 0 8px}}\n" +
$" .sum{{display:flex;gap:12px;flex-wrap:wrap}} .sum div{{padding:10px 16px;border-radius:8px;background:#fff;border:1px solid #ddd;font-weight:600}}\n" +
$" table{{border-collapse:collapse;width:100%;background:#fff;font-size:14px}}\n" +
$" th,td{{border:1px solid #e1e1e1;padding:8px;text-align:left;vertical-align:top}} th{{background:#f0f3f6}}\n" +
$" .badge{{display:inline-block;min-width:36px;text-align:center;padding:2px 6px;border-radius:4px;font-weight:600}}\n" +
$" .badge.danger{{background:#fde2e1;color:#c62828}} .badge.warn{{background:#fff1d6;color:#b26a00}}\n" +
$" .badge.ok{{background:#e3f4e4;color:#2e7d32}} .badge.info{{background:#eceff1;color:#546e7a}}\n" +
$" .muted{{color:#666;font-size:13px}} .foot{{color:#888;font-size:12px;margin-top:12px}}\n" +
$"</style></head><body>\n" +
$"<h1>Zennerix 조치 결과 보고서</h1>\n" +
$"<p class=\"sub\">{Enc(s.Machine)} · 점검 {s.Created:yyyy-MM-dd HH:mm} · 다시 점검 {Enc(verified)} · Zennerix {Enc(version)}</p>\n" +
$"<div class=\"sum\"><div>점수 {Enc(score)}</div><div>{Enc(counts)}</div><div>해결 {s.ResolvedCount}/{s.Items.Count}건</div></div>\n" +
$"<p>{Enc(Conclusion(s))}</p>\n" +
$"<h2>조치 {done.Count}건</h2>{list(done, "없음")}\n" +
$"<h2>미조치 {notDone.Count}건</h2>{list(notDone, "남은 문제 없음")}\n" +
(solutions.Count > 0 ? $"<h2>해결 방법</h2>{list(solutions, "")}\n" : "") +
$"{newIssues}{noChange}\n" +
$"<h2>항목별 기록</h2>\n" +
$"<table><thead><tr><th>문제 (조치 전)</th><th>조치 방법</th><th>시도한 방법</th><th>적용 방법</th><th>상태</th><th>조치 후</th></tr></thead>\n" +
$"<tbody>\n{rows}</tbody></table>\n" +
$"<p class=\"foot\">'해결됨'은 다시 점검에서 실제 값으로 확인한 항목만입니다. 조치만 하고 확인하지 않은 항목은 해결로 세지 않습니다.</p>\n" +
$"</body></html>";
    }

    private static string Enc(string? x) => WebUtility.HtmlEncode(x ?? "");

    private static string Row(Status st) => st switch { Status.Danger => "danger", Status.Warn => "warn", Status.Ok => "ok", _ => "info" };
}
