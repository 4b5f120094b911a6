using Zennerix.Core.Safety;

namespace Zennerix.Core.Planning;

/// <summary>
/// Runs only the approved items of a plan, one plan at a time through an exclusive lock. It creates
/// at most one restore point before any item runs.
/// </summary>
public sealed class PlanExecutor
{
    /// 복구·업데이트 초기화를 돌리려면 남은 공간이 이만큼 있어야 한다.
    public const long RepairMinFreeBytes = 3L << 30;   // 3GB
    public const int RepairMinBatteryPct = 30;

    private readonly IFixActions _fixes;
    private readonly ISystemState _state;
    private readonly IRestorePoints _restore;
    private readonly IExclusiveLock _lock;
    private readonly IChangeExecutor _exec;
    private readonly IClock _clock;

    public PlanExecutor(
        IFixActions fixes,
        ISystemState state,
        IRestorePoints restore,
        IExclusiveLock exclusiveLock,
        IChangeExecutor exec,
        IClock clock)
    {
        _fixes = fixes;
        _state = state;
        _restore = restore;
        _lock = exclusiveLock;
        _exec = exec;
        _clock = clock;
    }

    /// <summary>승인된 항목만 실행. 나머지는 「승인 안 함」으로 남긴다.</summary>
    public async Task<PlanRunResult> ExecuteAsync(
        FixPlan plan,
        IReadOnlyCollection<int> approvedNumbers,
        CancellationToken ct = default)
    {
        // Approved numbers that match no item are ignored. The result keeps the plan's order, not
        // the order of the approved numbers.
        var chosen = plan.Items.Where(i => approvedNumbers.Contains(i.No)).ToList();

        // With nothing approved the lock is never taken and no restore point is made. Every item
        // is marked not approved.
        if (chosen.Count == 0)
        {
            _exec.Note("수정 계획", "승인 안 함 (변경 없음)");
            foreach (var i in plan.Items) i.Status = "승인 안 함";
            return new PlanRunResult(plan, false, 0, null);
        }

        _exec.Note("수정 계획 승인: " + string.Join(",", chosen.Select(c => c.Key)), "승인");

        // If another run holds the lock, item statuses are left exactly as they were.
        if (!_lock.TryEnter())
            return new PlanRunResult(plan, false, 0,
                "다른 Zennerix 수정 작업이 진행 중입니다. 끝난 뒤 다시 실행하세요.");

        bool needReboot = false;
        try
        {
            // 복원 지점이 필요한 항목이 있으면 먼저 복원 지점을 만든다
            bool rpOk = true;
            // The restore point is created once, up front, and only when some chosen item is
            // medium risk or the restore point item itself was chosen.
            if (chosen.Any(i => NeedsRestorePoint(i) || i.Key == FixKey.RestorePoint))
            {
                rpOk = await _restore.CreateAsync($"Zennerix {_clock.Now:yyyy-MM-dd HH:mm}", ct).ConfigureAwait(false);
            }

            // Items run in the catalog's Order, whatever order the administrator approved them in.
            foreach (var item in chosen.OrderBy(c => FixCatalog.All[c.Key].Order))
            {
                ct.ThrowIfCancellationRequested();

                switch (item.Key)
                {
                    // Restart never runs here. Approving it only makes the result ask for a
                    // restart afterwards.
                    case FixKey.Restart:
                        item.Status = "마지막에 확인" + (_exec.DryRun ? " (모의)" : "");
                        continue;
                    case FixKey.RestorePoint:
                        // The restore point item only reports the outcome of the creation attempt
                        // made above.
                        item.Status = (rpOk ? "성공" : "실패") + (_exec.DryRun ? " (모의)" : "");
                        continue;
                }

                // A medium-risk item never runs without a restore point. A low-risk item still
                // runs when creation failed.
                if (NeedsRestorePoint(item) && !rpOk)
                {
                    item.Status = "건너뜀: 복원 지점을 만들지 못해 실행하지 않음";
                    _exec.Note(item.Title, item.Status);
                    continue;
                }

                // Checked just before each item, so changes made by earlier items in this run are
                // taken into account.
                var why = Precondition(item.Key);
                if (why is not null)
                {
                    item.Status = "건너뜀: " + why;
                    _exec.Note(item.Title, item.Status);
                    continue;
                }

                string result;
                try
                {
                    result = item.Key switch
                    {
                        FixKey.Cleanup => await _fixes.CleanupAsync(ct).ConfigureAwait(false),
                        FixKey.DefenderScan => await _fixes.DefenderScanAsync(ct).ConfigureAwait(false),
                        FixKey.DiskScan => await _fixes.DiskScanAsync(ct).ConfigureAwait(false),
                        FixKey.FirewallOn => await _fixes.FirewallOnAsync(ct).ConfigureAwait(false),
                        FixKey.SystemRepair => await _fixes.SystemRepairAsync(ct).ConfigureAwait(false),
                        FixKey.ResetWU => await _fixes.ResetWindowsUpdateAsync(ct).ConfigureAwait(false),
                        FixKey.ResetNetwork => await _fixes.ResetNetworkAsync(ct).ConfigureAwait(false),
                        FixKey.TimeSync => await _fixes.TimeSyncAsync(ct).ConfigureAwait(false),
                        FixKey.PrintQueueReset => await _fixes.PrintQueueResetAsync(ct).ConfigureAwait(false),
                        FixKey.DeviceRestart => await _fixes.DeviceRestartAsync(ct).ConfigureAwait(false),
                        FixKey.ProxyReset => await _fixes.ProxyResetAsync(ct).ConfigureAwait(false),
                        FixKey.HostsRestore => await _fixes.HostsRestoreAsync(ct).ConfigureAwait(false),
                        FixKey.OfficeRepair => await _fixes.OfficeRepairAsync(ct).ConfigureAwait(false),
                        FixKey.ServiceRepair => await _fixes.ServiceRepairAsync(ct).ConfigureAwait(false),
                        FixKey.DriverUpdate => await _fixes.DriverUpdateAsync(ct).ConfigureAwait(false),
                        _ => "건너뜀: 알 수 없는 수정",
                    };
                }
                catch (OperationCanceledException)
                {
                    // Cancellation aborts the whole run. The finally block still releases the
                    // lock, but items that did not run, and unapproved items, keep their old
                    // status.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded on the item and the loop moves on to the next
                    // one.
                    result = "실패: " + ex.Message;
                    _exec.Note(item.Title, result);
                }

                // The simulation mark goes only on the displayed status. The log gets the plain
                // result.
                item.Status = _exec.DryRun ? result + " (모의)" : result;
                _exec.Note(item.Title + " 결과", result);

                // A restart is requested only for a fix the catalog marks as needing one, and only
                // when its result text starts with "성공".
                if (FixCatalog.All[item.Key].Reboot && result.StartsWith("성공", StringComparison.Ordinal))
                    needReboot = true;
            }
        }
        finally
        {
            _lock.Exit();
        }

        foreach (var i in plan.Items.Where(i => !chosen.Contains(i)))
            i.Status = "승인 안 함";

        var restart = needReboot || chosen.Any(c => c.Key == FixKey.Restart);
        // The count covers every approved item, including skipped and failed ones.
        return new PlanRunResult(plan, restart, chosen.Count, null);
    }

    /// <summary>실행 직전에 현재 상태로 다시 확인한다.</summary>
    public string? Precondition(FixKey key)
    {
        // Returns null when the item may run, otherwise the first failing reason. The order of
        // checks decides which reason is shown.
        switch (key)
        {
            case FixKey.SystemRepair:
                if (_state.PendingReboot()) return "재부팅 대기 중 (재부팅 후 다시 실행)";
                if (_state.UpdateBusy()) return "업데이트 설치 중";
                if (!_state.PowerOk(RepairMinBatteryPct))
                    return $"배터리 부족 ({_state.PowerDescription()}, 기준 {RepairMinBatteryPct}% 이상 또는 충전기 연결)";
                // 3L << 30 is 3,221,225,472 bytes.
                if (_state.SystemFreeBytes() < RepairMinFreeBytes) return "남은 공간 3GB 미만";
                return null;
            case FixKey.ResetWU:
                if (_state.UpdateBusy()) return "업데이트 설치 중";
                if (_state.PendingReboot()) return "재부팅 대기 중";
                return null;
            case FixKey.ResetNetwork:
                // A single interface with a static IP is enough to block the network reset.
                var static_ = _state.StaticIpInterfaces();
                if (static_.Count > 0)
                    return "고정 IP 사용 중 (" + string.Join(", ", static_) + ") - 초기화하면 인터넷이 끊길 수 있어 자동 수정에서 제외";
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only medium risk requires a restore point.
    /// </summary>
    internal static bool NeedsRestorePoint(FixPlanItem i) => FixCatalog.All[i.Key].Risk == Risk.Medium;
}
