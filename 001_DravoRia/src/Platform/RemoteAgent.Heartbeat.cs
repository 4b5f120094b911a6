using System.Text.Json;
using Zennerix.Core.Backup;
using Zennerix.Core.AI;
using Zennerix.Core.Changes;
using Zennerix.Core.Incidents;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using Zennerix.Core.Readiness;
using Zennerix.Core.Remediation;
using Zennerix.Core.Remote;
using Zennerix.Core.Replacement;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Symptoms;
using Zennerix.Core.Vuln;

namespace DravoRia.Platform;

public static partial class RemoteAgent
{
    /// <summary>최근 30일 안에 신호가 있었던 보안 사건(최대 50건). 없거나 읽지 못하면 null.</summary>
    private static List<SecurityIncidentSummary>? SecuritySummaries(AgentPaths paths)
    {
        try
        {
            var state = AiStore.Load(Path.Combine(paths.LogDir, "ai_state.json"));
            var now = DateTime.UtcNow;
            var since = now.AddDays(-30);
            var list = state.Incidents
                .Where(i => i.Signals.Count > 0 && i.Signals.Max(x => x.Utc) >= since)
                .TakeLast(50)
                .Select(i => new SecurityIncidentSummary(i.Id, i.Level.ToString(), i.State.ToString(),
                    Math.Round(i.Risk, 3),
                    i.Signals.Min(x => x.Utc), i.Signals.Max(x => x.Utc),
                    i.Signals.Select(x => x.RuleId).Distinct().ToList(),
                    i.Signals.Select(x => x.Title).Distinct().ToList(),
                    IncidentOrigin.Load(paths.ReportDir, i.Id), i.ApprovedBy)).ToList();
            // An empty list is sent as null, the same as a read failure.
            return list.Count == 0 ? null : list;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static Heartbeat BuildHeartbeat(AgentPaths paths, List<AlertItem> alerts, RemoteState? st = null)
    {
        HistoryEntry? latest = null;
        // If history cannot be read, the score is null and the issue list is empty.
        try { latest = new HistoryStore(paths.HistoryDir).LoadLatest(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        var issues = (latest?.Results ?? new()).Where(r => StatusText.IsIssue(r.Status))
            .Select(r => new IssueItem(r.Area, r.Item, StatusText.Korean(r.Status),
                r.Value.Length > 300 ? r.Value[..300] : r.Value)).ToList();
        var brief = latest?.Results.FirstOrDefault(r => r.Item == "Windows 버전")?.Value ?? Environment.OSVersion.VersionString;

        string? backupVol = null;
        var bs = BackupState.Load(Path.Combine(paths.BaseDir, "backup_state.json"));
        var bcfg = BackupConfig.Load(Path.Combine(paths.BaseDir, "backup_config.json"));
        // The backup volume is looked up only when a backup drive is configured.
        if (bcfg is not null && bcfg.DriveId.Length > 0)
        {
            try { backupVol = BackupDrives.Find(bcfg, paths.SystemLetter) is { } v ? $"{v.Letter}:" : "연결 안 됨"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Management.ManagementException) { backupVol = "확인 못 함"; }
        }
        var plan = PlanStore.Load(paths.PlanFile);
        var autoFix = AutoFixConfig.Load(MonitorService.AutoFixFile(paths)).Describe();
        var swCache = WindowsUpdateCenter.CachedRefreshing(paths);

        var drill = RestoreDrill.Last(Path.Combine(paths.LogDir, "복원검증.json"));
        var drillMemo = drill is null ? null : $"{drill.TimeUtc.ToLocalTime():yyyy-MM-dd} {RestoreDrill.Summary(drill)}";

        var summary = new StatusSummary(
            latest?.Score, latest?.Time, issues, backupVol,
            bs.LastFiles, bs.LastImage, plan?.Items.Count ?? 0, autoFix, brief, plan?.Created,
            plan?.Items.Select(i => new PlanItemInfo(i.No, i.Title, FixCatalog.Korean(i.Risk))).ToList(),
            st?.TrustedSigners.ToList(),
            drillMemo,
            ReadinessCenter.DailyShort(paths, DateTime.Now),
            LocalEmergency.Load(Path.Combine(paths.BaseDir, "emergency_policy.json")).Describe(),
            SecuritySummaries(paths),
            ComplianceCenter.LastShort(paths),
            swCache?.Error.Length == 0 ? swCache.Items.Take(60).ToList() : null,
            swCache?.ScannedUtc,
            WindowsUpdateCenter.SoftwareDaily(paths, st?.DeviceId ?? ""));

        List<IncidentSummary>? incidents = null;
        List<FixStat>? fixStats = null;
        try
        {
            var incidentFile = IncidentRecorder.Read(paths);
            // Summaries and fix statistics are built only when at least one incident was recorded.
            if (incidentFile.Items.Count > 0)
            {
                incidents = IncidentEngine.Summarize(incidentFile, 30);
                fixStats = IncidentEngine.Learn(incidentFile, DateTime.UtcNow);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        RemedySummary? remedy = null;
        var session = Remedy.Load(Path.Combine(paths.LogDir, "조치세션_현재.json"));
        if (session is not null) remedy = Remedy.Summarize(session);

        ChangeSummary? changes = null;
        List<ReplacementSummary>? replacements = null;
        try
        {
            var changeFile = ChangeCenter.Read(paths);
            // A change summary requires a baseline.
            if (changeFile.Baseline is not null)
                changes = ChangeReport.Summarize(changeFile, IncidentRecorder.Read(paths), DateTime.UtcNow);
            var replacementFile = Replacements.Load(paths.ReplacementFile);
            if (replacementFile.Items.Count > 0)
                replacements = replacementFile.Items.OrderByDescending(r => r.Updated).Take(20).Select(Replacements.Summary).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        List<SymptomSummary>? symptoms = null;
        try { symptoms = SymptomCenter.Summaries(paths); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // The first argument, 1, is the heartbeat format number.
        return new Heartbeat(1, AgentPaths.AppVersion, Environment.MachineName, DateTime.UtcNow,
            summary, alerts, null, null, incidents, fixStats, remedy, changes, replacements, symptoms);
    }
}
