using DravoRia.Platform;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Incidents;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Replacement;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using Zennerix.Core.Symptoms;

using System.Text;

namespace DravoRia;

/// <summary>
/// 증상 상담 센터. 사람은 자기 <b>증상</b>을 말하고, 센터는
/// 증상을 <b>원인 가설</b>로 번역해 원인별로 <b>검증</b>해 <b>조치</b>한다.
/// 이 클래스는 UI가 아니다 — CLI·원격 명령이 같은 길을 쓴다.
/// </summary>
public sealed class SymptomCenter
{
    private static readonly object Gate = new();
    public string By { get; set; } = "사용자";
    public Action<int?, string>? Progress { get; set; }

    private readonly AgentPaths _paths;
    private readonly IClock _clock;
    private readonly bool _dryRun;
    private readonly Action<string> _echo;

    public SymptomCenter(AgentPaths paths, IClock clock, bool dryRun, Action<string> echo)
    {
        _paths = paths;
        _clock = clock;
        _dryRun = dryRun;
        _echo = echo;
        _paths.Ensure();
    }

    /// <summary>
    /// A clock value that is not marked UTC is treated as local time by ToUniversalTime.
    /// </summary>
    private DateTime UtcNow => _clock.Now.Kind == DateTimeKind.Utc ? _clock.Now : _clock.Now.ToUniversalTime();
    private DateTime LocalNow => _clock.Now.Kind == DateTimeKind.Utc ? _clock.Now.ToLocalTime() : _clock.Now;

    public static SymptomFile Read(AgentPaths p) => SymptomEngine.Load(p.SymptomFile);

    /// <summary>파일 쓰기는 한 번에 하나 — 원격 점검과 CLI가 동시에 건드려도 기록이 섞이지 않게
    /// (한 기기 전용 명명 뮤텍스; lock은 다른 프로세스를 못 막음).</summary>
    public static T Update<T>(AgentPaths p, Func<SymptomFile, T> change)
    {
        // The process-wide lock keeps threads in this process from racing on the shared mutex. The
        // named mutex only excludes other processes, and it must be released on the thread that
        // acquired it.
        lock (Gate)
        {
            _mutex ??= new Mutex(false, @"Global\Zennerix.Symptoms");
            var held = false;
            try
            {
                try { held = _mutex.WaitOne(TimeSpan.FromSeconds(20)); }
                catch (AbandonedMutexException) { held = true; }
                // On timeout, and on the I/O, access or JSON errors caught below, callers receive
                // default (null for reference types) and nothing is saved.
                if (!held) return default!;
                var file = SymptomEngine.Load(p.SymptomFile);
                var result = change(file);
                SymptomEngine.Save(p.SymptomFile, file);
                return result;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Threading.WaitHandleCannotBeOpenedException or System.Text.Json.JsonException) { return default!; }
            finally { if (held) _mutex.ReleaseMutex(); }
        }
    }

    /// <summary>증상을 모를 때의 '빠른 점검' — 단계별 진행 표시가 가능한 형태
    /// (CLI·원격 명령이 공통으로 쓴다).</summary>
    public async Task<ResultSet> QuickScanAsync(CancellationToken ct)
    {
        var done = 0;
        Progress?.Invoke(0, "빠른 점검 시작");
        // Progress assumes about 22 collector steps scaled onto 0–90, so step 11 reports 45. It is
        // capped at 90 if more steps arrive, which leaves 92–100 for the later stages.
        var snap = await new SnapshotCollector(_paths, _clock, n =>
            Progress?.Invoke(Math.Min(90, ++done * 90 / 22), "빠른 점검: " + n))
        { Quick = true }.CollectAsync(ct).ConfigureAwait(false);
        // 저장하지 않음 — 공용 스냅샷을 덮어쓰지 않게.
        Progress?.Invoke(92, "판정");
        return DiagnosticRules.Evaluate(snap, _clock.Now);
    }

    /// <summary>접수 — 증상 × 점검(근거) × 최근 변경·장애(시간축) → 원인 가설,
    /// 리포트 생성.</summary>
    public async Task<Outcome> DiagnoseAsync(Symptom symptom, string text, double match,
        CancellationToken ct)
    {
        var results = await QuickScanAsync(ct).ConfigureAwait(false);
        Progress?.Invoke(95, "원인 판정 (점검 근거 + 최근 변경·장애)");
        var findings = SymptomEngine.Diagnose(symptom, match, results.Items,
            IncidentRecorder.Read(_paths), ChangeCenter.Read(_paths), UtcNow, Read(_paths), _paths.SystemLetter);

        SymptomSession? session = null;
        // The session is created inside the locked update. It stays null if the lock times out or
        // the file cannot be loaded.
        Update(_paths, f =>
        {
            session = SymptomEngine.NewSession(f, symptom, text, match, LocalNow, By);
            session.Findings = findings;
            SymptomEngine.Add(f, session);
            return 0;
        });
        if (session is null)
        {
            // The fallback session is built against an empty file and is never stored, so its id
            // cannot later be found by Change.
            session = SymptomEngine.NewSession(new SymptomFile(), symptom, text, match, LocalNow, By);
            session.Findings = findings;
            _echo("  (증상 기록 파일을 쓰지 못했습니다 — 결과만 보여 드립니다)");
        }
        RecordIncident(session);
        var report = WriteReport(session);
        Progress?.Invoke(100, "완료");
        return new Outcome(session, results, report);
    }

    /// <summary>사용자가 말한 증상과 1순위(가능성만 아님) 원인을
    /// 장애 원장에 넣는다.</summary>
    private void RecordIncident(SymptomSession s)
    {
        // Findings are taken in their given order, and guesses marked PossibleOnly are skipped.
        // Only the cause's first incident type is recorded, and only if the knowledge base defines
        // it.
        var top = s.Findings.FirstOrDefault(f => !f.PossibleOnly);
        if (top is null || !SymptomCatalog.Causes.TryGetValue(top.CauseId, out var cause) || cause.Incidents.Length == 0) return;
        var type = cause.Incidents[0];
        if (KnowledgeBase.All.All(e => e.Id != type)) return;
        try
        {
            IncidentRecorder.Update(_paths, f => IncidentEngine.Ingest(f, new Signal(
                UtcNow, "증상", type, s.SymptomTitle,
                "사용자 접수 \"" + (s.Text.Length > 80 ? s.Text[..80] : s.Text) + $"\" → {top.Title} {top.Score:0.00}",
                "경고")).IsNew);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>원인 단계 리포트 파일을 쓴다.</summary>
    public string WriteReport(SymptomSession s)
    {
        var path = Path.Combine(_paths.ReportDir, SymptomEngine.FileName(s));
        // The report is written as UTF-8 with a byte-order mark.
        File.WriteAllText(path, SymptomEngine.Html(s, Environment.MachineName, AgentPaths.AppVersion),
            new UTF8Encoding(true));
        return path;
    }

    /// <summary>세션 하나를 바꾸는 공용 도우미 (조치·검증·사용자 확인이 상태를 나눈다).</summary>
    public SymptomSession? Change(string id, Action<SymptomSession> change) =>
        Update(_paths, f =>
        {
            // This returns null both for an unknown id and when the update could not run.
            var s = f.Sessions.FirstOrDefault(x => x.Id == id);
            if (s is not null) change(s);
            return s;
        });

    /// <summary>원인이 가리킨 교체 대상 중 이번 점검에서 실제로 수치가 나온 것만
    /// (근거가 있는 것만).</summary>
    public static List<ReplacementCandidate> ReplaceCandidates(CauseFinding f, ResultSet results) =>
        f.Replace is null || !SymptomCatalog.Causes.TryGetValue(f.CauseId, out var cause)
            ? new List<ReplacementCandidate>()
            : Replacements.Candidates(results.Items)
                .Where(x => cause.Checks.Any(p => KnowledgeBase.Wildcard(p, x.CheckKey))).ToList();

    /// <summary>조치를 적용한 원인만 다시 점검한다.</summary>
    public async Task<(bool? Resolved, List<string> Lines)> VerifyAsync(SymptomSession s, CancellationToken ct)
    {
        var lines = new List<string>();
        // Only causes that were tried and have checks can be verified. If there are none, the
        // result is null, meaning undetermined rather than unresolved.
        var checkable = s.Findings.Where(f => s.TriedCauses.Contains(f.CauseId)
            && SymptomCatalog.Causes.TryGetValue(f.CauseId, out var c) && c.Checks.Length > 0).ToList();
        if (checkable.Count == 0) return (null, lines);
        var results = await QuickScanAsync(ct).ConfigureAwait(false);
        IncidentRecorder.Checks(_paths, _clock.Now, results.Items);
        string? won = null;
        foreach (var f in checkable)
        {
            var (ok, text) = SymptomEngine.Verify(f, results.Items);
            lines.Add($"{(ok ? "✔ 정상" : "• 남음")} {f.Title}: {text}");
            // The first passing cause in findings order is recorded as the resolver.
            if (ok && won is null) won = f.CauseId;
        }
        var resolved = won is not null;
        Change(s.Id, x =>
        {
            x.VerifiedAt = LocalNow;
            x.Result = resolved ? "해결 확인" : "남음";
            x.ResolvedCause = won ?? "";
        });
        return (resolved, lines);
    }

    /// <summary>사용자 확인 — '해결'이면 해결한 원인을 기록한다.</summary>
    public void UserResult(string id, bool resolved, string? cause) => Change(id, x =>
    {
        x.VerifiedAt = LocalNow;
        x.Result = resolved ? "사용자 확인: 해결" : "사용자 확인: 그대로";
        // If no cause is given, the last tried cause is used. It is then added to TriedCauses so
        // the resolved cause always appears among the tried ones.
        x.ResolvedCause = resolved ? (cause ?? x.TriedCauses.LastOrDefault() ?? "") : "";
        if (resolved && x.ResolvedCause.Length > 0 && !x.TriedCauses.Contains(x.ResolvedCause))
            x.TriedCauses.Add(x.ResolvedCause);
    });

    /// <summary>원격(관리자)이 증상을 접수한다: 글씨(<c>text</c>) 또는 증상 번호
    /// (<c>symptom</c>) + 조치는 수정 계획에 올림(승인만 남음).</summary>
    public async Task<string> RemoteAsync(IReadOnlyDictionary<string, string> args,
        CancellationToken ct)
    {
        Symptom symptom;
        double match;
        string text;
        if (args.TryGetValue("symptom", out var sid))
        {
            var picked = SymptomCatalog.Get(sid);
            if (picked is null) return "실패: 모르는 증상 번호 " + sid;
            symptom = picked;
            text = picked.Title;
            match = 1.0;
        }
        else
        {
            // If neither "symptom" nor "text" is present, the indexer throws KeyNotFoundException.
            text = args["text"];
            var best = SymptomMatcher.Match(text, 1).FirstOrDefault();
            if (best is null)
                return "실패: '" + text + "'에 맞는 증상을 찾지 못했습니다 (증상 목록에서 고르세요)";
            (symptom, match) = (best.Symptom, best.Score);
        }
        // The label stays on this instance, so later sessions from it are also attributed to
        // remote.
        By = "원격(관리자)";
        var outcome = await DiagnoseAsync(symptom, text, match, ct).ConfigureAwait(false);
        // 자동 조치 유형만 — 추정(가능성만)은 제외.
        var fixes = outcome.Session.Findings.Where(f => f.Fix is not null && !f.PossibleOnly).ToList();
        if (fixes.Count > 0)
        {
            var plan = SymptomEngine.MergePlan(PlanStore.Load(_paths.PlanFile), fixes, symptom.Title,
                _clock.Now, AgentPaths.AppVersion);
            PlanStore.Save(plan, _paths.PlanFile);
            Change(outcome.Session.Id, x => x.Actions.Add(LocalNow.ToString("MM-dd HH:mm")
                + $" 원격: 자동 조치 {fixes.Count}건을 수정 계획에 추가 (승인 대기)"));
        }
        var top = outcome.Session.Findings.FirstOrDefault();
        return $"{outcome.Session.Id} · 증상 '{symptom.Title}' (일치도 {match:0.00}) · 1순위 "
            + $"{(top is null ? "-" : $"{top.Title} {top.Score:0.00}{(top.PossibleOnly ? " (가능성만)" : "")}")}"
            + (fixes.Count > 0
                ? $" · 자동 조치 {fixes.Count}건을 수정 계획에 넣음 — '수정 계획 승인'으로 실행"
                : " · 자동 조치 없음 (안내·되돌리기는 콘솔 PC 화면 참고)");
    }

    /// <summary>최근 10건의 요약.</summary>
    public static List<SymptomSummary>? Summaries(AgentPaths p)
    {
        var f = Read(p);
        // An empty history yields null, not an empty list.
        return f.Sessions.Count == 0 ? null
            : f.Sessions.OrderByDescending(x => x.Created).Take(10).Select(SymptomEngine.Summary).ToList();
    }

    /// <summary>파일 쓰기를 한 번에 하나로 — 한 기기에 하나(전역 명명 뮤텍스).</summary>
    private static Mutex? _mutex;

    public sealed record Outcome(SymptomSession Session, ResultSet Results, string ReportFile);
}
