namespace Zennerix.Core.Changes;

/// <summary>
/// One sampled process; Path may be null.
/// </summary>
public sealed record LoadProcess(int Pid, string Name, string? Path, double Cpu, double MemMb, bool HasWindow);

/// <summary>부하를 따져 볼 만한 후보 한 건.</summary>
public sealed record LoadCandidate(int No, LoadProcess Proc, LoadAdvice Advice, string Reason);
