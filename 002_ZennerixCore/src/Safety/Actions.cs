using Zennerix.Core.Planning;

namespace Zennerix.Core.Safety;

/// <summary>승인된 계획을 돌린 결과 — 바뀐 계획, 재부팅 필요 여부, 실행한 항목 수, 막힌 이유.</summary>
public sealed record PlanRunResult(FixPlan Plan, bool NeedReboot, int Ran, string? Blocked);

/// <summary>시스템 복원 지점 — 만들었으면 true.</summary>
public interface IRestorePoints
{
    Task<bool> CreateAsync(string description, CancellationToken ct);
}

/// <summary>수정 항목(FixCatalog)마다 하나씩, 실제로 PC 를 고치는 동작. 결과 글은 "성공"으로 시작하면 성공.</summary>
public interface IFixActions
{
    Task<string> CleanupAsync(CancellationToken ct);
    Task<string> DefenderScanAsync(CancellationToken ct);
    Task<string> DiskScanAsync(CancellationToken ct);
    Task<string> FirewallOnAsync(CancellationToken ct);
    Task<string> SystemRepairAsync(CancellationToken ct);
    Task<string> ResetWindowsUpdateAsync(CancellationToken ct);
    Task<string> ResetNetworkAsync(CancellationToken ct);
    Task<string> TimeSyncAsync(CancellationToken ct);
    Task<string> PrintQueueResetAsync(CancellationToken ct);
    Task<string> DeviceRestartAsync(CancellationToken ct);
    Task<string> ProxyResetAsync(CancellationToken ct);
    Task<string> HostsRestoreAsync(CancellationToken ct);
    Task<string> OfficeRepairAsync(CancellationToken ct);
    Task<string> ServiceRepairAsync(CancellationToken ct);
    Task<string> DriverUpdateAsync(CancellationToken ct);
}
