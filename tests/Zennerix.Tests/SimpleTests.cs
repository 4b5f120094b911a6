/*
 * Runs the one-click flow against a fake set of steps that logs which steps did real work. The
 * flow runs once with the fixes approved and once with approval withheld.
 */
using Zennerix.Core.Simple;

namespace Zennerix.Tests;

public class SimpleTests
{
    /// <summary>
    /// DiagnoseInfo carries 70 and 1, which reappear in the conclusion, and recheck returns 85. A
    /// step can be skipped three ways: null feedback, LearnAllowed false with a send that throws if
    /// reached, and an update check that throws StepSkippedException.
    /// </summary>
    private sealed class Steps(int autoFixes, int? approved) : IOneClickSteps
    {
        public List<string> Calls { get; } = [];
        public Task<DiagnoseInfo> DiagnoseAsync(CancellationToken ct) { Calls.Add("diagnose"); return Task.FromResult(new DiagnoseInfo(70, 3, autoFixes, 1)); }
        public Task<string> AnalyzeAsync(CancellationToken ct) => Task.FromResult("분석");
        public Task<int?> ApproveFixesAsync(CancellationToken ct) => Task.FromResult(approved);
        public Task<string> ApplyFixesAsync(CancellationToken ct) { Calls.Add("apply"); return Task.FromResult("고침"); }
        public Task<int> RecheckAsync(CancellationToken ct) { Calls.Add("recheck"); return Task.FromResult(85); }
        public Task<string> ReportAsync(bool afterFix, CancellationToken ct) { Calls.Add("report " + afterFix); return Task.FromResult("보고서"); }
        public Task<string?> FeedbackAsync(CancellationToken ct) => Task.FromResult<string?>(null);
        public bool LearnAllowed => false;
        public Task<string> LearnSendAsync(CancellationToken ct) => throw new InvalidOperationException();
        public Task<string> UpdateCheckAsync(CancellationToken ct) => throw new StepSkippedException("서버 없음");
    }

    [Fact]
    public async Task One_click_applies_only_after_approval_and_rechecks_before_the_report()
    {
        var yes = new Steps(autoFixes: 2, approved: 2);
        var r = await OneClickFlow.RunAsync(yes, () => DateTime.UtcNow, null, CancellationToken.None);
        Assert.Equal(["diagnose", "apply", "recheck", "report True"], yes.Calls);
        // All nine StepKind values appear once and in order. The last three end 건너뜀 without
        // failing the run.
        Assert.Equal(Enumerable.Range(0, 9).Select(i => (StepKind)i), r.Steps.Select(s => s.Step));
        Assert.Equal([StepState.완료, StepState.완료, StepState.완료, StepState.완료, StepState.완료, StepState.완료,
            StepState.건너뜀, StepState.건너뜀, StepState.건너뜀], r.Steps.Select(s => s.State));
        Assert.Equal("조치 뒤 점수 70 → 85 · 직접 할 일 1건", OneClickFlow.Conclusion(r));

        var no = new Steps(autoFixes: 2, approved: null);
        r = await OneClickFlow.RunAsync(no, () => DateTime.UtcNow, null, CancellationToken.None);
        // A null approval means apply and recheck never run, and the report is made with afterFix
        // false.
        Assert.Equal(["diagnose", "report False"], no.Calls);
        Assert.Equal(StepState.건너뜀, r.Steps.Single(s => s.Step == StepKind.조치).State);
    }
}
