/*
 * Checks how the readiness score weighs each item level, and how an absent backup drill is judged.
 */
using Zennerix.Core.Readiness;

namespace Zennerix.Tests;

public class ReadinessTests
{
    [Fact]
    public void Score_counts_partial_as_half_and_leaves_unknowns_out()
    {
        var items = new List<ReadyItem>
        {
            new("av", "백신", 15, ReadyLevel.충족, "", ""),
            new("patch", "패치", 15, ReadyLevel.부분, "", ""),
            new("eol", "OS", 10, ReadyLevel.미충족, "", ""),
            new("fw", "방화벽", 5, ReadyLevel.충족, "", ""),
            new("rdp", "RDP", 10, ReadyLevel.확인필요, "", ""),
            new("mfa", "다중 인증", 0, ReadyLevel.확인필요, "", ""),
        };
        var (score, basis) = InsuranceReadiness.Score(items);
        // Earned 15 + 15/2 + 5 = 27.5 out of 15+15+10+5 = 45 counted weight, and 27.5 / 45 gives
        // 61.1. The two 확인필요 items add to neither side.
        Assert.Equal(61.1, score);
        Assert.Contains("직접 확인 2개 제외", basis);
        // A list holding only a 확인필요 item has no counted weight, so no score is produced.
        Assert.Null(InsuranceReadiness.Score([items[4]]).Score);
        Assert.Contains("<td class=미충족>", InsuranceReadiness.Html(items, "PC", "1.0", new DateTime(2026, 5, 1)));
    }

    [Fact]
    public void A_drill_never_run_fails_the_tested_backup_item()
    {
        // Only the clock and OS build are set, so there is no drill result for the tested item.
        var items = InsuranceReadiness.Evaluate(new ReadinessInputs { NowLocal = new DateTime(2026, 5, 1), OsBuild = 26100 });
        Assert.Equal(ReadyLevel.미충족, items.Single(i => i.Id == "tested").Level);
    }
}
