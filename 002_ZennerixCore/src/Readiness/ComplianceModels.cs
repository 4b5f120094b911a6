namespace Zennerix.Core.Readiness;

/// <summary>
/// Positional record: equality compares all five values, so identical items built separately are
/// equal.
/// </summary>
public sealed record ComplianceItem(string Clause, string Title, ReadyLevel Level,
    string Evidence, string Todo);

public sealed record MonthEvidence
{
    /// <summary>
    /// Defaults to an empty string, so an unset month is never null.
    /// </summary>
    public string Month { get; init; } = "";
    public int Checks { get; init; }
    /// <summary>
    /// Scores are nullable so a month with no score stays distinct from a score of zero; the counts
    /// below default to 0 instead.
    /// </summary>
    public double? AvgScore { get; init; }
    public int? MinScore { get; init; }
    public int Changes { get; init; }
    public int ChangesFailed { get; init; }
    public int Backups { get; init; }
    public int Drills { get; init; }
    public int DrillsPassed { get; init; }
    public int Incidents { get; init; }
    public int IncidentsHigh { get; init; }
    public int Responses { get; init; }
}

/// <summary>
/// 復元力 6 観点に、法令対応の典型不足を加えた入力。
/// 値が <c>null</c> の項目は算定から除外する（ReadinessInputs と同じ規律）。
/// </summary>
public sealed record ComplianceInputs
{
    /// <summary>既存 6 観点。</summary>
    public ReadinessInputs Base { get; init; } = new();

    // ---- 共通の脆弱性観点（物理・人的セキュリティ）----
    /// <summary>画面ロックまでの秒数。</summary>
    public int? ScreenLockSeconds { get; init; }
    /// <summary>アカウントロックアウト閾値（回数）。</summary>
    public int? LockoutThreshold { get; init; }
    /// <summary>AutoRun（リムーバブルメディアの自動実行）が無効。</summary>
    public bool? AutorunOff { get; init; }

    // ---- サイバーレジリエンス法向け ----
    /// <summary>USB ストレージ ブロック済み。</summary>
    public bool? UsbStorageBlocked { get; init; }
    /// <summary>ログオン監査が有効。</summary>
    public bool? LogonAudit { get; init; }
    /// <summary>Security ログの最大サイズ（MB）。</summary>
    public int? SecurityLogMB { get; init; }

    // ---- 医療情報_安全管理ガイドライン 第6.0版 向け ----
    /// <summary>月次エビデンス。</summary>
    public MonthEvidence Month { get; init; } = new();
}
