using Zennerix.Core.Changes;
using Zennerix.Core.Incidents;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Results;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Zennerix.Core.Symptoms;

/// <summary>
/// 증상 → 원인 진단 (순수 로직).
///
/// 원인 점수는 가중합이다: 0.4 × 일치도 + 0.4 × 점검 근거 + 0.2 × 연관도 (+ 학습 보정).
/// 가중치는 가정값이며 보고서에 그대로 밝힌다. 기준 시각은 명시 매개변수로 받는다.
/// </summary>
public static class SymptomEngine
{
    // 가중치 — 가정값을 보고서마다 밝힌다.
    public const double WMatch    = 0.4;   // 증상–원인 문장 일치
    public const double WEvidence = 0.4;   // 이 PC의 점검 근거 (위험 1.0, 주의 0.6, 그 밖 0)
    public const double WRelevance = 0.2;  // 최근 변경·장애와의 연관
    public const double WLearn    = 0.1;   // 이 증상에서 이 결과의 경험치 (부호)

    public const int ChangeDays = 7;        // 이보다 오래된 변경은 연관도를 쌓지 않는다
    public const int IncidentDays = 7;      // 장애도 같다
    public const int KeepSessions = 100;    // 최근 100건

    /// <summary>점검 상태 → 근거 값 (위험 1.0 / 주의 0.6 / 그 밖 0).</summary>
    public static double EvidenceOf(Status s) => s switch { Status.Danger => 1.0, Status.Warn => 0.6, _ => 0 };

    // ---------- 진단 ----------

    /// <summary>
    /// 증상에 달린 원인마다 점검 근거·최근 변경·최근 장애·학습 보정으로 점수를 매기고,
    /// 근거도 연관도 없는 원인은 '가능성만'으로 남겨 맨 뒤로 보낸다.
    /// </summary>
    /// <param name="match">이 증상에 대한 문장 일치도 [0,1].</param>
    /// <param name="nowUtc">나이 계산의 기준.</param>
    public static List<CauseFinding> Diagnose(
        Symptom symptom, double match, IEnumerable<CheckResult> results,
        IncidentFile inc, ChangeFile changes, DateTime nowUtc,
        SymptomFile? history = null, string systemLetter = "C")
    {
        // Materialized once, because the results are scanned again for every cause.
        var rs = results.ToList();
        var raw = new List<CauseFinding>();

        foreach (var key in symptom.Causes)
        {
            // Cause keys not found in the catalog are skipped without a finding.
            if (!SymptomCatalog.Causes.TryGetValue(key, out var cause)) continue;
            var f = new CauseFinding { CauseId = cause.Id, Title = cause.Title, Match = match,
                Fix = cause.Fix, Replace = cause.Replace, Uri = cause.Uri, UriLabel = cause.UriLabel, Steps = cause.Steps };

            // ① 점검 근거 — Checks 와 와일드카드가 맞는 결과 중 위험·주의인 것. 가장 강한 것을 근거로 남긴다
            //    (위험이 하나라도 있으면 0.6 이 아니라 1.0 이다).
            var hits = rs.Where(r => cause.Checks.Any(p => KnowledgeBase.Wildcard(p, r.Key))).ToList();
            // Only danger or warn results can become the evidence. Ties keep the first in result
            // order.
            var worst = hits.Where(r => StatusText.IsIssue(r.Status)).OrderByDescending(r => EvidenceOf(r.Status)).FirstOrDefault();
            f.Evidence = worst is null ? 0 : EvidenceOf(worst.Status);
            // Evidence lines take the three strongest matching results, so non-issue results can
            // appear here even when Evidence is 0.
            foreach (var r in hits.OrderByDescending(r => EvidenceOf(r.Status)).Take(3))
                f.EvidenceLines.Add($"[{StatusText.Korean(r.Status)}] {r.Item}: {r.Value}");

            // 기계적 조치 — 가장 강한 근거를 고치는 조치가 있으면 그것을 쓴다.
            if (worst is not null && FixPlanBuilder.MapToFix(worst, systemLetter) is { } k) f.Fix = k;
            else if (cause.Checks.Length > 0 && worst is null) f.Fix = null;   // 근거가 없으면 기계적 조치도 두지 않는다

            // ② 최근 변경 — 이 원인 종류의 최근 변경 중 가장 강한 것 (48시간 선형 감소, 최소 0.3)
            double changeScore = 0;
            // Only open changes that are not marked Safer count. They must fall within the last
            // ChangeDays, and future-dated changes are excluded.
            foreach (var ch in changes.Changes.Where(x => x.IsOpen && !x.Safer && cause.Changes.Contains(x.CauseType)
                                                          && x.When >= nowUtc.AddDays(-ChangeDays) && x.When <= nowUtc))
            {
                // Weight falls linearly over 48 hours, then holds at 0.3 until the 7-day cutoff. A
                // change 12 hours old gives 1 − 12/48 = 0.75, and one 40 hours old gives 0.17,
                // which is raised to 0.3.
                var w = Math.Max(0.3, 1.0 - (nowUtc - ch.When).TotalHours / 48.0);
                changeScore = Math.Max(changeScore, w);
                var rv = RevertCatalog.For(ch, changes.Baseline);
                // 되돌릴 수 있는 변경(자동·조건부)만 되돌리기 후보로 남긴다.
                if (rv.Grade is RevertGrade.Auto or RevertGrade.Conditional)
                {
                    f.RevertIds.Add(ch.Id);
                    f.RevertTitles.Add($"{ch.KindText}: {ch.Title} ({ch.When.ToLocalTime():MM-dd HH:mm}) → {rv.Title} [{rv.GradeText}·위험도 {FixCatalog.Korean(rv.Risk)}]");
                }
            }

            // ③ 최근 장애 — 이 원인 종류로 적힌 장애 중 가장 강한 것 (0.6 + 재발 횟수 × 0.1, 최대 1.0)
            double incidentScore = 0;
            // Each recurrence adds WLearn (0.1) to a 0.6 base, capped at 1.0: 2 recurrences give
            // 0.8, and 4 or more give 1.0. Changing WLearn also changes this step.
            foreach (var x in inc.Items.Where(i => cause.Incidents.Contains(i.TypeId) && i.LastSeen >= nowUtc.AddDays(-IncidentDays)))
                incidentScore = Math.Max(incidentScore, Math.Min(1.0, 0.6 + WLearn * x.Recurrences));

            f.Relevance = Math.Max(changeScore, incidentScore);
            // Exact comparison with zero holds: Evidence is only 0, 0.6 or 1.0, and Relevance is
            // either 0 or at least 0.3.
            f.PossibleOnly = f.Evidence == 0 && f.Relevance == 0;   // 근거도 연관도 없으면 가능성만

            // ④ 증상별 학습 (0.1 × ((해결 + 1)/(시도 + 2) − 0.5) — 이 PC에서 이 증상에만 적용)
            double learn = 0;
            if (history is not null)
            {
                var tried = history.Sessions.Where(s => s.SymptomId == symptom.Id && s.TriedCauses.Contains(cause.Id)).ToList();
                if (tried.Count > 0)
                {
                    var resolved = tried.Count(s => s.Resolved && s.ResolvedCause == cause.Id);
                    // Smoothed success rate minus one half, so the adjustment always stays
                    // strictly between −0.05 and +0.05. With 2 of 3 tries resolved: 0.1 × (3/5 −
                    // 0.5) = +0.01. A session counts as resolved only if it names this cause.
                    learn = WLearn * ((resolved + 1.0) / (tried.Count + 2.0) - 0.5);
                    f.Learned = $"이 PC에서 같은 증상에 이 원인을 조치한 {tried.Count}번 중 {resolved}번 해결";
                }
            }

            // Example: match 0.8, danger evidence 1.0, relevance 0.75 gives 0.32 + 0.4 + 0.15 =
            // 0.87. Score keeps 3 decimals, but Basis prints 2.
            f.Score = Math.Round(WMatch * match + WEvidence * f.Evidence + WRelevance * f.Relevance + learn, 3);
            // The weights in this text are literals, and the footer in Html repeats them. Keep
            // both in step with WMatch, WEvidence and WRelevance.
            f.Basis = $"0.4×일치도 {match:0.00} + 0.4×점검 근거 {f.Evidence:0.0} + 0.2×연관도 {f.Relevance:0.00}"
                      + (learn != 0 ? $" + 학습 {learn:+0.000;-0.000}" : "") + $" = {f.Score:0.00}"
                      + (changeScore > 0 ? $" (최근 변경 {changeScore:0.00})" : "") + (incidentScore > 0 ? $" (최근 장애 {incidentScore:0.00})" : "");
            raw.Add(f);
        }

        // false sorts before true, so findings with evidence or relevance come first. The original
        // index breaks score ties in the cause order of the symptom.
        return raw
            .Select((f, i) => (f, i))
            .OrderBy(x => x.f.PossibleOnly)                 // 가능성만인 원인은 유지하되 순위는 마지막
            .ThenByDescending(x => x.f.Score)
            .ThenBy(x => x.i)
            .Select(x => x.f)
            .ToList();
    }

    /// <summary>
    /// 원인의 조치 뒤 다시 확인: 원인에 달린 점검 항목의 새 결과에
    /// 위험·주의가 없으면 해결, 남아 있으면 미해결로 그 항목을 돌려준다.
    /// </summary>
    public static (bool Resolved, string Text) Verify(CauseFinding f, IEnumerable<CheckResult> after)
    {
        // Indexer lookup: CauseId must exist in the catalog, which holds for findings produced by
        // Diagnose.
        var cause = SymptomCatalog.Causes[f.CauseId];
        var rs = after.Where(r => cause.Checks.Any(p => KnowledgeBase.Wildcard(p, r.Key))).ToList();
        // When no result matches the cause's checks, the outcome is reported as not resolved.
        if (rs.Count == 0) return (false, "다시 확인할 점검 항목이 없음");
        var issues = rs.Where(r => StatusText.IsIssue(r.Status)).ToList();
        return issues.Count == 0
            ? (true, string.Join(" · ", rs.Take(3).Select(r => $"[{StatusText.Korean(r.Status)}] {r.Item}: {r.Value}")))
            : (false, string.Join(" · ", issues.Take(3).Select(r => $"[{StatusText.Korean(r.Status)}] {r.Item}: {r.Value}")));
    }

    // ---------- 해결 계획 통합 ----------

    /// <summary>
    /// 기존 해결 계획에 원인의 조치를 합친다. 키가 같은 조치가 이미 있으면 기존 행을 보존하고 건너뛴다.
    /// </summary>
    public static FixPlan MergePlan(FixPlan? existing, IEnumerable<CauseFinding> findings, string symptomTitle, DateTime now, string version)
    {
        var p = new FixPlan { Created = now.ToString("yyyy-MM-dd HH:mm:ss"), Version = version, Score = existing?.Score ?? 0 };
        foreach (var i in existing?.Items ?? []) p.Items.Add(i);   // 기존 행은 먼저 그대로

        foreach (var f in findings.Where(f => f.Fix is not null))
        {
            var k = f.Fix!.Value;
            // The first row for a key wins, and its Reason is not updated from later findings.
            if (p.Items.Any(i => i.Key == k)) continue;   // 같은 조치가 이미 있으면 기존 행을 보존
            if (!FixCatalog.All.TryGetValue(k, out var info)) continue;
            p.Items.Add(new FixPlanItem
            {
                Key = k, Title = info.Title, Risk = info.Risk, Minutes = info.Minutes, Reboot = info.Reboot, Change = info.Change,
                Reason = $"증상 '{symptomTitle}' → 원인 '{f.Title}' (점수 {f.Score:0.00})" + (f.EvidenceLines.Count > 0 ? " · " + f.EvidenceLines[0] : ""),
            });
        }

        // 조치 카탈로그의 실행 순서(Order)로 안정 정렬한다 — 카탈로그에 없는 키는 50으로 본다.
        p.Items = p.Items.OrderBy(i => FixCatalog.All.TryGetValue(i.Key, out var inf) ? inf.Order : 50).ToList();
        // Renumbered after sorting so that No runs 1..n in execution order.
        for (var i = 0; i < p.Items.Count; i++) p.Items[i].No = i + 1;
        return p;
    }

    /// <summary>주어진 조치와 사유만으로 새 계획을 만든다 — 같은 조치는 한 번만, 실행 순서대로.</summary>
    public static FixPlan PlanOf(IEnumerable<(FixKey Key, string Reason)> fixes, DateTime now, string version)
    {
        var p = new FixPlan { Created = now.ToString("yyyy-MM-dd HH:mm:ss"), Version = version };
        // DistinctBy keeps the first reason given for each key. Unlike MergePlan, keys are not
        // checked with TryGetValue, so every key must be in FixCatalog.All.
        foreach (var (k, reason) in fixes.DistinctBy(x => x.Key).OrderBy(x => FixCatalog.All[x.Key].Order))
        {
            var info = FixCatalog.All[k];
            p.Items.Add(new FixPlanItem { No = p.Items.Count + 1, Key = k, Title = info.Title, Risk = info.Risk,
                Minutes = info.Minutes, Reboot = info.Reboot, Change = info.Change, Reason = reason });
        }
        return p;
    }

    // ---------- 이력 ----------

    public static SymptomSession NewSession(SymptomFile file, Symptom s, string text, double match, DateTime nowLocal, string by) => new()
    {
        Id = $"SYM-{nowLocal:yyyyMMdd}-{++file.Seq:D3}", Created = nowLocal, Text = text,
        SymptomId = s.Id, SymptomTitle = s.Title, Match = match, By = by,
    };

    public static void Add(SymptomFile f, SymptomSession s)
    {
        f.Sessions.Add(s);
        // Keeps the newest KeepSessions sessions by Created, then restores oldest-first order for
        // storage.
        f.Sessions = f.Sessions.OrderByDescending(x => x.Created).Take(KeepSessions).OrderBy(x => x.Created).ToList();
    }

    public static SymptomSummary Summary(SymptomSession s) => new(
        s.Id, s.Created, Clip(s.Text, KeepSessions),
        s.SymptomId, s.SymptomTitle, s.By,
        s.Findings.Take(3).Select(f => new SymptomLine(f.Title, f.Score, f.PossibleOnly,
            Clip(f.EvidenceLines.FirstOrDefault() ?? "", 200))).ToList(),
        s.Actions.TakeLast(5).Select(a => Clip(a, 200)).ToList(),
        s.Result, s.VerifiedAt);

    private static string Clip(string s, int n) => s.Length > n ? s[..n] : s;

    // ---------- 표시·보고서 ----------

    /// <summary>결과 화면과 보고서 본문이 같은 한국어 줄을 쓴다 (원인마다 번호·근거·계산·해결).</summary>
    public static IEnumerable<string> Text(SymptomSession s)
    {
        yield return $"증상: {s.SymptomTitle}  (입력: \"{s.Text}\", 일치도 {s.Match:0.00})";
        var i = 0;
        foreach (var f in s.Findings)
        {
            yield return $"{++i}. {(f.PossibleOnly ? "[가능성만] " : "")}{f.Title} — 점수 {f.Score:0.00}";
            foreach (var line in f.EvidenceLines) yield return "     근거: " + line;
            foreach (var r in f.RevertTitles) yield return "     최근 변경: " + r;
            yield return "     계산: " + f.Basis + (f.Learned.Length > 0 ? " · " + f.Learned : "");
            var acts = new List<string>();
            if (f.Fix is { } k && FixCatalog.All.TryGetValue(k, out var info)) acts.Add($"자동 조치 '{info.Title}' (위험도 {FixCatalog.Korean(info.Risk)})");
            if (f.RevertIds.Count > 0) acts.Add($"변경 되돌리기 {f.RevertIds.Count}건");
            if (f.Replace is not null && f.Evidence > 0) acts.Add("교체 요청 (" + f.Replace + ")");
            if (f.Uri is not null) acts.Add("[" + f.UriLabel + "]");
            yield return "     해결: " + (acts.Count > 0 ? string.Join(" · ", acts) + " — " : "") + f.Steps;
        }
    }

    /// <summary>보고서 파일 이름 — 증상진단보고서_{id}.html.</summary>
    public static string FileName(SymptomSession s) => "증상진단보고서_" + s.Id + ".html";

    /// <summary>원인·근거·해결을 담은 HTML 보고서.</summary>
    public static string Html(SymptomSession s, string machine, string version)
    {
        var b = new StringBuilder("<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><title>증상 진단 보고서</title><style>")
            .Append("body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1b2a3a;max-width:980px}table{border-collapse:collapse;width:100%;font-size:13.5px}")
            .Append("th,td{border-bottom:1px solid #dde3ea;padding:7px 9px;text-align:left;vertical-align:top}th{background:#f3f6f9}.sub{color:#667;font-size:12px}")
            .Append(".pill{display:inline-block;border-radius:10px;padding:1px 8px;font-size:12px}.red{background:#fde2e1;color:#b42318}.amber{background:#fff1d6;color:#93590b}.gray{background:#eef1f4;color:#555}.green{background:#dcf5e7;color:#16794a}</style></head><body>");
        // Every interpolated string goes through Enc before entering the markup. Only formatted
        // numbers and dates are appended raw.
        b.Append($"<h1>증상 진단 보고서</h1><p class=sub>{Enc(machine)} · {s.Created:yyyy-MM-dd HH:mm} · {Enc(s.Id)} · Zennerix {Enc(version)} · 접수 {Enc(s.By)}</p>");
        b.Append($"<p>증상: <b>{Enc(s.SymptomTitle)}</b><br><span class=sub>입력한 문장: \"{Enc(s.Text)}\" · 일치도 {s.Match:0.00}</span></p>");
        b.Append("<table><tr><th>원인 (점수 순)</th><th>근거</th><th>해결</th></tr>");
        foreach (var f in s.Findings)
        {
            // Gray for possible-only, red from a score of 0.6, amber below that.
            var cls = f.PossibleOnly ? "gray" : f.Score >= 0.6 ? "red" : "amber";
            var acts = new List<string>();
            if (f.Fix is { } k && FixCatalog.All.TryGetValue(k, out var info)) acts.Add($"자동 조치: {Enc(info.Title)} (위험도 {Enc(FixCatalog.Korean(info.Risk))})");
            // Each act is encoded when added, so the join below appends them without encoding
            // again.
            acts.AddRange(f.RevertTitles.Select(r => "되돌리기: " + Enc(r)));
            if (f.Replace is not null && f.Evidence > 0) acts.Add("교체 요청: " + Enc(f.Replace));
            b.Append("<tr><td><span class=\"pill " + cls + "\">" + f.Score.ToString("0.00") + "</span> <b>" + Enc(f.Title) + "</b>"
                     + (f.PossibleOnly ? " <span class=sub>(가능성만 — 근거 없음)</span>" : "")
                     + "<div class=sub>" + Enc(f.Basis) + "</div>" + (f.Learned.Length > 0 ? "<div class=sub>" + Enc(f.Learned) + "</div>" : "") + "</td>"
                     + "<td>" + (f.EvidenceLines.Count > 0 ? string.Join("<br>", f.EvidenceLines.Select(Enc)) : "<span class=sub>-</span>") + "</td>"
                     + "<td>" + string.Join("<br>", acts) + (acts.Count > 0 ? "<br>" : "") + "<span class=sub>" + Enc(f.Steps) + "</span></td></tr>");
        }
        b.Append("</table>");
        if (s.Actions.Count > 0)
            b.Append("<h2>한 조치</h2><ul>").Append(string.Concat(s.Actions.Select(a => "<li>" + Enc(a) + "</li>"))).Append("</ul>");
        if (s.Result.Length > 0)
            b.Append($"<p>결과: <span class=\"pill {(s.Resolved ? "green" : "amber")}\">{Enc(s.Result)}</span> {(s.VerifiedAt is { } v ? $"<span class=sub>{v:yyyy-MM-dd HH:mm}</span>" : "")}</p>");
        b.Append("<p class=sub>원인 점수 = 0.4 × 증상 일치도 + 0.4 × 점검 근거(위험 1.0 · 주의 0.6) + 0.2 × 최근 변경·장애 연관도 (+ 이 PC 학습 보정). "
                 + "가중치는 Zennerix가 정한 가정값입니다. '가능성만'은 이 PC에서 근거를 찾지 못한 원인이며, 확정이 아닙니다.</p></body></html>");
        return b.ToString();
    }

    // ---------- 파일 ----------

    public static SymptomFile Load(string path)
    {
        // A missing file, unreadable JSON, a JSON null or an access error all yield an empty
        // SymptomFile. Other exceptions propagate.
        try { if (File.Exists(path)) return JsonSerializer.Deserialize<SymptomFile>(File.ReadAllText(path), ChangeJson.Options) ?? new(); }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { }
        return new();
    }

    public static void Save(string path, SymptomFile f)
    {
        // GetFullPath makes sure a bare file name still has a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The full JSON is written to a temp file first, so a failed write leaves the existing
        // file untouched.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, ChangeJson.Options));
        // The previous contents are kept as .bak. File.Replace needs an existing target, which is
        // why the first save moves the file instead.
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
        else File.Move(tmp, path);
    }

    // ---------- 내부 ----------

    internal static string Enc(string x) => WebUtility.HtmlEncode(x);
}
