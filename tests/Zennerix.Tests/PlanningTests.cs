/*
 * Covers the fix-planning steps: parsing which items were approved, building a plan from check
 * results and saving and loading it, and running changes through ChangeExecutor with a CSV change
 * log. A fixed clock keeps the times in the plan and the log rows exact.
 */
using System.IO;
using Zennerix.Core.Planning;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

public class PlanningTests
{
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    [Fact]
    public void ApprovalParser_accepts_lists_and_all_and_refuses_out_of_range()
    {
        // Numbers are sorted and duplicates removed. "a" selects every item up to the count.
        Assert.Equal([1, 3], ApprovalParser.Parse("3, 1,3", 3));
        Assert.Equal([1, 2], ApprovalParser.Parse("a", 2));
        Assert.Null(ApprovalParser.Parse("", 3));
        // Zero, a number over the count, a non-number or empty input rejects the whole answer with
        // null.
        Assert.Null(ApprovalParser.Parse("0,2", 3));
        Assert.Null(ApprovalParser.Parse("4", 3));
        Assert.Null(ApprovalParser.Parse("1,x", 3));
    }

    [Fact]
    public void Build_maps_issues_to_fixes_in_catalog_order_and_round_trips()
    {
        var rs = new ResultSet();
        rs.Add("업데이트", "재부팅 대기", Status.Warn, "예");
        rs.Add("보안", "Windows 방화벽", Status.Danger, "꺼짐");
        rs.Add("디스크", "C 드라이브 용량", Status.Warn, "5%");
        rs.Add("디스크", "D 드라이브 용량", Status.Warn, "5%");
        rs.Add("앱 설정", "PC 시계", Status.Ok, "정상");
        var plan = FixPlanBuilder.Build(rs, "C", new DateTime(2026, 5, 1, 9, 30, 0), "1.0");

        // The two disk warnings give a single Cleanup item. Items follow catalog order, not the
        // order of the results, and the OK result gives no item.
        Assert.Equal([FixKey.Cleanup, FixKey.FirewallOn, FixKey.Restart], plan.Items.Select(i => i.Key));
        Assert.Equal([1, 2, 3], plan.Items.Select(i => i.No));
        // The expected score is 70.
        Assert.Equal(100 - 15 - 15, plan.Score);
        Assert.Equal("2026-05-01 09:30", plan.Created);

        var file = Path.Combine(Path.GetTempPath(), "zx-plan-" + Guid.NewGuid() + ".json");
        PlanStore.Save(plan, file);
        // The fix key is saved as its name, not as a number.
        Assert.Contains("\"FirewallOn\"", File.ReadAllText(file));
        Assert.Equal(plan.Items.Select(i => i.Key), PlanStore.Load(file)!.Items.Select(i => i.Key));
        File.WriteAllText(file, "{ broken");
        // A file that is not valid JSON loads as null instead of throwing.
        Assert.Null(PlanStore.Load(file));
        File.Delete(file);

        // The key for a manual plan is matched ignoring case; an unknown key gives null.
        Assert.Equal(FixKey.TimeSync, FixPlanBuilder.Manual("timesync", DateTime.Now, "1")!.Items[0].Key);
        Assert.Null(FixPlanBuilder.Manual("Nope", DateTime.Now, "1"));
    }

    [Fact]
    public async Task Executor_dry_run_runs_nothing_and_failures_are_recorded_not_thrown()
    {
        var file = Path.Combine(Path.GetTempPath(), "zx-log-" + Guid.NewGuid() + ".csv");
        var clock = new FixedClock(new DateTime(2026, 5, 1, 9, 30, 5));
        bool ran = false;
        var dry = new ChangeExecutor(new CsvChangeLog(file, clock), dryRun: true);
        // A dry run returns true without calling the action.
        Assert.True(await dry.RunAsync("모의 \"작업\"", _ => { ran = true; return Task.CompletedTask; }));
        Assert.False(ran);

        var real = new ChangeExecutor(new CsvChangeLog(file, clock));
        // An exception from the action is turned into false and a failure row.
        Assert.False(await real.RunAsync("깨지는 작업", _ => throw new IOException("디스크 없음")));
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // A token already cancelled throws instead of being recorded, so no row is written for it
        // and there are only two rows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => real.RunAsync("취소", _ => Task.CompletedTask, cts.Token));

        var rows = SimpleCsv.Read(file);
        Assert.Equal(2, rows.Count);
        // The dry-run row records the mode and a "not run" result, and the description's double
        // quotes are gone in the stored row.
        Assert.Equal(["2026-05-01 09:30:05", "모의", "모의 작업", "모의 (실행 안 함)"], rows[0]);
        Assert.Equal(["실제", "깨지는 작업", "실패: 디스크 없음"], rows[1].Skip(1));
        File.Delete(file);
    }
}
