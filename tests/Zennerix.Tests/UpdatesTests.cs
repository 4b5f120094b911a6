/*
 * Drives the agent update swap on real folders. A work folder is named for the version, a run
 * folder holds the new files, and an install folder holds the old exe plus a settings file that
 * only the install has. Fake hosts decide whether the service stops and whether the new version is
 * healthy. The journal read back from the work folder shows whether a swap was left unfinished.
 */
using System.IO;
using Zennerix.Core.Commercial;
using Zennerix.Core.Updates;

namespace Zennerix.Tests;

public class UpdatesTests
{
    /// <summary>
    /// Running starts true and follows StopService and StartService, so the fact can see the
    /// service restarted after a rollback. Pause does nothing, so retries never wait.
    /// </summary>
    private sealed class Host(bool healthy) : IAgentUpdateHost
    {
        public bool Running { get; private set; } = true;
        public bool ServiceRunning() => Running;
        public void StopService() => Running = false;
        public void StartService() => Running = true;
        public bool Healthy(string targetDir, string version, out string why) { why = healthy ? "" : "새 exe 가 정상 실행되지 않음"; return healthy; }
        public void Pause(int attempt) { }
    }

    private static (string Work, string Run, string Install) Dirs()
    {
        var root = Path.Combine(Path.GetTempPath(), "zx-swap-" + Guid.NewGuid().ToString("N"));
        // The work folder's parent is the unique root, which is why cleanup deletes
        // Path.GetDirectoryName(work).
        var d = (Path.Combine(root, "1.2.0"), Path.Combine(root, "run"), Path.Combine(root, "install"));
        foreach (var p in new[] { d.Item1, d.Item2, d.Item3 }) Directory.CreateDirectory(p);
        File.WriteAllText(Path.Combine(d.Item3, "DravoRia.exe"), "old");
        File.WriteAllText(Path.Combine(d.Item3, "appsettings.json"), "mine");
        File.WriteAllText(Path.Combine(d.Item2, "DravoRia.exe"), "new");
        File.WriteAllText(Path.Combine(d.Item2, "Zennerix.Core.dll"), "new");
        return d;
    }

    [Fact]
    public void Swap_rolls_back_to_the_old_files_when_the_new_version_is_unhealthy_and_commits_when_healthy()
    {
        var (work, run, install) = Dirs();
        var host = new Host(healthy: false);
        var r = new AgentUpdateSwap(work, host, () => DateTime.UtcNow).Apply(run, install, "1.2.0");
        Assert.Equal((false, "ROLLED_BACK"), (r.Installed, r.Code));
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "DravoRia.exe")));
        // The rollback also removes a file the update added, not only restores the replaced exe.
        Assert.False(File.Exists(Path.Combine(install, "Zennerix.Core.dll")));
        Assert.True(host.Running);
        Assert.False(AgentUpdateSwap.Unfinished(AgentUpdateSwap.Read(work)));

        // The same work folder is reused after the rollback, and its finished journal does not
        // block a second apply.
        r = new AgentUpdateSwap(work, new Host(healthy: true), () => DateTime.UtcNow).Apply(run, install, "1.2.0");
        Assert.Equal((true, "INSTALLED"), (r.Installed, r.Code));
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "DravoRia.exe")));
        // appsettings.json is not in the run folder, so the installed copy keeps its content
        // through the swap.
        Assert.Equal("mine", File.ReadAllText(Path.Combine(install, "appsettings.json")));
        Assert.Equal("Committed", AgentUpdateSwap.Read(work)!.State);
        Directory.Delete(Path.GetDirectoryName(work)!, true);
    }

    [Fact]
    public void Recover_finishes_a_rollback_that_failed_part_way()
    {
        var (work, run, install) = Dirs();
        // The service will not stop for the rollback, so the new files stay and the journal is
        // left unfinished.
        var r = new AgentUpdateSwap(work, new StuckHost(), () => DateTime.UtcNow).Apply(run, install, "1.2.0");
        Assert.Equal("ROLLBACK_FAILED", r.Code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(install, "DravoRia.exe")));
        Assert.True(AgentUpdateSwap.Unfinished(AgentUpdateSwap.Read(work)));

        // Recover reads the unfinished journal, completes the rollback and records RolledBack.
        r = new AgentUpdateSwap(work, new Host(true), () => DateTime.UtcNow).Recover(install);
        Assert.Equal("ROLLED_BACK", r.Code);
        Assert.Equal("old", File.ReadAllText(Path.Combine(install, "DravoRia.exe")));
        Assert.False(File.Exists(Path.Combine(install, "Zennerix.Core.dll")));
        Assert.Equal("RolledBack", AgentUpdateSwap.Read(work)!.State);
        Directory.Delete(Path.GetDirectoryName(work)!, true);
    }

    private sealed class StuckHost : IAgentUpdateHost
    {
        /// <summary>
        /// The first stop, made for the swap, succeeds. The second, made for the rollback, throws.
        /// Because the health check always fails, a rollback is forced and then breaks part way.
        /// </summary>
        private int _stops;
        public bool ServiceRunning() => true;
        public void StopService() { if (++_stops > 1) throw new InvalidOperationException("서비스가 멈추지 않음"); }
        public void StartService() { }
        public bool Healthy(string targetDir, string version, out string why) { why = "버전 다름"; return false; }
        public void Pause(int attempt) { }
    }
}
