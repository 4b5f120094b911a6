using Zennerix.Core.Changes;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Results;

namespace Zennerix.Core.Incidents;

/// <summary>
/// The engine behind the incident record. Everything
/// in this class is pure: no file access, no clock, no SMTP. The caller owns persistence and
/// supplies a timestamp, so the whole grouping → reopen → verify → recommend path is testable
/// at second precision without waiting out a real day.
///
/// Three rules keep a recurring fault being one incident with a long history instead of
/// thirty-one incidents with none: a signal joins the open incident of its type, a type that
/// closed within 30 days reopens instead of starting over, and a repair is verified after
/// 24 hours without recurrence.
/// </summary>
public static class IncidentEngine
{
    public const int GroupDays = 7;
    public const int ReopenDays = 30;
    public const int VerifyHours = 24;
    public const int QuietDays = 7;
    public const int EffectDays = 7;
    public const int MinLocal = 3;
    public const int MinFleet = 5;
    public const int MaxOccurrences = 100;
    public const int MaxIncidents = 500;
    public const int KeepDays = 365;

    /// <summary>±48 h is the contract's window for "happened near this failure", <c>CauseEngine</c>.</summary>
    public const double CauseWindowHours = 48;

    /// <summary>The cause must come before the failure, allowing for a small timestamp skew.</summary>
    public const double CauseAfterHours = 1;

    /// <summary>Outcome of recording one signal.</summary>
    public sealed record IngestResult(Incident? Incident, bool IsNew, bool Reopened, bool Persisting);

    /// <summary>
    /// The incident type for a signal, or null when the signal means nothing the knowledge base
    /// recognises — svchost noise, a one-off memory event, an unknown check. Those stay out of
    /// the incident record rather than opening meaningless repeating incidents.
    /// </summary>
    public static (string TypeId, string Title)? TypeOf(Signal s)
    {
        // A check key splits into area and item at the first '|'. An event key splits at its last
        // ':' into source and numeric id. A missing colon, a leading colon or a non-numeric id
        // yields no match. Alerts are matched by title.
        IEnumerable<KbEntry> matches = s.Source switch
        {
            "점검" => s.Key.Split('|', 2) is [var a, var b] ? KnowledgeBase.ForCheck(a, b) : [],
            "증상" => KnowledgeBase.All.Where(k => k.Id == s.Key),
            "이벤트" => s.Key.LastIndexOf(':') is var i and > 0
                && int.TryParse(s.Key[(i + 1)..], out int id)
                    ? KnowledgeBase.ForEvent(s.Key[..i], id) : [],
            _ => KnowledgeBase.ForAlert(s.Title),
        };
        // The first knowledge-base match decides the type, so entry order matters when several
        // match.
        KbEntry? e = matches.FirstOrDefault();
        if (e is not null)
        {
            // A benign match returns null here rather than falling through to the "other:"
            // fallback.
            return e.Benign ? null : (e.Id, e.Title);
        }
        // For an unknown signal, the title up to the first '(' becomes the type. "Disk full (C:)"
        // becomes "other:Disk full", so the same fault on different drives groups together. A
        // title that is blank before '(' opens nothing.
        string head = s.Title.Split('(')[0].Trim();
        return head.Length == 0 ? null : ("other:" + head, head);
    }

    /// <summary>
    /// Records a signal. If an incident of the same type is open, the occurrence joins it (a
    /// check still reporting the same value only refreshes its last-seen time). Otherwise the
    /// newest incident of the same type that closed within <see cref="ReopenDays"/> opens again
    /// and counts a recurrence; failing both, a new incident opens.
    /// </summary>
    public static IngestResult Ingest(IncidentFile f, Signal s)
    {
        var type = TypeOf(s);
        if (type is null)
        {
            return new IngestResult(null, false, false, false);
        }
        // Tick runs before the signal is added, so an incident whose repair has already gone 24
        // hours quiet closes first. This signal then reopens it as a recurrence instead of joining
        // it and undoing the verification.
        Tick(f, s.At);
        string typeId = type.Value.TypeId, title = type.Value.Title;

        // Ingest only opens or reopens a type when none of it is open, so at most one incident per
        // type is open through this path.
        var open = f.Items.FirstOrDefault(i => i.IsOpen && i.TypeId == typeId);
        if (open is not null)
        {
            // A check that is still failing is one fault the user has not fixed yet: another poll,
            // not news. Folding it into the open incident is what stops a broken service polled
            // every few minutes from counting as dozens of incidents in 관리 이력.
            if (IsPersisting(open, s))
            {
                // Signals may arrive out of order; LastSeen never moves backwards.
                open.LastSeen = Max(open.LastSeen, s.At);
                return new IngestResult(open, false, false, true);
            }
            Add(open, s);
            return new IngestResult(open, false, false, false);
        }

        // Of the incidents of this type resolved no earlier than 30 days before the signal, the
        // most recently resolved one is reopened.
        var closed = f.Items
            .Where(i => !i.IsOpen && i.TypeId == typeId && i.ResolvedAt >= s.At.AddDays(-ReopenDays))
            .OrderByDescending(i => i.ResolvedAt)
            .FirstOrDefault();
        if (closed is not null)
        {
            // The same check still reporting its old value leaves a closed incident closed, so a
            // manual resolve cannot be undone by a poll that has not changed. This only applies
            // while LastValues still holds the key; auto-closing by inspection clears it.
            if (IsPersisting(closed, s))
            {
                return new IngestResult(closed, false, false, true);
            }
            closed.State = IncidentState.Open;
            closed.Recurrences++;
            // OpenedAt moves to this signal, so Tick and IngestChecks only consider repairs and
            // evidence from this episode, not from the one that closed.
            closed.OpenedAt = s.At;
            closed.ResolvedAt = null;
            closed.ResolvedBy = "";
            // Episodes records each opening; Causes and Predict count these, not individual
            // occurrences.
            closed.Episodes.Add(s.At);
            Add(closed, s);
            return new IngestResult(closed, false, true, false);
        }

        // The sequence is file-wide and never reset, so ids stay unique across days. D4 only pads;
        // past 9999 the number simply grows longer.
        var inc = new Incident
        {
            Id = $"INC-{s.At:yyyyMMdd}-{++f.Seq:D4}",
            TypeId = typeId, Title = title, Severity = s.Severity,
            FirstSeen = s.At, LastSeen = s.At, OpenedAt = s.At,
        };
        inc.Episodes.Add(s.At);
        Add(inc, s);
        f.Items.Add(inc);
        // Pruning runs only when an incident is created and only drops closed ones, so the new
        // open incident always survives it.
        Prune(f, s.At);
        return new IngestResult(inc, true, false, false);
    }

    /// <summary>True when <paramref name="s"/> is the open check reporting the same value as last time.</summary>
    private static bool IsPersisting(Incident i, Signal s)
        => s.Source == "점검" && i.LastValues.TryGetValue(s.Key, out string? v) && v == s.Value;

    private static void Add(Incident i, Signal s)
    {
        i.Occurrences.Add(new Occurrence(s.At, s.Source, s.Key, s.Value, s.Severity));
        if (i.Occurrences.Count > MaxOccurrences)
        {
            // Occurrences are appended in time order, so trimming from the front drops the oldest.
            // Count keeps the full total even after trimming.
            i.Occurrences.RemoveRange(0, i.Occurrences.Count - MaxOccurrences);
        }
        i.Count++;
        i.LastSeen = Max(i.LastSeen, s.At);
        // Only checks have "current" values worth auto-verifying; an event log with two
        // timestamps in its key cannot say whether the fault was fixed.
        if (s.Source == "점검")
        {
            i.LastValues[s.Key] = s.Value;
        }
        // Severity only ever rises within an incident; a milder signal leaves it unchanged.
        if (Rank(s.Severity) < Rank(i.Severity))
        {
            i.Severity = s.Severity;
        }
    }

    /// <summary>
    /// A lower rank is more severe. Unrecognised text ranks 3 and therefore never replaces a known
    /// severity.
    /// </summary>
    private static int Rank(string sev) => sev switch { "위험" => 0, "경고" => 1, "주의" => 2, _ => 3 };

    /// <summary>
    /// Converts the latest inspection into incidents. An issue whose key already has
    /// an open incident is absorbed into it; any other issue opens one. An open incident whose
    /// exact check has reported healthy again — with no error event or alert for it since it
    /// opened — closes as resolved: the fault is no longer observed. Closing mutes the alert,
    /// so without this an incident opened from a service stopped by hand would page the administrator forever.
    ///
    /// The caller decides what to notify from the returned incidents that opened or reopened —
    /// never the same warning every minute.
    /// </summary>
    public static List<Incident> IngestChecks(IncidentFile f, IEnumerable<CheckResult> results, DateTime now)
    {
        // Materialised because the results are enumerated twice.
        var all = results.ToList();
        var changed = new List<Incident>();
        foreach (var r in all.Where(r => r.Status.IsIssue()))
        {
            // A check with none of its own evidence is worth a line in the report, not an
            // incident. Left in, almost every machine opens several "경고 증상" incidents.
            if (r.Status == Status.Warn && KnowledgeBase.ForCheck(r.Area, r.Item).All(e => e.Benign))
            {
                continue;
            }
            var res = Ingest(f, new Signal(now, "점검", r.Key, r.Item, r.Value, StatusText.Korean(r.Status)));
            // Several failing results can land on the same incident in one inspection; each
            // incident is listed once.
            if (res.Incident is not null && (res.IsNew || res.Reopened) && !changed.Contains(res.Incident))
            {
                changed.Add(res.Incident);
            }
        }

        // When one inspection holds the same key twice, the last result decides recovery.
        var byKey = all.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.Last());
        foreach (var i in f.Items.Where(x => x.IsOpen && x.LastValues.Count > 0).ToList())
        {
            // The keys are copied because the loop below removes them from the dictionary.
            var keys = i.LastValues.Keys.ToList();
            // Only evidence gathered for this incident after it opened can confirm recovery —
            // an event that arrived when the incident existed but belongs to an earlier
            // episode must not be able to keep it open forever.
            if (i.Occurrences.Any(o => o.Source != "점검" && o.At >= i.OpenedAt))
            {
                continue;
            }
            // Every check key the incident has seen must appear in this inspection and be healthy.
            // A key missing from the results keeps the incident open.
            if (keys.All(k => byKey.TryGetValue(k, out var r) && !r.Status.IsIssue()))
            {
                Close(i, now, "점검에서 정상 확인");
                foreach (string k in keys)
                {
                    // Clearing the remembered values after an auto-close means the next failing
                    // poll of this check is not mistaken for a persisting one, so it reopens the
                    // incident and counts a recurrence.
                    i.LastValues.Remove(k);
                }
            }
        }
        return changed;
    }

    // ----------------------------------------------------------------

    /// <summary>A fix's stable key for the history: its enum name, prefixed by "fix:".</summary>
    public static string MethodOf(FixKey k) => "fix:" + k;

    /// <summary>The display title for any recorded method key.</summary>
    public static string MethodTitle(string method)
        => method.StartsWith("fix:", StringComparison.Ordinal) && Enum.TryParse<FixKey>(method[4..], out var k)
            && FixCatalog.All.TryGetValue(k, out var fi) ? fi.Title
        : method switch
        {
            "auto:StartService" => "멈춘 서비스 다시 시작 (자동 복구)",
            "auto:FlushDns" => "DNS 캐시 비우기 (자동 복구)",
            "auto:ResetPrintQueue" => "인쇄 대기열 초기화 (자동 복구)",
            "manual" => "직접 조치 (수동 기록)",
            "memo" => "메모",
            _ when method.StartsWith("revert:", StringComparison.Ordinal)
                   && Enum.TryParse<ChangeKind>(method[7..], out var ck)
                => "변경 되돌리기: " + new ConfigChange { Kind = ck }.KindText,
            _ => method,
        };

    /// <summary>
    /// Records an administrator action against every open incident it may belong to — the
    /// matching type when named, otherwise every open incident the fix addresses. Returns
    /// the incidents the action was recorded on.
    /// </summary>
    public static List<Incident> RecordAction(IncidentFile f, string method, string result,
        string by, DateTime at, FixKey? fix = null, string? typeHint = null, string note = "")
    {
        // With neither typeHint nor fix, nothing matches and the action is recorded nowhere. With
        // a fix, every open incident whose knowledge entry lists that fix receives the action.
        var open = f.Items.Where(i => i.IsOpen
            && (i.TypeId == typeHint
                || (fix is FixKey k && KnowledgeBase.Get(i.TypeId) is { } e && e.Fixes.Contains(k)))).ToList();
        foreach (var i in open)
        {
            i.Actions.Add(new IncidentAction(at, method, MethodTitle(method), result, by, note, fix));
        }
        return open;
    }

    /// <summary>
    /// Ids are matched case-insensitively.
    /// </summary>
    public static Incident? Find(IncidentFile f, string id)
        => f.Items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase));

    public static bool AddNote(IncidentFile f, string id, string text, DateTime at, bool manualFix = false)
    {
        var i = Find(f, id);
        if (i is null || string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        i.Actions.Add(new IncidentAction(at, manualFix ? "manual" : "memo", MethodTitle(manualFix ? "manual" : "memo"),
            manualFix ? "성공" : "기록", "수동 기록", text.Trim(), null));
        return true;
    }

    public static bool Resolve(IncidentFile f, string id, string by, DateTime at, string note = "")
    {
        var i = Find(f, id);
        if (i is null || !i.IsOpen)
        {
            return false;
        }
        if (note.Length > 0)
        {
            i.Actions.Add(new IncidentAction(at, "memo", "메모", "기록", by, note, null));
        }
        Close(i, at, by);
        return true;
    }

    private static void Close(Incident i, DateTime at, string by)
    {
        i.State = IncidentState.Resolved;
        i.ResolvedAt = at;
        i.ResolvedBy = by;
    }

    /// <summary>
    /// Time passing alone: a repair action followed by no further occurrence for 24 h closes the
    /// incident as "조치 후 미발생"; an open incident with no repair action that stays
    /// silent for 7 days closes as a natural resolution.
    /// </summary>
    public static int Tick(IncidentFile f, DateTime now)
    {
        int n = 0;
        foreach (var i in f.Items.Where(i => i.IsOpen))
        {
            // Repairs done before the current opening belong to an earlier episode and are
            // ignored. Only the latest repair is tested.
            var done = i.Actions.Where(a => a.IsRepair && a.At >= i.OpenedAt)
                .Select(a => (DateTime?)a.At).Max();
            if (done is { } a && !i.Occurrences.Any(o => o.At > a) && i.LastSeen <= a
                && now - a >= TimeSpan.FromHours(VerifyHours))
            {
                // ResolvedAt is the moment verification became true, not when Tick noticed. For
                // example, a repair at 09:00 checked by a Tick at 15:00 the next day resolves at
                // 09:00 the next day.
                Close(i, a.AddHours(VerifyHours), $"자동 확인: 조치 뒤 {VerifyHours}시간 재발 없음");
                n++;
            }
            else if (done is null && now - i.LastSeen >= TimeSpan.FromDays(QuietDays))
            {
                // The natural resolution is dated seven days after the last sighting, not at the
                // time of this Tick.
                Close(i, i.LastSeen.AddDays(QuietDays), $"자연 해소: {QuietDays}일 동안 다시 나타나지 않음");
                n++;
            }
        }
        return n;
    }

    /// <summary>Closed incidents older than a year and the oldest closed ones past the cap are dropped.</summary>
    private static void Prune(IncidentFile f, DateTime now)
    {
        // The year limit is measured from LastSeen. If open incidents alone exceed MaxIncidents,
        // the list stays above the cap because open ones are never dropped.
        f.Items.RemoveAll(i => !i.IsOpen && i.LastSeen < now.AddDays(-KeepDays));
        if (f.Items.Count > MaxIncidents)
        {
            var drop = f.Items.Where(i => !i.IsOpen).OrderBy(i => i.LastSeen)
                .Take(f.Items.Count - MaxIncidents).ToHashSet();
            f.Items.RemoveAll(drop.Contains);
        }
    }

    /// <summary>
    /// Outcome of one repair: a seven-day window after performance with no like occurrence
    /// means it worked; any occurrence inside the window means it did not; before the window
    /// ends the evidence is simply not in yet.
    /// </summary>
    public static Outcome OutcomeOf(Incident i, IncidentAction a, DateTime now)
    {
        // Non-repair actions are always Pending, so they never reach a score.
        if (!a.IsRepair)
        {
            return Outcome.Pending;
        }
        var end = a.At.AddDays(EffectDays);
        // Any occurrence after the repair, up to and including the window's end, marks it as
        // failed, even once the window has passed. So does a check still reporting its unchanged
        // failing value after the repair, which moves LastSeen without adding an occurrence.
        if (i.Occurrences.Any(o => o.At > a.At && o.At <= end)
            || (i.LastSeen > a.At && !i.Occurrences.Any(o => o.At > a.At)))
        {
            return Outcome.Failed;
        }
        // A full quiet window counts as worked, whether or not the incident was ever closed.
        if (now >= end)
        {
            return Outcome.Worked;
        }
        // Auto-verification already confirmed recovery within the window: the incident is
        // resolved, so waiting out the rest of the week would only keep churning the score.
        if (i.ResolvedBy == "점검에서 정상 확인" && i.ResolvedAt >= a.At
            && !i.Occurrences.Any(o => o.At > a.At))
        {
            return Outcome.Worked;
        }
        return Outcome.Pending;
    }

    /// <summary>
    /// Per incident type × method: worked / failed / pending. Pending counts nothing, so
    /// a fix that simply has not been given a week yet is neither rewarded nor punished.
    /// </summary>
    public static List<FixStat> Learn(IncidentFile f, DateTime now)
    {
        var acc = new Dictionary<(string, string), (int W, int F, int P)>();
        foreach (var i in f.Items)
        {
            foreach (var a in i.Actions.Where(a => a.IsRepair))
            {
                var o = OutcomeOf(i, a, now);
                // A missing key leaves v as (0, 0, 0), so the first outcome starts the tally.
                acc.TryGetValue((i.TypeId, a.Method), out var v);
                acc[(i.TypeId, a.Method)] = o switch
                {
                    Outcome.Worked => (v.W + 1, v.F, v.P),
                    Outcome.Failed => (v.W, v.F + 1, v.P),
                    _ => (v.W, v.F, v.P + 1),
                };
            }
        }
        return acc.Select(kv => new FixStat(kv.Key.Item1, kv.Key.Item2, MethodTitle(kv.Key.Item2),
                kv.Value.W, kv.Value.F, kv.Value.P))
            .OrderBy(s => s.TypeId, StringComparer.Ordinal).ThenByDescending(s => s.Score).ToList();
    }

    /// <summary>Adds up the statistics recorded for the same incident type and method.</summary>
    public static List<FixStat> Merge(IEnumerable<FixStat> stats)
        => stats.GroupBy(s => (s.TypeId, s.Method))
            .Select(g => new FixStat(g.Key.TypeId, g.Key.Method, g.First().Title,
                g.Sum(x => x.Worked), g.Sum(x => x.Failed), g.Sum(x => x.Pending)))
            .OrderBy(s => s.TypeId, StringComparer.Ordinal).ThenByDescending(s => s.Score).ToList();

    /// <summary>
    /// Ranks every available fix for an incident: by the local history score when there is
    /// enough of it, else the fleet's, then the knowledge base's own treatment order — never
    /// reversed, so a brand-new incident type is still handled strictly in order. A fix
    /// that already failed on this incident is pushed to the end and marked, so it is not tried
    /// again just because its score is high.
    /// </summary>
    public static List<RepairOption> Recommend(IncidentFile f, Incident i, DateTime now,
        IReadOnlyList<FixStat>? fleet = null)
    {
        var kb = KnowledgeBase.Get(i.TypeId);
        if (kb is null)
        {
            return [];
        }
        var mine = Learn(f, now).Where(s => s.TypeId == i.TypeId).ToDictionary(s => s.Method);
        // ToDictionary throws on duplicate methods, so fleet must hold at most one stat per type
        // and method, which is what Merge produces.
        var all = (fleet ?? []).Where(s => s.TypeId == i.TypeId).ToDictionary(s => s.Method);
        var opts = new List<RepairOption>();
        int ord = 0;
        foreach (var k in kb.Fixes)
        {
            // The counter advances before a catalogue miss is skipped, so KbOrder is the fix's
            // position in the knowledge entry even when earlier fixes are absent.
            ord++;
            if (!FixCatalog.All.TryGetValue(k, out var info))
            {
                continue;
            }
            string m = MethodOf(k);
            mine.TryGetValue(m, out var local);
            all.TryGetValue(m, out var flt);
            bool failed = i.Actions.Any(a => a.Method == m && OutcomeOf(i, a, now) == Outcome.Failed);
            double score; string basis;
            if (local is { N: >= MinLocal })
            {
                score = local.Score;
                basis = $"이 PC 기록 {local.Text} → 점수 ({local.Worked}+1)/({local.N}+2) = {score:0.00}";
            }
            else if (flt is { N: >= MinFleet })
            {
                score = flt.Score;
                basis = $"서버 전체 기록 {flt.Text} → 점수 ({flt.Worked}+1)/({flt.N}+2) = {score:0.00}";
            }
            else
            {
                // With too little history, every fix gets the same 0.5, so the knowledge-base
                // order decides. A learned fix scoring below 0.5 ranks under unlearned ones.
                score = 0.5;
                basis = $"조치 지식 {ord}번째 단계 (학습 자료 부족: 이 PC {local?.N ?? 0}건 < {MinLocal}건)";
            }
            if (failed)
            {
                basis += " · 이 장애에서 이미 했지만 재발함";
            }
            opts.Add(new RepairOption(k, info.Title, info.Risk, ord, local, flt, failed, score, basis));
        }
        // A fix that failed on this incident goes last whatever its score. Ties fall back to
        // knowledge-base order.
        return opts.OrderBy(o => o.FailedHere).ThenByDescending(o => o.Score).ThenBy(o => o.KbOrder).ToList();
    }

    /// <summary>
    /// Why this incident probably happened. Score = rule weight × nearest-time score +
    /// 0.05 × (occurrences of that type − 1), capped at 0.95: a rule match is never "certain".
    /// Changes take the same path with a <see cref="ChangeCause"/> instead of
    /// an incident, so deploying a driver and the blue screen it caused are connected by the
    /// same arithmetic a repeated failure would be.
    /// </summary>
    public static List<CauseCandidate> Causes(IncidentFile f, Incident i, IEnumerable<ChangeCause>? changes = null)
    {
        // All incidents of this type contribute episodes. One with none recorded falls back to its
        // FirstSeen, and duplicate instants count once.
        var episodes = f.Items.Where(x => x.TypeId == i.TypeId)
            .SelectMany(x => x.Episodes.Count > 0 ? x.Episodes : [x.FirstSeen])
            .Distinct().OrderBy(t => t).ToList();
        var others = f.Items.Where(o => o.TypeId != i.TypeId).GroupBy(o => o.TypeId);
        var result = new List<CauseCandidate>();
        foreach (var g in others)
        {
            var occ = g.SelectMany(o => o.Occurrences.Select(x => x.At)).ToList();
            int near = 0;
            double best = 0, bestHours = 0;
            foreach (var t in episodes)
            {
                // The window runs from 48 hours before an episode to 1 hour after it.
                var hits = occ.Where(x => x >= t.AddHours(-CauseWindowHours) && x <= t.AddHours(CauseAfterHours)).ToList();
                if (hits.Count == 0)
                {
                    continue;
                }
                near++;
                double gap = hits.Min(x => Math.Abs((t - x).TotalHours));
                // Closeness falls linearly from 1 at zero gap, with a floor of 0.3. A 12 h gap
                // gives 1 − 12/48 = 0.75; a 40 h gap would give 0.17 and is raised to 0.3.
                double w = Math.Max(0.3, 1 - gap / CauseWindowHours);
                if (w > best)
                {
                    best = w;
                    bestHours = gap;
                }
            }
            if (near == 0)
            {
                continue;
            }
            string title = g.First().Title;
            var rule = Rules.FirstOrDefault(r => r.Prior == g.Key && r.Consequent == i.TypeId);
            // FirstOrDefault on a value tuple returns the default tuple, so a null Prior means no
            // rule matched.
            if (rule.Prior is not null)
            {
                // For example, weight 0.8, best closeness 0.75 and 3 near episodes give 0.8 × 0.75
                // + 0.05 × 2 = 0.70.
                double conf = Math.Min(0.95, rule.Weight * best + 0.05 * (near - 1));
                result.Add(new(g.Key, title, conf, near, rule.Reason,
                    $"규칙 가중치 {rule.Weight:0.0} × 시간 근접도 {best:0.00}(가장 가까운 간격 {bestHours:0.#}시간) + 0.05×({near}−1) = {conf:0.00}"));
            }
            else if (episodes.Count >= 3 && near >= 3
                && (double)near / episodes.Count >= 0.5)
            {
                double conf = Math.Min(0.8, 0.6 * near / episodes.Count);
                result.Add(new(g.Key, title, conf, near, "이 PC에서 자주 함께 나타남 (규칙에는 없음)",
                    $"함께 나온 횟수 {near} / 이 장애가 열린 횟수 {episodes.Count} × 0.6 = {conf:0.00}"));
            }
        }
        // Changes: the same occurrence-overlap arithmetic with a change standing in for the
        // earlier incident. Unlike a coincidence this cannot fire merely because two things were
        // wrong — the change must fall inside the window before the failure and have a rule
        // behind it, which is what keeps a blue screen after an unrelated driver from blaming
        // that driver.
        foreach (var g in (changes ?? []).GroupBy(c => c.TypeId))
        {
            // A change is never blamed without a rule, unlike the incident path above.
            var rule = Rules.FirstOrDefault(r => r.Prior == g.Key && r.Consequent == i.TypeId);
            if (rule.Prior is null)
            {
                continue;
            }
            int near = 0;
            double best = 0, bestHours = 0;
            string? by = null;
            foreach (var t in episodes)
            {
                var hit = g.Where(c => c.At >= t.AddHours(-CauseWindowHours) && c.At <= t.AddHours(CauseAfterHours)).ToList();
                if (hit.Count == 0)
                {
                    continue;
                }
                near++;
                // The change nearest to this episode is the one named as the cause.
                var c = hit.MinBy(c => Math.Abs((t - c.At).TotalHours))!;
                double gap = Math.Abs((t - c.At).TotalHours);
                double w = Math.Max(0.3, 1 - gap / CauseWindowHours);
                if (w > best)
                {
                    best = w;
                    bestHours = gap;
                    by = c.Title;
                }
            }
            if (near == 0)
            {
                continue;
            }
            double conf = Math.Min(0.95, rule.Weight * best + 0.05 * (near - 1));
            result.Add(new(g.Key, by ?? ChangeCauses.Title(g.Key), conf, near, rule.Reason,
                $"규칙 가중치 {rule.Weight:0.0} × 시간 근접도 {best:0.00}(변경과 장애 간격 {bestHours:0.#}시간) + 0.05×({near}−1) = {conf:0.00}"));
        }
        return result.OrderByDescending(c => c.Confidence).ToList();
    }

    /// <summary>
    /// Recent episodes of one incident type and the mean spacing between them. It takes at
    /// least three episodes, the last within 90 days, to call it a pattern.
    /// </summary>
    public static Forecast? Predict(IncidentFile f, string typeId, DateTime now)
    {
        // Episodes from every incident of the type are pooled. Duplicates are kept, so identical
        // instants can make the mean zero, which returns null.
        var ep = f.Items.Where(i => i.TypeId == typeId).SelectMany(i => i.Episodes).OrderBy(t => t).ToList();
        if (ep.Count < 3 || ep[^1] < now.AddDays(-90))
        {
            return null;
        }
        // For episodes on days 0, 10 and 30, the mean is 30 / 2 = 15 days, and the next is
        // forecast 15 days after the last.
        double mean = (ep[^1] - ep[0]).TotalDays / (ep.Count - 1);
        return mean <= 0 ? null : new(typeId, ep.Count, mean, ep[^1], ep[^1].AddDays(mean));
    }

    /// <summary>
    /// Incident types that keep coming back, with what usually works and why that is inferred
    /// rather than known.
    /// </summary>
    public static List<Prevention> Prevent(IncidentFile f, DateTime now, IReadOnlyList<FixStat>? fleet = null)
    {
        var list = new List<Prevention>();
        foreach (var g in f.Items.GroupBy(i => i.TypeId))
        {
            int n = g.SelectMany(i => i.Episodes).Count(t => t >= now.AddDays(-90));
            var pred = Predict(f, g.Key, now);
            // A forecast date already in the past still counts as recurring, because it is at or
            // before now plus seven days.
            bool recurring = pred is not null && pred.Next <= now.AddDays(QuietDays);
            // A type is listed if it opened at least twice in 90 days or is forecast to return
            // within a week.
            if (n < 2 && !recurring)
            {
                continue;
            }
            // The most recently seen incident stands for the type when recommending and titling.
            var rep = g.OrderByDescending(i => i.LastSeen).First();
            // The first recommendation not already failed on that incident is offered.
            var fix = Recommend(f, rep, now, fleet).FirstOrDefault(o => !o.FailedHere);
            var kb = KnowledgeBase.Get(g.Key);
            string text = (recurring ? $"평균 {pred!.MeanDays:0.#}일마다 생겨 {pred.Next.ToLocalTime():MM-dd} 무렵 다시 생길 수 있습니다. " : "")
                + (fix is not null ? $"미리 '{fix.Title}'을(를) 해 두면 좋습니다 ({fix.Basis}). " : "")
                + (kb is not null ? "계속되면: " + kb.Escalate : "");
            list.Add(new Prevention(g.Key, rep.Title, n, pred, fix, text.Trim()));
        }
        return list.OrderByDescending(p => p.Episodes90).ToList();
    }

    /// <summary>Rows for the daily and weekly reports: newest open work first, then recent closed.</summary>
    public static List<IncidentSummary> Summarize(IncidentFile f, int max = 50)
        => f.Items.OrderByDescending(i => i.IsOpen).ThenByDescending(i => i.LastSeen).Take(max)
            .Select(i =>
            {
                // Memos are skipped, so the summary shows the last real action and its result.
                var last = i.Actions.LastOrDefault(a => a.Method != "memo");
                return new IncidentSummary(i.Id, i.TypeId, i.Title, i.StateText, i.Severity,
                    i.FirstSeen, i.LastSeen, i.Count, i.Recurrences, last?.Title ?? "", last?.Result ?? "");
            }).ToList();

    public static string OutcomeText(Outcome o) => o switch
    {
        Outcome.Worked => "효과 있음",
        Outcome.Failed => "효과 없음(재발)",
        _ => "관찰 중",
    };

    /// <summary>
    /// The whitepaper's incident card layout. Lines rather than one
    /// string, so the dashboard and the worksheet share the text without sharing a layout.
    /// </summary>
    public static IEnumerable<string> Render(IncidentFile f, Incident i, DateTime now,
        IReadOnlyList<FixStat>? fleet = null, IEnumerable<ChangeCause>? changes = null)
    {
        yield return $"■ {i.Title}   [{i.Id}]  상태: {i.StateText}  심각도: {i.Severity}";
        yield return $"  처음 {Stamp(i.FirstSeen)} · 마지막 {Stamp(i.LastSeen)} · 발생 {i.Count}회 · 재발 {i.Recurrences}회";
        if (i.ResolvedAt is { } r)
        {
            yield return $"  해결: {Stamp(r)} ({i.ResolvedBy})";
        }
        yield return "  [원인 분석]";
        var causes = Causes(f, i, changes);
        if (causes.Count == 0)
        {
            yield return "   함께 나타난 다른 장애 없음.";
        }
        // Only the five most confident causes are shown; the rest are dropped from the card.
        foreach (var c in causes.Take(5))
        {
            yield return $"   - {c.Title}: 신뢰도 {c.Confidence:P0} — {c.Reason}  ({c.Basis})";
        }
        var kb = KnowledgeBase.Get(i.TypeId);
        if (kb is not null)
        {
            yield return "   흔한 원인(조치 지식): " + string.Join(" · ", kb.Causes);
        }
        yield return "  [추천 수리] (순서 = 학습 점수 → 조치 지식 순서)";
        var rec = Recommend(f, i, now, fleet);
        if (rec.Count == 0)
        {
            yield return "   Zennerix가 대신 할 수 있는 수리가 없습니다. 아래 조치 순서를 따르세요.";
        }
        int n = 0;
        foreach (var o in rec)
        {
            yield return $"   {++n}. {o.Title} (fix {o.Fix}, 위험도 {o.Risk}) — {o.Basis}";
        }
        if (kb is not null)
        {
            yield return "  [조치 순서]";
            for (int s = 0; s < kb.Steps.Length; s++)
            {
                yield return $"   {s + 1}. {kb.Steps[s].Text}";
            }
            yield return "   더 할 일: " + kb.Escalate;
        }
        yield return "  [조치 기록]";
        if (i.Actions.Count == 0)
        {
            yield return "   아직 없음.";
        }
        foreach (var a in i.Actions)
        {
            yield return $"   {Stamp(a.At)} {a.Title} — {a.Result} ({a.By}){(a.IsRepair ? " → " + OutcomeText(OutcomeOf(i, a, now)) : "")}{(a.Note.Length > 0 ? " · " + a.Note : "")}";
        }
        yield return "  [발생 기록] (최근 10개)";
        // Only the last ten retained occurrences are listed, although Count reports the full
        // total.
        foreach (var o in i.Occurrences.TakeLast(10))
        {
            yield return $"   {Stamp(o.At)} {o.Source} {o.Key}{(o.Value.Length > 0 ? " = " + o.Value : "")}";
        }

        var pred = Predict(f, i.TypeId, now);
        if (pred is not null)
        {
            yield return $"  [재발 예측] {pred.Episodes}번 열림, 평균 {pred.MeanDays:0.#}일 간격 → 다음 예상 {pred.Next.ToLocalTime():yyyy-MM-dd} (평균 간격 = (마지막 − 처음) / (횟수 − 1), 추정값)";
        }
    }

    /// <summary>The latest of two instants.</summary>
    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    /// <summary>Known cause → consequence rules with their weight and the reason shown to the user.</summary>
    public static readonly IReadOnlyList<(string Prior, string Consequent, double Weight, string Reason)> Rules =
    [
        ("bsod", "unexpected-shutdown", 0.9, "블루스크린 뒤 자동으로 다시 시작하면 비정상 종료로 기록됨"),
        ("hardware-error", "bsod", 0.8, "치명적 하드웨어 오류(WHEA)는 블루스크린으로 이어짐"),
        ("hardware-error", "unexpected-shutdown", 0.7, "하드웨어 오류로 PC가 꺼짐"),
        ("memory-test", "bsod", 0.8, "메모리 불량은 블루스크린의 흔한 원인"),
        ("memory-test", "app-crash", 0.6, "메모리 불량은 프로그램 충돌을 일으킴"),
        ("battery", "unexpected-shutdown", 0.6, "배터리가 갑자기 꺼지면 비정상 종료로 기록됨"),
        ("disk-wear", "disk-errors", 0.7, "과열·수명 소모된 디스크는 읽기·쓰기 오류를 냄"),
        ("disk-errors", "system-files", 0.7, "디스크 오류로 시스템 파일이 손상됨"),
        ("disk-errors", "bsod", 0.6, "시스템 디스크 오류는 블루스크린으로 이어질 수 있음"),
        ("disk-errors", "app-crash", 0.5, "디스크 오류로 프로그램 파일을 못 읽음"),
        ("disk-errors", "update-fail", 0.4, "디스크 오류로 업데이트 파일 기록 실패"),
        ("system-files", "update-fail", 0.7, "구성요소 손상은 업데이트 실패의 흔한 원인"),
        ("system-files", "app-crash", 0.6, "손상된 시스템 파일로 프로그램이 충돌"),
        ("system-files", "bsod", 0.5, "손상된 시스템 파일·드라이버로 블루스크린"),
        ("unexpected-shutdown", "system-files", 0.4, "갑자기 꺼지면 쓰던 파일이 손상될 수 있음"),
        ("low-space", "update-fail", 0.8, "공간이 모자라면 업데이트를 설치하지 못함"),
        ("low-space", "high-load", 0.3, "공간 부족으로 가상 메모리가 모자람"),
        ("low-space", "app-crash", 0.3, "공간 부족으로 프로그램이 저장·실행 실패"),
        ("reboot-pending", "update-fail", 0.5, "재부팅을 미루면 다음 업데이트가 실패함"),
        ("drivers", "bsod", 0.6, "오래된·오류 드라이버는 블루스크린의 흔한 원인"),
        ("drivers", "display-tdr", 0.7, "그래픽 드라이버 문제"),
        ("malware", "high-load", 0.5, "악성코드가 CPU·디스크를 씀"),
        ("malware", "antivirus-off", 0.6, "악성코드가 백신을 끔"),
        ("malware", "app-crash", 0.4, "악성코드가 프로그램을 방해"),
        ("high-load", "app-crash", 0.3, "자원이 모자라 프로그램이 응답 없음·충돌"),
        ("service-stopped", "network-down", 0.4, "네트워크 관련 서비스가 멈춤"),
        ("chg-driver", "bsod", 0.7, "드라이버를 바꾼 뒤 블루스크린 (드라이버는 블루스크린의 흔한 원인)"),
        ("chg-driver", "display-tdr", 0.8, "그래픽 드라이버를 바꾼 뒤 화면 멈춤·복구"),
        ("chg-driver", "network-down", 0.5, "네트워크 드라이버를 바꾼 뒤 연결 끊김"),
        ("chg-driver", "unexpected-shutdown", 0.4, "드라이버 문제로 PC가 멈춰 강제로 꺼짐"),
        ("chg-update", "bsod", 0.5, "업데이트 뒤 블루스크린 (업데이트와 기존 드라이버 충돌)"),
        ("chg-update", "app-crash", 0.4, "업데이트 뒤 프로그램 충돌"),
        ("chg-update", "network-down", 0.4, "업데이트 뒤 네트워크 문제"),
        ("chg-update", "slow-boot", 0.3, "업데이트 뒤 부팅이 느려짐"),
        ("chg-program", "app-crash", 0.5, "프로그램을 설치·업데이트한 뒤 충돌 (같은 프로그램이면 0.9)"),
        ("chg-program", "high-load", 0.3, "새 프로그램이 CPU·메모리를 씀"),
        ("chg-program", "slow-boot", 0.3, "새 프로그램이 부팅 때 함께 실행"),
        ("chg-network", "network-down", 0.8, "프록시·DNS·hosts가 바뀌면 인터넷·앱 접속이 안 됨"),
        ("chg-service", "service-stopped", 0.7, "서비스 시작 유형이 바뀌어 멈춤"),
        ("chg-service", "network-down", 0.4, "네트워크 관련 서비스 설정이 바뀜"),
        ("chg-startup", "slow-boot", 0.5, "시작 프로그램이 늘어 부팅이 느려짐"),
        ("chg-startup", "high-load", 0.4, "시작 프로그램이 계속 자원을 씀"),
        ("chg-task", "high-load", 0.3, "새 예약 작업이 주기적으로 자원을 씀"),
        ("chg-security", "antivirus-off", 0.6, "보안 설정 변경 (검사 제외·UAC·방화벽)"),
        ("chg-security", "malware", 0.4, "검사 제외에 추가된 경로는 악성코드가 흔히 쓰는 수법"),
    ];

    internal static string Stamp(DateTime t) => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
