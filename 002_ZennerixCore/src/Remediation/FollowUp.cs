using Zennerix.Core.Results;

namespace Zennerix.Core.Remediation;

/// <summary>
/// '해결을 잇기': 점검 → 조치 → 다시 점검을 잇는다.
///  - 조치 후 다시 점검하면 전·후 점수·건수를 비교해 항목별로 조치됨 / 미조치로 판정하고 보고서에 남긴다.
///  - 미조치는 같은 방법을 다시 실행하지 않고 다음 방법을 안내한다 (MethodLadder).
/// </summary>

/// <summary>일을 5단계로 묶은 표시용 이름 (단계 이동 칩·표·안내문). 저장값이 아니라 화면 표시용.</summary>
public static class FollowUp
{
    /// <summary>해결 방법대로 직접 한 뒤 다시 점검하는 선택지 문구</summary>
    public const string UserFixedChoice = "해결 방법대로 직접 했어요 → 다시 점검";

    /// <summary>단계 칩에 보이는 이름.</summary>
    public static string StageName(RemedyStage st) => st switch
    {
        RemedyStage.점검 => "① 점검",
        RemedyStage.점검결과 => "② 점검 결과",
        RemedyStage.자동조치 => "③ 자동 조치",
        RemedyStage.수동조치 => "④ 수동 조치",
        _ => "⑤ 미조치",
    };

    /// <summary>이 줄이 그 단계로 묶이는가 (화면의 보이기 필터).</summary>
    public static bool InStage(RemedyItem i, RemedyStage st) => st switch
    {
        RemedyStage.자동조치 => i.Kind == RemedyKind.Auto,
        RemedyStage.수동조치 => i.Kind == RemedyKind.User && !Remedy.IsNoAction(i),
        RemedyStage.미조치 => IsTodo(i),
        _ => true,
    };

    /// <summary>단계 칩 오른쪽에 붙는 짧은 진행 표시 (목표에 가까워지는지 보이게)</summary>
    public static string StageCount(RemedySession? s, RemedyStage st)
    {
        // With no session only the first stage chip shows a label; every other chip shows a dash.
        if (s == null) return st == RemedyStage.점검 ? "아직 안 함" : "-";
        // A line counts as left only if it belongs to the stage and still has work to do, so lines
        // that were acted on or have no fix drop out of the left count.
        int Left(RemedyStage x) => s.Items.Count(i => InStage(i, x) && IsTodo(i));
        int All(RemedyStage x) => s.Items.Count(i => InStage(i, x));
        // An empty 미조치 count shows "없음" only when the session has no items at all. Otherwise it
        // means everything was handled and reads "모두 조치함".
        return st switch
        {
            RemedyStage.점검 => s.ScoreAfter is int after ? $"점수 {s.ScoreBefore} → {after}" : $"점수 {s.ScoreBefore}",
            RemedyStage.점검결과 => $"문제 {s.Items.Count}건 (위험 {s.DangerBefore})",
            RemedyStage.자동조치 or RemedyStage.수동조치 => All(st) == 0 ? "없음" : $"남은 {Left(st)} / {All(st)}건",
            _ => Left(RemedyStage.미조치) == 0 ? (s.Items.Count == 0 ? "없음" : "모두 조치함") : $"{Left(RemedyStage.미조치)}건",
        };
    }

    /// <summary>이 세션에서 지금 머물 단계 — 남은 자동 조치 → 남은 수동 조치 → 한 일 중 미해결 → 점검 결과 순.</summary>
    public static RemedyStage Current(RemedySession? s)
    {
        if (s == null) return RemedyStage.점검;
        // The checks run in priority order, so any open automatic fix keeps the user on stage ③,
        // even if manual work is also waiting.
        if (s.Items.Any(i => i.Kind == RemedyKind.Auto && IsTodo(i))) return RemedyStage.자동조치;
        if (s.Items.Any(i => InStage(i, RemedyStage.수동조치) && IsTodo(i))) return RemedyStage.수동조치;
        // A line that was done but never confirmed Resolved, such as AutoDone or UserDone, lands
        // here until a recheck settles it.
        if (s.Items.Any(i => IsDone(i) && i.State != RemedyState.Resolved)) return RemedyStage.미조치;
        return RemedyStage.점검결과;
    }

    /// <summary>
    /// 이 줄이 '한 일'인가 — 자동 조치 완료, 수동 조치 완료(UserDone), 해결 확인됨(Resolved).
    /// </summary>
    public static bool IsDone(RemedyItem i) => i.State is RemedyState.AutoDone or RemedyState.UserDone
        or RemedyState.Resolved;

    /// <summary>아직 할 조치가 남은 줄 — 조치 없음이 아니고 아직 손대지 않음.</summary>
    public static bool IsTodo(RemedyItem i) => !i.NoFix && !i.ActedAt.HasValue
        && i.State is RemedyState.Open or RemedyState.AutoFailed or RemedyState.Remaining;

    /// <summary>조치를 실행했는데 아직 다시 점검해서 확인하지 않은 줄 — 허위성공 방지의 판정값. HistoryPending 은 따로 묻는다.</summary>
    public static bool AwaitsRecheck(RemedyItem i) => !i.NoFix && i.ActedAt.HasValue
        && i.State is not RemedyState.Resolved and not RemedyState.HistoryPending;

    /// <summary>아직 할 조치 — 위험한 것 먼저 → 자동 조치 → 설정 보조 → 수동 조치</summary>
    public static List<RemedyItem> Todo(RemedySession s) =>
        s.Items.Where(IsTodo).OrderBy(i => i.Before != Status.Danger ? 1 : 0).ThenBy(i => i.Kind == RemedyKind.Auto ? 0 : (i.Helper ? 1 : 2)).ToList();

    /// <summary>줄을 한 줄로 (말풍선·보고서 공용)</summary>
    public static string Line(RemedyItem i) =>
        $"[{StatusText.Korean(i.Before)}] {i.Item} — {Remedy.GroupText(i, i.Helper)} · {Remedy.StateText(i.State)}";

    /// <summary>'조치 후 확인' 요약 (말풍선·보고서 공용). outsideChangeAt = Zennerix 밖 변경(새 설치·수동 정리) 시각 — null 이면 감지 못한 것.</summary>
    public static string Summary(RemedySession s, DateTime? now = null, DateTime? bootTime = null, DateTime? outsideChangeAt = null)
    {
        // Final splits the session into done, left and help-text lists. Those counts drive the
        // three blocks below.
        var (done, left, solutions) = Remedy.Final(s);
        var todo = Todo(s);
        var nl = "\n";
        string t =
            $"■ 점검 내용: 점수 {s.ScoreBefore}" + (s.ScoreAfter is int a ? $" → {a}" : "") +
            $" · 문제 {s.Items.Count}건 (위험 {s.DangerBefore} · 주의 {s.WarnBefore}) · {Remedy.MethodCounts(s)}";
        // Each block lists at most 6 entries and cuts each one to 150 characters. For example, 9
        // done entries print 6 lines and then "… 외 3건".
        t += $"{nl}■ 조치 {done.Count}건 (해결 확인 {s.Items.Count(i => i.State == RemedyState.Resolved)}건)" + line(done);
        t += $"{nl}■ 미조치 {left.Count}건" + (left.Count == 0 ? " — 남은 문제 없음" : line(left));
        if (solutions.Count > 0) t += nl + "■ 해결 방법" + line(solutions);
        if (todo.Count > 0) t += $"{nl}{nl}다음 할 일 {todo.Count}건: " +
                string.Join(", ", todo.Take(4).Select(i => i.Item + "(" + Remedy.GroupText(i, i.Helper) + ")")) +
                " — 같은 조치는 다시 실행하지 않고 아직 안 쓴 방법만 안내합니다.";

        // 허위성공 방지: 조치만 하고 '다시 점검'을 안 누르면 아직 미조치로 본다
        int needCheck = s.Items.Count(i => i.State is RemedyState.AutoDone or RemedyState.UserDone);
        // This counts by state alone, unlike AwaitsRecheck, so no-fix lines that are in a done
        // state are counted too.
        if (needCheck > 0) t += $"{nl}{nl}조치했지만 아직 확인하지 않은 {needCheck}건은 [다시 점검해서 결과 확인]으로 실제 값을 봐야 '해결'이 됩니다.";
        // The dead-end notice needs at least one completed recheck, no to-do left, a blocked
        // recheck and something still unresolved. It then suggests the user-fix path if that is
        // still allowed, or otherwise explains that it was already used.
        if (todo.Count == 0 && s.VerifiedAt != null && !CanRecheck(s, now, bootTime, outsideChangeAt) && HasRemaining(s))
            t += nl + nl + "■ Zennerix 가 더 할 수 있는 조치가 없습니다. " +
                (CanUserFix(s, now, bootTime, outsideChangeAt) ? RecheckBlockedText(s) : UserFixUsedText(s));
        return t;

        // 결과 요약의 열린 줄 한 덩어리 — 6줄까지만, 긴 줄은 자른다
        string line(List<string> l) =>
            string.Concat(l.Take(6).Select(x => nl + "   · " + (x.Length > 150 ? x[..150] + "…" : x))) +
            (l.Count > 6 ? $"{nl}   · … 외 {l.Count - 6}건 (결과 보고서)" : "");
    }

    /// <summary>다시 점검해서 새 결과를 볼 수 있는가 — 직전 점검 후 실행한 조치·다시 시작·시간·외부 변경 중 하나라도 있으면</summary>
    public static bool CanRecheck(RemedySession s, DateTime? now = null, DateTime? bootTime = null, DateTime? outsideChangeAt = null)
    {
        // Before the first recheck there is nothing to compare against, so a recheck is offered
        // once anything was acted on or done.
        if (s.VerifiedAt is not DateTime t)
            return s.Items.Any(i => i.ActedAt != null || IsDone(i)); // 처음엔 조치했으면 다시 점검
        if (ChangedSince(s, t, now, bootTime, outsideChangeAt)) return true;
        // A user-fix press made after the last recheck allows exactly one more recheck. A press
        // made before it does not.
        return s.UserFixedAt is DateTime u && u > t;                 // 점검 뒤에 직접 했다고 눌렀으면 한 번 더
    }

    /// <summary>
    /// Null bootTime or outsideChangeAt make their comparisons false, as does an item with no
    /// ActedAt. So only real events, or 24 hours passing, count as a change. For example, with a
    /// recheck at 10:00 and no events, a recheck reopens at 10:00 the next day.
    /// </summary>
    private static bool ChangedSince(RemedySession s, DateTime t, DateTime? now, DateTime? bootTime, DateTime? outsideChangeAt) =>
        s.Items.Any(i => i.ActedAt > t || i.Attempts.Any(a => a.At > t)) ||
        bootTime > t || outsideChangeAt > t ||
        (now ?? DateTime.Now) - t >= TimeSpan.FromHours(24);

    /// <summary>[해결 방법대로 직접 했어요 → 다시 점검] 을 또 눌러도 되는가 — 직전에 눌렀으면 그 뒤로 조치·다시 시작·시간·Zennerix 밖 변경이 있어야 다시</summary>
    public static bool CanUserFix(RemedySession s, DateTime? now = null, DateTime? bootTime = null, DateTime? outsideChangeAt = null) =>
        s.UserFixedAt is not DateTime t || ChangedSince(s, t, now, bootTime, outsideChangeAt);

    /// <summary>[해결 방법대로 직접 했어요] 을 이미 눌러 다시 누를 수 없을 때의 안내</summary>
    public static string UserFixUsedText(RemedySession s) =>
        $"[{UserFixedChoice}]은 {s.UserFixedAt:MM-dd HH:mm}에 이미 눌렀고 다시 점검 결과가 같았습니다 — 같은 선택을 반복하지 않습니다. " +
        "남은 문제를 실제로 해결(예: 외장 드라이브 연결 → [백업·복구] › 백업 마법사)하거나 PC 를 다시 시작하면 다시 확인할 수 있습니다.";

    /// <summary>같은 다시 점검을 막을 때의 안내</summary>
    public static string RecheckBlockedText(RemedySession s) =>
        $"이미 {s.VerifiedAt:MM-dd HH:mm}에 다시 점검했고 그 뒤로 실행한 조치가 없어 같은 점검을 반복하지 않습니다 (결과가 같습니다). " +
        $"남은 문제는 '해결 방법'대로 직접 한 뒤 [{UserFixedChoice}]을 누르거나, 새로 조치하거나 PC 를 다시 시작한 뒤 다시 점검하세요.";

    /// <summary>
    /// HistoryPending counts as settled, the same as Resolved, so it never keeps the user-fix path
    /// or the dead-end notice alive.
    /// </summary>
    public static bool HasRemaining(RemedySession s) => s.Items.Any(i => i.State is not RemedyState.Resolved and not RemedyState.HistoryPending);

    /// <summary>조치 끝난 뒤 안내 선택지</summary>
    public static List<string> Choices(RemedySession s, DateTime? now = null, DateTime? bootTime = null, DateTime? outsideChangeAt = null)
    {
        var c = new List<string>();
        int todo = Todo(s).Count;
        int unchecked_ = s.Items.Count(AwaitsRecheck);
        bool canCheck = CanRecheck(s, now, bootTime, outsideChangeAt);
        // When only unconfirmed actions remain, the verdict-style recheck goes first so a false
        // success is caught before anything else.
        if (todo == 0 && unchecked_ > 0 && canCheck) c.Add($"다시 점검해서 결과 확인 (실행한 {unchecked_}건 판정 → 안 됐으면 다음 방법)"); // 허위성공 방지: 먼저 확인
        if (todo > 0) c.Add($"남은 할 일 이어서 하기 ({todo}건, 하나씩 안내)");
        // This is the plain recheck. It is skipped when the verdict-style one was added, so both
        // never appear together.
        if (!(todo == 0 && unchecked_ > 0) && canCheck) c.Add("다시 점검해서 결과 확인"); // 위에서 판정 선택지를 넣었으면 겹치지 않게
        // '해결 방법대로 직접 했어요' — 다시 점검할 수 없고 남은 문제가 있을 때만
        if (!canCheck && todo == 0 && s.VerifiedAt is not null && HasRemaining(s) && CanUserFix(s, now, bootTime, outsideChangeAt))
            c.Add(UserFixedChoice);
        // Report and exit are always offered, so the list is never empty.
        c.Add("결과 보고서 보기");
        c.Add("끝내기 (나중에 홈의 [남은 할 일 이어서 하기])");
        return c;
    }

    // 단계 표시 순서: RemedyStage 정의 순서 그대로.
    public static readonly RemedyStage[] Stages = Enum.GetValues<RemedyStage>();
}
