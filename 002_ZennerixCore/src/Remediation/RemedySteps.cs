
namespace Zennerix.Core.Remediation;

/// <summary>콘솔이 따라가는 조치 단계 — ① 점검,② 결과,③ 자동조치,④ 수동조치,⑤ 조치완료,⑥ 미조치.</summary>
public static class RemedySteps
{
    /// <summary>
    /// These values are the indexes of the Labels list, in the same ① to ⑥ order. Done and Filter
    /// switch on them.
    /// </summary>
    public const int Check = 0, Results = 1, Auto = 2, Manual = 3, Completed = 4, Todo = 5;

    /// <summary>자동 대응이 있는 항목인가 — 자동 조치(③) 단계에서 처리해야 할 대상.
    /// <paramref name="backupReady"/> 는 조치 방식 판단에 그대로 넘긴다.</summary>
    public static bool IsAuto(RemedyItem i, bool backupReady = false) => AutoCoverage.Way(i, backupReady) <= FixWay.Agent;

    /// <summary>안내를 따라 직접 해야 하는 항목인가 — 수동 조치(④) 단계에서 처리해야 할 대상.</summary>
    public static bool IsManual(RemedyItem i, bool backupReady = false) => AutoCoverage.Way(i, backupReady) == FixWay.Guided;

    /// <summary>단계 라벨 — 세션이 있으면 단계별 건수를 붙인다.</summary>
    public static List<string> Labels(RemedySession? s, bool backupReady = false) => s == null
        ? ["① 점검", "② 점검 결과", "③ 자동 조치", "④ 수동 조치", "⑤ 조치 완료", "⑥ 미조치"]
        : [$"① 점검 (다시)",
           $"② 점검 결과 {s.Items.Count}건",
           $"③ 자동 조치 {s.Items.Count(i => IsAuto(i, backupReady) && FollowUp.IsDone(i))}/{s.Items.Count(i => IsAuto(i, backupReady))}",
           $"④ 수동 조치 {s.Items.Count(i => IsManual(i, backupReady) && FollowUp.IsDone(i))}/{s.Items.Count(i => IsManual(i, backupReady))}",
           $"⑤ 조치 완료 {s.Items.Count(FollowUp.IsDone)}건",
           $"⑥ 미조치 {FollowUp.Todo(s).Count}건"];

    /// <summary>이 단계를 마쳤나.</summary>
    public static bool Done(RemedySession? s, int step, bool backupReady = false) => s != null && step switch
    {
        Check or Results => true,
        Auto => s.Items.Where(i => IsAuto(i, backupReady)).All(i => !FollowUp.IsTodo(i)),
        Manual => s.Items.Where(i => IsManual(i, backupReady)).All(i => !FollowUp.IsTodo(i)),
        Completed => s.Items.Any(FollowUp.IsDone),
        _ => FollowUp.Todo(s).Count == 0
    };

    public static List<RemedyItem> Filter(RemedySession s, int step, bool backupReady = false) => step switch
    {
        Auto => s.Items.Where(i => IsAuto(i, backupReady)).ToList(),
        Manual => s.Items.Where(i => IsManual(i, backupReady)).ToList(),
        Completed => s.Items.Where(FollowUp.IsDone).ToList(),
        Todo => FollowUp.Todo(s),
        _ => s.Items.ToList()
    };
}
