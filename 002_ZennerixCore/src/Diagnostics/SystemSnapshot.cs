using Zennerix.Core.AI;
using Zennerix.Core.Changes;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// Nullable members can hold "unknown" apart from zero or empty. Non-nullable ones default to 0,
/// false or empty, so an unset value looks the same as a measured zero.
/// </summary>
public sealed class SystemSnapshot
{
    // OS
    public string? OsCaption      { get; set; }

    /// <summary>24H2/25H2 ayırt etmek için — Caption aynı kalıyor.</summary>
    public string? DisplayVersion { get; set; }
    public int? Build             { get; set; }        // 26100 = 24H2, 26200 = 25H2
    public int? Ubr               { get; set; }
    public string ComputerName   { get; set; } = "";
    public string? Manufacturer   { get; set; }
    public string? Model          { get; set; }
    public DateTime? LastBoot     { get; set; }

    // RAM
    public long? TotalMemoryBytes { get; set; }
    public long? FreeMemoryBytes  { get; set; }
    public List<string> TopMemory { get; set; } = new();

    // CPU / işlemler
    public double? CpuPercent        { get; set; }
    public double? DiskBusyPercent   { get; set; }   // anlık
    /// <summary>
    /// Defaults to "C" with no colon, so readers get a letter even when it is never assigned.
    /// </summary>
    public string SystemLetter       { get; set; } = "C";
    public List<string> TopCpu       { get; set; } = new();

    // Depolama
    public List<VolumeInfo> Volumes         { get; set; } = new();
    public string? SystemDiskMedia          { get; set; }   // "SSD" | "HDD"
    public List<PhysicalDiskInfo> PhysicalDisks { get; set; } = new();

    // Geçici dosyalar ve önbellekler
    public long UserTempBytes      { get; set; }
    public long WindowsTempBytes   { get; set; }
    public long UpdateCacheBytes   { get; set; }
    public long RecycleBinBytes    { get; set; }
    /// <summary>
    /// Uses the default ordinal, case-sensitive key comparer, so keys that differ only in case are
    /// separate entries.
    /// </summary>
    public Dictionary<string, long> UserFolders { get; set; } = new();

    // Açılış süreleri
    public List<double> BootSeconds        { get; set; } = new();
    public List<string> SlowBootItems      { get; set; } = new();
    /// <summary>
    /// Unlike SlowBootItems, this list starts as null, so null and an empty list are two different
    /// states here.
    /// </summary>
    public List<string>? StartupItems      { get; set; }

    // Pil
    public List<BatteryInfo> Batteries { get; set; } = new();

    // Antivirüs
    public bool? DefenderRealTime      { get; set; }
    public int?  SignatureAgeDays      { get; set; }
    public int?  QuickScanAgeDays      { get; set; }
    // Defender "Last ... never" döndürdüğünde yaşı hesaplanamıyor; bu bayraklar
    // o durumu ayrıca işaretler.
    public bool SignatureNever { get; set; }
    /// <summary>
    /// Both flags default to false. The matching age stays null when the flag is set, because no
    /// age can be computed.
    /// </summary>
    public bool QuickScanNever { get; set; }
    public string? PowerPlan      { get; set; }
    public string? PowerPlanGuid { get; set; }
    public List<string>? FirewallOffProfiles { get; set; }
    public bool? UacEnabled       { get; set; }
    public bool? UacNeverNotify   { get; set; }

    // Olay günlüğü
    public List<string>? SystemErrorProviders7d { get; set; }
    public List<SysErr>? SystemErrors7d         { get; set; }
    public List<string>? SlowBootFixable         { get; set; }
    public List<string>? AppCrashes7d            { get; set; }
    public List<string>? AppHangs7d             { get; set; }
    public List<DiskEvent>? DiskEvents30d        { get; set; }

    // Yedekleme
    public int? SystemDiskNumber   { get; set; }
    public int? BackupDiskNumber   { get; set; }
    public string? BackupLetter    { get; set; }
    /// <summary>
    /// Keyed by disk number, the same kind of value as SystemDiskNumber and BackupDiskNumber.
    /// </summary>
    public Dictionary<int, string>? PresentDisks { get; set; }

    // Sağlık — BSOD / bellek dökümü
    public int? BsodCount30d           { get; set; }
    public DateTime? LastBsod          { get; set; }
    /// <summary>
    /// Non-nullable, so 0 covers both "none found" and "not counted", unlike the nullable
    /// BsodCount30d.
    /// </summary>
    public int MinidumpCount           { get; set; }
    public int? UnexpectedShutdowns30d { get; set; }

    // Windows Update
    public bool? PendingReboot       { get; set; }
    public int? UpdateFailures30d    { get; set; }
    public DateTime? LastUpdateSuccess { get; set; }
    /// <summary>Gerçekten kurulan son güncelleme. Yukarıdaki "son başarı" arama
    /// olayı; o farklı bir şeydir.</summary>
    public DateTime? LastUpdateInstalled { get; set; }
    public string? ImageHealth         { get; set; }

    // Diğer antivirüs ürünleri
    public List<string> OtherAntivirus   { get; set; } = new();

    // Düzeltme damgaları
    public Dictionary<string, DateTime> FixedAt       { get; set; } = new();

    // Kararlılık endeksi
    public List<(DateTime At, double Index)> StabilityIndex { get; set; } = new();

    public string? OfficeC2RVersion                   { get; set; }

    public List<DataFileInfo> OutlookFiles            { get; set; } = new();
    public List<BrowserInfo> Browsers                 { get; set; } = new();

    // Son çalışmalar
    public Dictionary<string, DateTime> LastEvent     { get; set; } = new();

    // Hangi adım neden atlandı.
    public List<(string Step, string Reason)> FailedSteps { get; set; } = new();

    // Diğer firewall ürünleri
    public List<string> OtherFirewalls                { get; set; } = new();

    // Savunma genişletmesi
    public bool? DefenderTamperProtected              { get; set; }
    public List<string>? AvExclusions                  { get; set; }
    public List<LocalAccountInfo>? LocalAdmins            { get; set; }
    public bool? BuiltInAdminEnabled                  { get; set; }
    public List<Prediction>? Predictions              { get; set; }
    public Dictionary<string, int>? AsrModes          { get; set; }
    public bool? CmdLineAudit { get; set; }
    public bool? ScriptBlockLogging { get; set; }
    public int? CfaMode { get; set; }
    public List<AvInfo> ThirdPartyAv { get; set; } = new();
    public int? LsaRunAsPpl { get; set; }
    public int? WDigestLogonCredential { get; set; }

    // Değişiklik asistanı
    public List<ChangeLine>? ChangeSuspects { get; set; }

    // Lisans
    public int? LicenseStatus                    { get; set; }
    public bool? SecureBoot                      { get; set; }
    public List<DriverInfo>? OldDrivers           { get; set; }
    public List<string>? ErrorDevices             { get; set; }
    public bool? PingOk                          { get; set; }
    public bool? DnsOk                           { get; set; }
    /// <summary>
    /// Defaults to false, so a skipped check reads the same as "no restore point".
    /// </summary>
    public bool RestorePointExists               { get; set; }
    public DateTime? LastRestorePoint            { get; set; }
    public bool? WinReEnabled                    { get; set; }
    public bool? QuickRecoveryEnabled            { get; set; }
    /// <summary>
    /// Defaults to false like RestorePointExists, while the nullable BackupCandidates can stay
    /// unknown.
    /// </summary>
    public bool BackupRegistered                 { get; set; }
    public int? BackupCandidates                 { get; set; }
    public DateTime? LastFileBackup              { get; set; }
    public DateTime? LastImageBackup             { get; set; }
    /// <summary>
    /// Null means no test result. The element names At and Passed exist only at compile time, and
    /// reflection sees Item1 and Item2, as in StabilityIndex and FailedSteps.
    /// </summary>
    public (DateTime At, bool Passed)? MemoryTest { get; set; }
    public int? WheaFatal30d                     { get; set; }
    public int? WheaCorrected30d                 { get; set; }
    public int? ThermalThrottle30d               { get; set; }
    public int? DisplayTdr30d                    { get; set; }

    // Aşırı ısınma — işlemci sıcaklığı.
    public double? CpuTempC                      { get; set; }

    // Ağ durumu
    public List<NicLink>? NicLinks                { get; set; }

    public List<DeviceProblem>? DeviceProblems    { get; set; }
    public bool? ProxyEnabled                    { get; set; }
    public string? ProxyServer                   { get; set; }
    public bool? ProxyReachable                  { get; set; }
    public string? WinHttpProxy                  { get; set; }
    public int? HostsEntries                     { get; set; }
    public List<string>? HostsSuspicious          { get; set; }
    public double? ClockOffsetSeconds            { get; set; }
    public List<string>? PrintersOffline          { get; set; }
    public int? StuckPrintJobs                   { get; set; }
}

// ----- Sorguya özel record'lar ----------------------------------------------

public sealed record VolumeInfo(string Letter, long SizeBytes, long FreeBytes);

/// <summary>
/// Records compare by value. The optional members default to null, so a disk built from only Name,
/// Media and Health reports no wear, temperature or error counts.
/// </summary>
public sealed record PhysicalDiskInfo(
    string Name,
    string Media,
    string Health,
    int? WearPercent = null,
    int? TemperatureC = null,
    long? ReadErrorsUncorrected = null,
    long? WriteErrorsUncorrected = null);

public sealed record LocalAccountInfo(
    string Name,
    string Sid,
    bool Disabled,
    bool Local);

public sealed record BatteryInfo(
    double DesignMWh,
    double FullMWh,
    int CycleCount);
