/*
 * Follows a remediation session from the problems of one scan, through automatic fixes and a
 * recheck, to the final verdict. A second fact saves the session and checks that a ledger on disk
 * steers a failed item to another method.
 */
using System.IO;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;

namespace Zennerix.Tests;

public class RemediationTests
{
    private static readonly DateTime T0 = new(2026, 4, 6, 10, 0, 0);

    /// <summary>
    /// The three non-Ok results become session items; the Ok clock result does not.
    /// </summary>
    private static ResultSet Before()
    {
        var rs = new ResultSet();
        rs.Add("디스크", "C 드라이브 용량", Status.Warn, "8%");
        rs.Add("보안", "Windows 방화벽", Status.Danger, "꺼짐");
        rs.Add("하드웨어", "배터리", Status.Warn, "설계 용량의 40%");
        rs.Add("앱 설정", "PC 시계", Status.Ok, "정상");
        return rs;
    }

    private static FixPlan Ran(params (FixKey Key, string Status)[] items)
    {
        var plan = new FixPlan();
        foreach (var (k, st) in items) plan.Items.Add(new FixPlanItem { Key = k, Title = FixCatalog.All[k].Title, Status = st });
        return plan;
    }

    [Fact]
    public void Create_apply_verify_and_final_judge_each_problem_by_the_recheck()
    {
        var s = Remedy.Create(Before(), "C", T0, "PC-1", new RemedyLedger());
        // Keys are category|name. The Danger firewall result comes ahead of the two Warn results,
        // which keep the order they were added in.
        Assert.Equal(["보안|Windows 방화벽", "디스크|C 드라이브 용량", "하드웨어|배터리"], s.Items.Select(i => i.Key));
        Assert.Equal((FixKey?)FixKey.FirewallOn, s.Items[0].Fix);
        Assert.True(Remedy.IsNoAction(s.Items[2]));

        // Both plan entries are counted, but only the plain 성공 status marks an item AutoDone and
        // puts it in Executed. The disk entry, whose status carries the (모의) suffix, stays Open.
        Assert.Equal(2, Remedy.ApplyAutoResults(s, Ran((FixKey.FirewallOn, "성공"), (FixKey.Cleanup, "성공 (모의)")), T0.AddMinutes(5), "자동 조치"));
        Assert.Equal(RemedyState.AutoDone, s.Items[0].State);
        Assert.Equal(RemedyState.Open, s.Items[1].State);
        Assert.Equal(["fix:FirewallOn"], Remedy.Executed(s));

        var after = new ResultSet();
        after.Add("보안", "Windows 방화벽", Status.Ok, "켜짐");
        after.Add("디스크", "C 드라이브 용량", Status.Warn, "8%");
        after.Add("하드웨어", "배터리", Status.Warn, "설계 용량의 40%");
        after.Add("오류", "블루스크린 (30일)", Status.Warn, "1회");
        // The recheck decides each item. The firewall, now Ok, is Resolved; the unchanged Warn
        // results stay Open; the blue-screen result, absent before, becomes the one new issue.
        Remedy.Verify(s, after, T0.AddMinutes(20));

        Assert.Equal(RemedyState.Resolved, s.Items[0].State);
        Assert.Equal(RemedyState.Open, s.Items[1].State);
        Assert.Single(s.NewIssues);
        var (done, notDone, solutions) = Remedy.Final(s);
        Assert.Single(done);
        Assert.Equal(2, notDone.Count);
        Assert.Contains(solutions, x => x.StartsWith("배터리: 조치 불가", StringComparison.Ordinal));
        Assert.StartsWith("점수 75 → 85 · 해결 1/3건", Remedy.Conclusion(s));
    }

    [Fact]
    public void Advance_moves_a_failed_method_to_the_next_one_through_the_saved_ledger()
    {
        var dir = Path.Combine(Path.GetTempPath(), "zx-remedy-" + Guid.NewGuid());
        var file = Path.Combine(dir, "조치세션_현재.json");
        var s = Remedy.Create(Before(), "C", T0, "PC-1", RemedyLedger.Load(dir));
        Remedy.ApplyAutoResults(s, Ran((FixKey.Cleanup, "실패: 접근 거부")), T0.AddMinutes(5), "자동 조치");
        Remedy.Save(file, s);

        var ledger = RemedyLedger.Load(dir);
        // A ledger loaded fresh from the same directory already records the failed Cleanup, so the
        // attempt reached disk and not only memory.
        Assert.True(ledger.Tried("디스크|C 드라이브 용량", "fix:Cleanup"));
        s = Remedy.Load(file)!;
        // Advance uses the ledger to give the disk item a method other than the one tried, and
        // leaves the item Open as a to-do.
        var steps = Remedy.Advance(s, ledger, T0.AddMinutes(6));
        var item = s.Items.Single(i => i.Key == "디스크|C 드라이브 용량");
        Assert.Single(steps);
        Assert.NotEqual((FixKey?)FixKey.Cleanup, item.Fix);
        Assert.Equal(RemedyState.Open, item.State);
        Assert.True(FollowUp.IsTodo(item));
        Directory.Delete(dir, true);
    }
}
