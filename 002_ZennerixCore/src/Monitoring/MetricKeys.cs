namespace Zennerix.Core.Monitoring;

/// <summary>
/// The identifiers for everything Zennerix records. Keys are deliberately
/// stable strings with an open namespace: new collectors add new keys
/// rather than changing the schema, and old data never breaks.
///
/// The friendly labels are the single source of truth for how a key is
/// shown, in the trend list, the ledger and anywhere else that needs to
/// name a value.
/// </summary>
public static class MetricKeys
{
    public const string SysFreePct = "sys.free_pct";
    public const string SysFreeGb = "sys.free_gb";

    // ── Level snapshots ──
    public const string CpuAvg = "cpu.avg";
    public const string MemAvg = "mem.avg";
    public const string MemMax = "mem.max";
    /// <summary>
    /// Shares the "disk." prefix with per-disk keys, but none of the suffixes Label matches, so it
    /// keeps its own label. Per-disk "busy" keys from Disk have no label and show as the raw key.
    /// </summary>
    public const string BusyAvg = "disk.busy_avg";
    public const string BatteryHealth = "battery.health_pct";
    public const string BatteryFull = "battery.full_mwh";
    public const string BatteryCycles = "battery.cycles";

    // ── Event counts ──
    public const string Crashes = "app.crashes";
    /// <summary>
    /// Like Crashes, Shutdowns, Whea and Alerts, this is labelled as a count over 24 hours.
    /// </summary>
    public const string Hangs = "app.hangs";
    public const string Shutdowns = "sys.unexpected_shutdowns";
    public const string Whea = "sys.whea";
    public const string Stability = "stability.index";
    public const string Alerts = "alerts.count";

    // Partial day score and score-source diagnostics only (not an AV verdict).
    public const string HealthDailyScore = "health.daily_score";
    /// <summary>
    /// Counts the readings that fed the partial 0–100 score, so a score built from few readings can
    /// be told apart.
    /// </summary>
    public const string HealthDailyObserved = "health.daily_observed";
    /// <summary>
    /// These five are stored as 1 or 0 in a double, and Label gives each value's meaning.
    /// </summary>
    public const string DefenderServiceRunning = "security.defender_service_running";
    public const string FirewallDomainEnabled = "security.firewall_domain_enabled";
    public const string FirewallPrivateEnabled = "security.firewall_private_enabled";
    public const string FirewallPublicEnabled = "security.firewall_public_enabled";
    public const string WindowsUpdateRebootPending = "security.update_reboot_pending";

    /// <summary>Trend key for one physical disk, by its model name.
    /// `what` is the metric — busy, temp, wear, read_err or write_err.</summary>
    public static string Disk(string name, string what) => "disk." + Clean(name) + "." + what;

    /// <summary>Keys become file names and JSON property names, so letters,
    /// digits, hyphens and underscores only. Every name has to pass, spaces too.</summary>
    private static string Clean(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Trimming first keeps edge spaces from turning into leading or trailing underscores.
        // Inner spaces and dots become underscores, so "Samsung SSD 970" gives "Samsung_SSD_970".
        // char.IsLetterOrDigit also passes non-ASCII letters.
        foreach (var ch in s.Trim())
            sb.Append(char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_');
        // Only an empty or all-whitespace name gets here, since every other character is kept or
        // replaced. Disk("  ", "temp") gives "disk.unknown.temp".
        return sb.Length > 0 ? sb.ToString() : "unknown";
    }

    /// <summary>A friendly, user-facing name for a key — the one shown in
    /// the trend list, the ledger and anywhere else it surfaces. Unknown or
    /// unlabelled keys fall back to the raw key name.</summary>
    public static string Label(string key) => key switch
    {
        "health.daily_score" => "일별 건강점수 (부분 지표, 0~100)",
        "health.daily_observed" => "일별 건강점수 관측 지표 수",
        "security.defender_service_running" => "Microsoft Defender 서비스 실행 (1=실행, 0=중지; 타 백신 여부 별도 확인)",
        "security.firewall_domain_enabled" => "Windows 방화벽 도메인 프로필 설정 (1=사용, 0=사용 안 함)",
        "security.firewall_private_enabled" => "Windows 방화벽 개인 프로필 설정 (1=사용, 0=사용 안 함)",
        "security.firewall_public_enabled" => "Windows 방화벽 공용 프로필 설정 (1=사용, 0=사용 안 함)",
        "security.update_reboot_pending" => "Windows Update 재부팅 대기 표시 (1=대기, 0=표시 없음)",
        SysFreePct => "시스템 드라이브 남은 공간 %",
        SysFreeGb => "시스템 드라이브 남은 공간 GB",
        CpuAvg => "CPU 평균 %",
        MemAvg => "메모리 평균 %",
        MemMax => "메모리 최고 %",
        BusyAvg => "디스크 사용률 평균 %",
        BatteryHealth => "배터리 건강도 %",
        BatteryFull => "배터리 최대 용량 mWh",
        BatteryCycles => "배터리 충전 횟수",
        Crashes => "프로그램 충돌 (24시간)",
        Hangs => "프로그램 멈춤 (24시간)",
        Shutdowns => "비정상 종료 (24시간)",
        Whea => "하드웨어 오류 (24시간)",
        Stability => "안정성 지수",
        Alerts => "Zennerix 알림 (24시간)",
        // The disk keys are synthesised per drive, so they are labelled by shape.
        var k when k.StartsWith("disk.", StringComparison.Ordinal) && k.EndsWith(".wear", StringComparison.Ordinal)
            => k["disk.".Length..^".wear".Length] + " 수명 소모 %",
        var k when k.StartsWith("disk.", StringComparison.Ordinal) && k.EndsWith(".read_err", StringComparison.Ordinal)
            => k["disk.".Length..^".read_err".Length] + " 수정 안 된 읽기 오류",
        var k when k.StartsWith("disk.", StringComparison.Ordinal) && k.EndsWith(".write_err", StringComparison.Ordinal)
            => k["disk.".Length..^".write_err".Length] + " 수정 안 된 쓰기 오류",
        var k when k.StartsWith("disk.", StringComparison.Ordinal) && k.EndsWith(".temp", StringComparison.Ordinal)
            => k["disk.".Length..^".temp".Length] + " 온도 ℃",
        _ => key,
    };
}
