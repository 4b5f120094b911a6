using System.IO;
using DravoRia;
using DravoRia.Platform;
using Microsoft.Win32;
using Zennerix.Core.Changes;
using Zennerix.Core.Inventory;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Safety;
using Zennerix.Core.Settings;

namespace Zennerix.Tests;

/// <summary>
/// settings · autofix · boot · helper · winupdate · apps — each through the handler class that
/// Program.cs hands the command to, on a scratch data folder. Registry input goes into the test
/// host's scratch registry (MONO_REGISTRY_PATH of Zennerix.Tests.csproj) and is removed afterwards.
/// </summary>
[Collection(JobsRegistryInput.Name)]
public class JobsSettingsTests : IDisposable
{
    private sealed class FixedClock(DateTime now) : IClock { public DateTime Now => now; }

    private static readonly IClock Clock = new FixedClock(new DateTime(2026, 5, 1, 12, 0, 0));

    private readonly AgentPaths _p = new(Path.Combine(Path.GetTempPath(), "zx-jobs13-" + Guid.NewGuid().ToString("N")));

    public JobsSettingsTests() => _p.Ensure();

    public void Dispose()
    {
        foreach (var key in new[] { Uac, Run, Approved }) Registry.LocalMachine.DeleteSubKeyTree(key, false);
        Directory.Delete(_p.BaseDir, true);
    }

    private string Log() => File.Exists(_p.ChangeLogFile) ? File.ReadAllText(_p.ChangeLogFile) : "";

    private const string Uac = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    private static void Set(string key, string name, object value, RegistryValueKind kind = RegistryValueKind.DWord)
    {
        using var k = Registry.LocalMachine.CreateSubKey(key)!;
        k.SetValue(name, value, kind);
    }

    private static object? Get(string key, string name)
    {
        using var k = Registry.LocalMachine.OpenSubKey(key);
        return k?.GetValue(name);
    }

    // ── settings ──

    [Fact]
    public async Task Settings_preset_saves_with_one_undo_step_and_an_unchanged_save_changes_nothing()
    {
        var sc = new SettingsCenter(_p, Clock, _ => { });
        var before = sc.Current();

        // settings preset 권장 --approve 기사
        var changed = await sc.ApplyAsync(SettingsBoard.ApplyPreset("권장", before), "기사", "묶음 '권장'");
        Assert.Contains("자동 복구 · 자동 복구 사용: 끔 → 켬", changed);
        var af = AutoFixConfig.Load(MonitorService.AutoFixFile(_p));
        Assert.True(af.Enabled && !af.DryRun && af.LocalApproved);

        // The same values again: nothing changes (the command ends with exit 1), the undo step stays.
        Assert.Empty(await sc.ApplyAsync(sc.Current(), "기사", "직접 설정"));

        // settings revert --approve 기사
        var back = await sc.ApplyAsync(sc.Previous()!, "기사", "직전 설정으로 되돌리기");
        Assert.Equal(changed.Count, back.Count);
        Assert.Equal(before, sc.Current());
        Assert.False(AutoFixConfig.Load(MonitorService.AutoFixFile(_p)).LocalApproved);
        Assert.Contains("설정 일괄 저장", Log());
    }

    /// <summary>On a fresh PC (no data folders yet) a save still leaves its undo step.</summary>
    [Fact]
    public async Task Settings_save_on_a_fresh_pc_keeps_its_undo_step()
    {
        var sc = new SettingsCenter(new AgentPaths(Path.Combine(_p.BaseDir, "fresh")), Clock, _ => { });

        Assert.NotEmpty(await sc.ApplyAsync(SettingsBoard.ApplyPreset("권장", sc.Current()), "기사", "묶음 '권장'"));
        Assert.NotNull(sc.Previous());
    }

    [Fact]
    public async Task Settings_set_refuses_a_value_not_offered_drops_unknown_keys_and_keeps_hours_normalized()
    {
        var lines = new List<string>();
        var sc = new SettingsCenter(_p, Clock, lines.Add);
        var cur = sc.Current();

        Assert.Empty(await sc.ApplyAsync(new Dictionary<string, string>(cur) { ["af.mode"] = "가끔" }, "기사", "직접 설정"));
        Assert.Contains(lines, l => l.StartsWith("저장하지 않았습니다", StringComparison.Ordinal));
        Assert.Empty(await sc.ApplyAsync(new Dictionary<string, string>(cur) { ["zz.nothing"] = "1" }, "기사", "직접 설정"));
        Assert.False(File.Exists(MonitorService.AutoFixFile(_p)));

        var saved = await sc.ApplyAsync(new Dictionary<string, string>(cur) { ["af.hours"] = "22시 - 6시, 12-13" }, "기사", "직접 설정");
        Assert.Equal(["유지보수 시간대 · 시간대 (로컬 시각): 12-13,19-23 → 22-6,12-13"], saved);
        Assert.Equal("22-6,12-13", AutoFixConfig.Load(MonitorService.AutoFixFile(_p)).MaintenanceHours);
    }

    // ── autofix ──

    [Fact]
    public void Autofix_dry_then_real_marks_local_approval_and_hours_take_only_valid_windows()
    {
        var file = MonitorService.AutoFixFile(_p);

        var c = AutoFixConfig.Load(file);
        c.Enabled = true; c.DryRun = true;                       // autofix dry
        Commands.SaveAutoFix(_p, Clock, c, _ => { });
        Assert.False(AutoFixConfig.Load(file).LocalApproved);

        c = AutoFixConfig.Load(file);
        c.DryRun = false;                                        // autofix real
        Commands.SaveAutoFix(_p, Clock, c, _ => { });
        Assert.True(AutoFixConfig.Load(file) is { Enabled: true, DryRun: false, LocalApproved: true });

        // autofix hours 9-23 → exit 2 (over 12 hours); 22-6 wraps midnight and is kept.
        Assert.Null(MaintenanceRules.Normalize("9-23"));
        Commands.MaintenanceHours(_p, Clock, MaintenanceRules.Normalize("22-6")!, _ => { });
        Assert.Equal("22-6", AutoFixConfig.Load(file).MaintenanceHours);
        Assert.Contains("유지보수 시간대", Log());
    }

    // ── boot ──

    [Fact]
    public async Task Boot_apply_turns_a_startup_entry_off_and_revert_puts_the_approval_value_back()
    {
        const string name = "ZxJobs13Updater";
        Set(Run, name, @"C:\Program Files\ZxJobs\updater.exe /background", RegistryValueKind.String);

        var boot = new BootCenter(_p, Clock, false, _ => { });
        var mine = boot.Candidates().Single(c => c.Entry.Name == name);

        // boot apply <n> --approve 기사
        Assert.Equal(1, await boot.ApplyAsync(BootHelper.Pick(boot.Candidates(), mine.No.ToString()), "기사", CancellationToken.None));
        Assert.Equal(0x03, ((byte[])Get(Approved, name)!)[0]);
        Assert.DoesNotContain(boot.Candidates(), c => c.Entry.Name == name);

        // boot revert all --approve 기사: the value was absent before, so it is deleted again.
        Assert.Equal(1, await boot.RevertAsync(null, "기사", CancellationToken.None));
        Assert.Null(Get(Approved, name));
        Assert.Empty(boot.Active());
    }

    // ── helper ──

    [Fact]
    public async Task Helper_uac_writes_the_defaults_and_revert_restores_or_deletes_each_value()
    {
        Set(Uac, "EnableLUA", 0);

        var lines = new List<string>();
        var helper = new SettingCenter(_p, Clock, false, lines.Add);

        // helper uac --approve 기사
        Assert.True(await helper.UacApplyAsync("기사", CancellationToken.None));
        Assert.Equal((1, 5, 1), (Get(Uac, "EnableLUA"), Get(Uac, "ConsentPromptBehaviorAdmin"), Get(Uac, "PromptOnSecureDesktop")));
        helper.Status();
        Assert.Contains(lines, l => l.StartsWith("  1. ", StringComparison.Ordinal));

        // helper revert 1 --approve 기사
        Assert.Equal(1, await helper.RevertAsync([1], "기사", CancellationToken.None));
        Assert.Equal(0, Get(Uac, "EnableLUA"));
        Assert.Null(Get(Uac, "ConsentPromptBehaviorAdmin"));
        Assert.Null(Get(Uac, "PromptOnSecureDesktop"));
        Assert.Empty(helper.Active());
    }

    [Fact]
    public async Task Helper_dry_run_logs_the_change_but_leaves_the_registry_and_no_undo_record()
    {
        Set(Uac, "EnableLUA", 0);

        var helper = new SettingCenter(_p, Clock, true, _ => { });

        // helper uac --approve 기사 --dry-run
        Assert.True(await helper.UacApplyAsync("기사", CancellationToken.None));
        Assert.Equal(0, Get(Uac, "EnableLUA"));
        Assert.Empty(helper.Active());
        Assert.Contains("\"모의\",\"사용자 계정 컨트롤 기본값으로", Log());
    }

    [Fact]
    public async Task Helper_restart_takes_one_schedule_at_a_time_and_clears_one_whose_time_has_passed()
    {
        var lines = new List<string>();
        var helper = new SettingCenter(_p, Clock, true, lines.Add);
        void Scheduled(string at) => new SettingHelperState
        {
            Changes = [new SettingChange { Kind = "restart", Target = at, Title = "재시작 예약", WhenUtc = DateTime.UtcNow, By = "기사" }],
        }.Save(helper.StateFile);

        // helper restart +3: under five minutes is refused before anything runs.
        Assert.Null(await helper.RestartScheduleAsync("+3", "기사", CancellationToken.None));

        // A schedule still ahead blocks a second one.
        Scheduled("2026-05-01 18:00");
        Assert.Null(await helper.RestartScheduleAsync("+30", "기사", CancellationToken.None));
        Assert.Contains(lines, l => l.StartsWith("이미 예약된 재시작", StringComparison.Ordinal));

        // One whose time has passed no longer counts (dry run: only logged).
        Scheduled("2026-05-01 11:00");
        Assert.Equal(new DateTime(2026, 5, 1, 12, 30, 0), await helper.RestartScheduleAsync("+30", "기사", CancellationToken.None));
        Assert.Contains("재시작 예약: 05-01 12:30 (1800초 뒤", Log());
    }

    // ── winupdate · apps ──

    [Fact]
    public async Task Winupdate_scan_caches_what_it_found_and_install_needs_the_update_agent()
    {
        var lines = new List<string>();

        // winupdate scan: no Windows Update agent here, so the cache holds the reason and Print shows only that.
        var cache = await WindowsUpdateCenter.ScanAsync(_p, CancellationToken.None);
        Assert.Empty(cache.Items);
        Assert.NotEqual("", cache.Error);
        Assert.Equal(cache.Error, WindowsUpdateCenter.LoadCache(_p)!.Error);
        WindowsUpdateCenter.Print(cache, lines.Add);
        Assert.Equal([cache.Error], lines);

        // winupdate install KB5034441 --approve 기사: the step fails and the change log says why.
        var (ok, _) = await WindowsUpdateCenter.InstallAsync(new ChangeExecutor(new CsvChangeLog(_p.ChangeLogFile, Clock)), ["KB5034441"], CancellationToken.None);
        Assert.False(ok);
        Assert.Contains("Windows 업데이트 설치 (KB5034441)", Log());
        Assert.Contains("\"실패: ", Log());
    }

    [Fact]
    public async Task Apps_update_runs_only_well_formed_ids_and_dry_run_runs_nothing()
    {
        var assets = new AssetCenter(_p, Clock, true, _ => { });

        // apps list: no winget on this PC, so an empty list with the reason.
        var (apps, note) = await assets.ListUpdatesAsync(CancellationToken.None);
        Assert.Empty(apps);
        Assert.StartsWith("winget", note);

        // apps update 1,2 --dry-run
        var chosen = new List<AppUpdate>
        {
            new("7-Zip", "7zip.7zip", "23.01", "24.08", "winget"),
            new("Bad", "x & del C:\\", "1", "2", "winget"),
        };
        Assert.Equal(1, await assets.UpdateAsync(chosen, CancellationToken.None));
        var log = Log();
        Assert.Contains("건너뜀: ID 형식이 올바르지 않음", log);
        Assert.Contains("\"모의\",\"앱 업데이트: 7-Zip 23.01 → 24.08", log);
    }
}
