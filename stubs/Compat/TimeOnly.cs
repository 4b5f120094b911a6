// net48 stand-in for System.TimeOnly (.NET 6): only MinValue and Ticks, which DateOnly.ToDateTime uses.
namespace System;

public readonly struct TimeOnly : IEquatable<TimeOnly>
{
    private readonly long _ticks;

    private TimeOnly(long ticks) => _ticks = ticks;

    public static TimeOnly MinValue => new(0);

    public long Ticks => _ticks;

    public bool Equals(TimeOnly other) => _ticks == other._ticks;
    public override bool Equals(object? obj) => obj is TimeOnly t && _ticks == t._ticks;
    public override int GetHashCode() => _ticks.GetHashCode();
}
