using System;

namespace Zennerix.Core.Readiness;

/// <summary>
/// 재해복구 준비도 채점 입력 묶음.
/// </summary>
public sealed record ReadinessInputs
{
    /// <summary>
    /// Defaults to DateTime.MinValue unless set.
    /// </summary>
    public DateTime NowLocal { get; init; }
    /// <summary>
    /// Nullable facts stay null when not set, which differs from false; MonitorRunning and
    /// ServerManaged default to false.
    /// </summary>
    public bool? Realtime { get; init; }
    public int? SignatureAgeDays { get; init; }
    public bool? ThirdPartyUpToDate { get; init; }
    public string ThirdPartyAvName { get; init; } = "";
    public bool? FirewallAll { get; init; }
    public bool? RdpEnabled { get; init; }
    public bool? RdpNla { get; init; }
    public bool? RebootPendingClear { get; init; }
    public int? UpdateFailures30d { get; init; }
    public int OsBuild { get; init; }
    public string OsEdition { get; init; } = "";
    public string OsName { get; init; } = "";
    public DateTime? LastFileBackup { get; init; }
    public bool? BackupDriveEncrypted { get; init; }
    /// <summary>
    /// Defaults to NeverRan when no drill result is supplied.
    /// </summary>
    public DrillResult LastDrill { get; init; } = DrillResult.NeverRan;
    public bool? SystemDiskEncrypted { get; init; }
    public bool? UacOn { get; init; }
    public bool? Cmd4688 { get; init; }
    public bool? Ps4104 { get; init; }
    public bool MonitorRunning { get; init; }
    public bool ServerManaged { get; init; }
}
