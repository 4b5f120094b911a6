using System;
using System.Collections.Generic;
using Zennerix.Core.Security;

namespace Zennerix.Core.AI;

/// <summary>보안 판정에 쓰는 입력 묶음.</summary>
public sealed class AiSecurityInputs
{
    /// <summary>
    /// Nullable so an unreadable protection state stays distinct from off.
    /// </summary>
    public bool? RealtimeProtectionOn { get; init; }

    public int RenamesPerMinute { get; init; }

    public bool RemoteLogonAfterFailures { get; init; }

    /// <summary>
    /// The default is taken when the object is built, not when it is judged.
    /// </summary>
    public DateTime Utc { get; init; } = DateTime.UtcNow;

    public SecuritySignals Base { get; init; } = new SecuritySignals();

    /// <summary>
    /// Every list defaults to empty, so an input with no events needs no setup.
    /// </summary>
    public List<(DateTime, string)> CommandLines { get; init; } = new();

    public List<string> ThirdPartyAvOff { get; init; } = new();

    public List<CanaryHit> CanaryHits { get; init; } = new();

    public List<ProcessEvent> Processes { get; init; } = new();

    public List<(DateTime Utc, string Summary)> LogClears { get; init; } = new();

    public List<(DateTime Utc, string Detail)> DefenderChanges { get; init; } = new();

    public List<(DateTime Utc, string Account, string Creator)> AccountsCreated { get; init; } = new();
}
