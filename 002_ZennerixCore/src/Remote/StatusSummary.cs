namespace Zennerix.Core.Remote;

/// <summary>
/// New members go last with a default, so existing positional constructions keep compiling.
/// </summary>
public sealed record StatusSummary(
    int? Score, string LastScan, List<IssueItem> Issues, string? BackupDrive,
    DateTime? LastFileBackup, DateTime? LastImageBackup, int PendingPlanItems, string AutoFix, string OsVersion,
    string? PlanCreated = null, List<PlanItemInfo>? PlanItems = null, List<string>? TrustedSigners = null,
    string? RestoreCheck = null, string? Readiness = null, string? Emergency = null,
    List<SecurityIncidentSummary>? SecurityIncidents = null,
    string? Compliance = null, List<Zennerix.Core.Vuln.MissingUpdate>? MissingUpdates = null,
    DateTime? UpdatesScannedUtc = null, List<Zennerix.Core.Vuln.SoftwareItem>? Software = null);

/// <summary>
/// Record equality compares the Rules and Titles lists by reference, not by their contents.
/// </summary>
public sealed record SecurityIncidentSummary(
    string Id, string Level, string State, double Risk, DateTime FirstUtc, DateTime LastUtc,
    List<string> Rules, List<string> Titles,
    string? Origin = null, string? ApprovedBy = null);

public sealed record PlanItemInfo(int No, string Title, string Risk);
