/*
 * Checks that ConnectGuide marks the first unfinished connection step as ready, with the connect
 * button and the last error in its detail, and leaves the later steps waiting; a set server URL is
 * enough for the first step to count as done.
 */
using Zennerix.Core.Remote;

namespace Zennerix.Tests;

public class ConnectGuideTests
{
    [Fact]
    public void FirstUnfinishedStepIsTheOneToDoAndLaterStepsWait()
    {
        var connected = new RemoteState { ServerUrl = "https://console.test", LastError = "시간 초과" };
        var steps = ConnectGuide.Steps(ConnectGuide.From(connected, 0, new DateTime(2026, 1, 5, 9, 0, 0)));

        Assert.Equal([ConnectGuide.State.Done, ConnectGuide.State.Ready, ConnectGuide.State.Waiting, ConnectGuide.State.Waiting],
            steps.Select(s => s.State));
        Assert.Equal(ConnectGuide.ConnectTitle, steps[1].Button);
        Assert.Contains("시간 초과", steps[1].Detail);
        Assert.Contains("2. 상태 보내기", ConnectGuide.Summary(steps));
    }
}
