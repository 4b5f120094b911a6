/*
 * Exercises three platform helpers: editing a PATH string, removing old temp files through a
 * change executor that writes a CSV log, and ending an external tool once its timeout passes. The
 * cleanup and timeout facts start the ln and sleep programs, so those tools must be on the PATH.
 * Each fact makes its own folders under the system temp path.
 */
using System.Diagnostics;
using System.IO;
using DravoRia.Platform;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

public class PlatformTests
{
    /// <summary>
    /// Every time the code under test reads comes from this one fixed moment, so file ages and log
    /// timestamps are predictable.
    /// </summary>
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    [Fact]
    public void PathVariable_matches_case_and_trailing_backslash_and_keeps_other_entries()
    {
        const string path = @"%SystemRoot%\system32;C:\Program Files\Zennerix\;D:\Tools";
        // Matching ignores letter case and the trailing backslash on the stored entry.
        Assert.True(PathVariable.Contains(path, @"c:\program files\zennerix"));
        Assert.Equal(@"%SystemRoot%\system32;D:\Tools", PathVariable.Remove(path, @"C:\Program Files\Zennerix"));
        // A trailing separator on the existing value does not leave an empty entry between A and
        // B.
        Assert.Equal(@"A;B", PathVariable.Add("A;", "B"));
        Assert.False(PathVariable.Contains(PathVariable.Remove(path, @"C:\Program Files\Zennerix"), @"C:\Program Files\Zennerix"));
    }

    [Fact]
    public async Task TempCleaner_removes_old_files_only_and_never_follows_a_link()
    {
        var root = Path.Combine(Path.GetTempPath(), "zx-clean-" + Guid.NewGuid().ToString("N"));
        var temp = Directory.CreateDirectory(Path.Combine(root, "Temp")).FullName;
        var outside = Directory.CreateDirectory(Path.Combine(root, "Documents")).FullName;
        var now = new DateTime(2026, 5, 1, 12, 0, 0);
        string Make(string dir, string name, int daysOld)
        {
            var f = Path.Combine(dir, name);
            // Every file holds ten bytes, so the freed total shows exactly how many files went.
            File.WriteAllText(f, "0123456789");
            File.SetLastWriteTime(f, now.AddDays(-daysOld));
            return f;
        }
        var old = Make(temp, "old.tmp", 3);
        var fresh = Make(temp, "fresh.tmp", 0);
        var kept = Make(outside, "report.docx", 30);
        // A link inside the temp folder pointing at a folder outside it.
        using (var ln = Process.Start(new ProcessStartInfo("ln", $"-s \"{outside}\" \"{Path.Combine(temp, "link")}\"") { UseShellExecute = false }))
            ln!.WaitForExit();
        try
        {
            var exec = new ChangeExecutor(new CsvChangeLog(Path.Combine(root, "change_log.csv"), new FixedClock(now)));
            var cleaner = new TempCleaner(exec, new FixedClock(now), [outside]);

            // With a one-day limit, old.tmp (3 days) goes and fresh.tmp (0 days) stays.
            // report.docx (30 days) is inside the temp folder only through the link.
            var freed = await cleaner.RemoveOldFilesAsync(temp, 1, CancellationToken.None);

            Assert.Equal(10, freed);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(fresh));
            Assert.True(File.Exists(kept));
            // Documents is in the list given to the cleaner's constructor, and a direct run over
            // it frees nothing and keeps its 30-day-old file.
            Assert.Equal(0, await cleaner.RemoveOldFilesAsync(outside, 1, CancellationToken.None));
            Assert.True(File.Exists(kept));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Native_kills_a_tool_that_runs_past_its_timeout()
    {
        var sw = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => Native.RunChangeAsync("sleep", "30", TimeSpan.FromMilliseconds(300), CancellationToken.None));
        // The sleep would last 30 seconds, so finishing in under 10 shows the process was ended at
        // the 300 ms timeout rather than awaited.
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10));
    }
}
