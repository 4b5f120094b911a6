namespace Zennerix.Core.Diagnostics;

/// <summary>A relevant partition/device event-log entry.</summary>
public sealed record DiskEvent(string Provider, int Id, int? Disk = null, string? Letter = null,
                               bool Gone = false);

/// <summary>
/// A device driver and its date. Record equality compares Date by ticks only and ignores
/// DateTime.Kind, so a local and a UTC value showing the same clock time count as the same entry.
/// </summary>
public sealed record DriverInfo(string DeviceName, DateTime Date);

/// <summary>A relevant system (non-Application) error event.</summary>
public sealed record SysErr(string Provider, int Id, DateTime Time, string Subject);

/// <summary>A network adapter's negotiated link speed.</summary>
public sealed record NicLink(string Name, long SpeedMbps, bool GigabitCapable);

/// <summary>A device in an error state (non-OK status). It may have no
/// resolvable class/device — only a PnP instance id to look up later.</summary>
public sealed record DeviceProblem(string Name, int Code, string InstanceId);

/// <summary>A local data file (backup/cache) found in a well-known profile location.</summary>
public sealed record DataFileInfo(string Path, long Bytes);

/// <summary>A browser and its on-disk footprint (cache/data + installed extensions).</summary>
public sealed record BrowserInfo(string Name, long CacheBytes, int Extensions);
