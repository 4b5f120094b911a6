namespace Zennerix.Core.Planning;

/// <summary>수정 항목 — 이름은 계획서·장애 기록("fix:"+이름)에 그대로 저장되므로 바꾸지 않는다.</summary>
public enum FixKey
{
    RestorePoint, Cleanup, DefenderScan, DiskScan, FirewallOn, SystemRepair, ResetWU, ResetNetwork,
    TimeSync, PrintQueueReset, DeviceRestart, ProxyReset, HostsRestore, OfficeRepair, ServiceRepair,
    DriverUpdate, Restart, OpenMro,
}

/// <summary>수정 위험도 — 낮은 것부터.</summary>
public enum Risk { None, Low, Medium, High }

/// <summary>한 번에 하나의 수정 작업만 돌게 하는 잠금.</summary>
public interface IExclusiveLock
{
    bool TryEnter();
    void Exit();
}

/// <summary>수정 직전에 다시 보는 PC 상태 (PlanExecutor.Precondition).</summary>
public interface ISystemState
{
    bool PendingReboot();
    bool UpdateBusy();
    bool PowerOk(int minPercent);
    string PowerDescription();
    long SystemFreeBytes();
    IReadOnlyList<string> StaticIpInterfaces();
}
