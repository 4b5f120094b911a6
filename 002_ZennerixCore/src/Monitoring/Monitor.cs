using System.Globalization;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Monitoring;

/// <summary>장기 감시 설정.</summary>
public sealed class MonitorOptions
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// The default of 300 seconds is five minutes.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;
    public int Streak { get; set; } = 3;
    /// <summary>
    /// The CPU, memory and busy limits are whole numbers, each defaulting to 90.
    /// </summary>
    public int CpuLimit { get; set; } = 90;
    public int MemLimit { get; set; } = 90;
    public int BusyLimit { get; set; } = 90;
    /// <summary>
    /// Unlike the int limits above, this is a double and defaults to 10.
    /// </summary>
    public double FreeLimit { get; set; } = 10;
    /// <summary>
    /// This is a double, so fractional hours such as 0.5 are accepted. The default is 6 hours.
    /// </summary>
    public double CooldownHours { get; set; } = 6;
}
/// <summary>한 샘플 — 측정 불가 항목은 null.</summary>
public sealed record MonitorSample(DateTime Time, double? Cpu, double? Mem, double? FreePct, double? DiskBusy);

/// <summary>치명 이벤트 요약 — ErrorDisks 는 디스크 번호 목록이며 기본값 null.</summary>
public sealed record CriticalEvents(int Bsod, int DiskErrors, IReadOnlyList<int>? ErrorDisks = null,
    IReadOnlyDictionary<int, string>? PresentDisks = null, int? BackupDisk = null, string? BackupLetter = null,
    int BackupIoFailures = 0, int DelayedWriteFailures = 0)
{
    /// <summary>\Device\HarddiskN 에서 번호를 뽑는다. 없으면 null.</summary>
    public static int? DiskNumber(string text) =>
        Regex.Match(text ?? "", @"\\Device\\Harddisk(\d+)\\", RegexOptions.IgnoreCase) is { Success: true } m
            && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;
};
/// <summary>알림 한 건.</summary>
public sealed record MonitorAlert(string Type, string Title, string Text, string Severity = "경고");
