using Zennerix.Core.Planning;
using Zennerix.Core.Safety;

namespace Zennerix.Core.Changes;

/// <summary>선택한 변경을 기준점과 비교해 되돌린다. 위험한 변경 전에는 복원 지점을 만든다.</summary>
public sealed class RevertExecutor
{
    readonly IRevertActions _actions;
    readonly IRestorePoints _restore;
    readonly IExclusiveLock _lock;
    readonly IChangeExecutor _exec;
    readonly IClock _clock;
    public RevertExecutor(IRevertActions actions, IRestorePoints restore, IExclusiveLock exclusiveLock,
        IChangeExecutor exec, IClock clock)
    { _actions = actions; _restore = restore; _lock = exclusiveLock; _exec = exec; _clock = clock; }

    /// <summary>
    /// Returns per-item results plus a blocking error; the error is null once the lock was taken,
    /// even if every item failed or was skipped.
    /// </summary>
    public async Task<(List<RevertResult> results, string? changeError)> RunAsync(ChangeFile f, IReadOnlyCollection<string> ids,
        ConfigState current, bool allowInteractive, CancellationToken ct)
    {
        var baseline = f.Baseline;
        // Only open changes whose Id was requested; unknown or repeated ids add nothing.
        var chosen = f.Changes.Where(c => ids.Contains(c.Id) && c.IsOpen).ToList();
        var results = new List<RevertResult>();
        if (baseline is null || chosen.Count == 0)
            return (results, baseline is null ? "기준점이 없습니다" : "되돌릴 변경이 없습니다 (이미 처리됐거나 없음)");
        // Only this path holds the lock, so only it needs the finally release.
        if (!_lock.TryEnter())
            return (results, "다른 Zennerix 수정 작업이 진행 중입니다. 끝난 뒤 다시 실행하세요.");
        try
        {
            // Open change Ids must be unique here, or ToDictionary throws.
            var opts = chosen.ToDictionary(c => c.Id, c => RevertCatalog.For(c, baseline));
            bool rpOk = true;
            // One restore point covers all high-risk items and is attempted only when at least one
            // is chosen.
            if (opts.Values.Any(o => o.Risk is Risk.High))
                rpOk = await _restore.CreateAsync($"Zennerix 되돌리기 전 {_clock.Now:yyyy-MM-dd HH:mm}", ct).ConfigureAwait(false);

            foreach (var c in chosen)
            {
                ct.ThrowIfCancellationRequested();
                var o = opts[c.Id];
                string msg;
                // If the restore point failed, only high-risk items are skipped; the rest still
                // run.
                if (o.Grade is RevertGrade.User or RevertGrade.NotNeeded || o.Way is RevertWay.None or RevertWay.UserAction)
                    msg = $"건너뜀: 자동으로 되돌릴 수 없는 변경 ({o.Title})";
                else if (o.Risk is Risk.High && !rpOk)
                    msg = "건너뜀: 복원 지점을 만들지 못해 실행하지 않음";
                else
                {
                    // Cancellation aborts the whole run; any other exception fails this item only.
                    try { msg = await RunOne(c, o, baseline, current, allowInteractive, ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { msg = "실패: " + ex.Message; }
                }
                // Outcome is read from the message prefix, so every RunOne message must start with
                // the success or skip word.
                bool ok = msg.StartsWith("성공", StringComparison.Ordinal);
                // In dry run the change file is untouched; a skip keeps the change open but
                // records the message.
                if (_exec.DryRun) msg += " (모의)";
                else if (ok) { c.State = "되돌림"; c.Result = msg; c.ResultAt = _clock.Now; }
                else if (!msg.StartsWith("건너뜀", StringComparison.Ordinal)) { c.State = "되돌리기 실패"; c.Result = msg; c.ResultAt = _clock.Now; }
                else { c.Result = msg; c.ResultAt = _clock.Now; }
                _exec.Note($"변경 되돌리기: {c.KindText} {c.Title}", msg);
                results.Add(new RevertResult(c.Id, $"{c.KindText}: {c.Title}", msg, ok));
            }
        }
        finally { _lock.Exit(); }
        return (results, null);
    }

    /// <summary>
    /// Startup, driver and program use the current state; services use the baseline. A program
    /// already gone counts as success. The fw group always restores "1"; proxy and dns run without
    /// a baseline value, passing an empty string.
    /// </summary>
    Task<string> RunOne(ConfigChange c, RevertOption o, ConfigState baseline, ConfigState current, bool interactive, CancellationToken ct) => o.Way switch
    {
        RevertWay.DisableStartup => current.Startup.FirstOrDefault(s => string.Equals(s.Id, c.Target, StringComparison.OrdinalIgnoreCase)) is { } st
            ? _actions.DisableStartupAsync(st, ct) : Task.FromResult("건너뜀: 지금은 이 시작 항목이 없음"),
        RevertWay.DisableTask => _actions.DisableTaskAsync(c.Target, ct),
        RevertWay.RestoreServiceStart => baseline.Services.FirstOrDefault(s => string.Equals(s.Name, c.Target, StringComparison.OrdinalIgnoreCase)) is { } s0
            ? _actions.SetServiceStartAsync(s0.Name, s0.StartMode, ct) : Task.FromResult("건너뜀: 기준점에 이 서비스가 없음"),
        RevertWay.RestoreSetting => SettingWatch.Group(c.Target) == "fw"
            ? _actions.RestoreSettingAsync(c.Target, "1", baseline, ct)
            : (baseline.Settings.TryGetValue(c.Target, out var bv) || SettingWatch.Group(c.Target) is "proxy" or "dns")
                ? _actions.RestoreSettingAsync(c.Target, bv ?? "", baseline, ct) : Task.FromResult("건너뜀: 기준점에 이 설정 값이 없음"),
        RevertWay.RemoveExclusion => _actions.RemoveExclusionAsync(c.Target, ct),
        RevertWay.RollbackDriver => current.Drivers.FirstOrDefault(x => string.Equals(x.InstanceId, c.Target, StringComparison.OrdinalIgnoreCase)) is { } dr
            ? _actions.RollbackDriverAsync(dr, ct) : Task.FromResult("건너뜀: 지금 이 장치의 드라이버 정보를 찾지 못함"),
        RevertWay.UninstallProgram => current.Programs.FirstOrDefault(x => string.Equals(x.Name, c.Target, StringComparison.OrdinalIgnoreCase)) is { } pr
            ? _actions.UninstallProgramAsync(pr, interactive, ct) : Task.FromResult("성공: 이미 제거돼 있음"),
        RevertWay.InstallVersion => _actions.InstallVersionAsync(c.Target, c.Before, ct),
        RevertWay.UninstallUpdate => _actions.UninstallUpdateAsync(c.Target, RevertCatalog.PauseDays, ct),
        _ => Task.FromResult("건너뜀: 방법 없음"),
    };
}
