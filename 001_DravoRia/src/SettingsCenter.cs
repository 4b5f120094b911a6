using System.Text.Json;
using Zennerix.Core.AI;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;
using Zennerix.Core.Settings;
using DravoRia.Platform;

namespace DravoRia;

/// <summary>
/// 설정 센터 — 기사가 화면에서 고르면 적용됩니다.
/// 배경이나 코드에서 바꾼 설정이면 서버가 기사님께 여쭈어보고(원격 제안), 답이 올 때만
/// 바뀝니다 — "몰래 바꾸지 않습니다". 모든 변경은 감사 경로를 거치고, 직전 설정으로 되돌림이
/// 한 칸 깊이 보관됩니다.
/// </summary>
internal sealed class SettingsCenter(AgentPaths p, IClock clock, Action<string> w)
{
    private readonly AgentPaths _p = p;
    private readonly IClock _clock = clock;
    private readonly Action<string> _w = w;

    public string EmergencyFile => Path.Combine(_p.BaseDir, "emergency_policy.json");
    public string BackupFile => Path.Combine(_p.BaseDir, "backup_config.json");
    public string PreviousFile => Path.Combine(_p.LogDir, "설정_직전.json");

    public static string ProposalFile(AgentPaths p)
        => Path.Combine(p.LogDir, "설정_제안.json");

    /// <summary>화면에 보여 줄 지금의 설정 값(모니터 기준).</summary>
    public Dictionary<string, string> Current()
    {
        AutoFixConfig af = AutoFixConfig.Load(MonitorService.AutoFixFile(_p));
        return SettingsBoard.From(af, LocalEmergency.Load(EmergencyFile).Enabled,
            BackupConfig.Load(BackupFile), Schedule());
    }

    /// <summary>지금의 정기 점검 — WorkAgent의 설정 파일에서 읽습니다.</summary>
    public ScanSchedule Schedule() => ScheduleOf(_p);

    public static ScanSchedule ScheduleOf(AgentPaths p)
    {
        AgentOptions a = AgentSettingsFile.Read();
        return ScanSchedule.Load(p.BaseDir, a.WeeklyDay, a.WeeklyHour, a.WeeklyMinute);
    }

    /// <summary>설정을 일괄 저장합니다 — 바뀐 항목만 감사에 남깁니다.</summary>
    public async Task<List<string>> ApplyAsync(Dictionary<string, string> after, string by, string why)
    {
        Dictionary<string, string> before = Current();
        // Keys unknown to the current settings are dropped from the caller's dictionary, so the
        // before[k] lookups below never miss.
        foreach (string k in after.Keys.Where(k => !before.ContainsKey(k)).ToList()) after.Remove(k);
        string? err = SettingsBoard.Validate(after);
        if (err is not null) { _w("저장하지 않았습니다: " + err); return []; }
        // This runs after validation and before Diff, so the stored value and the comparison both
        // use the normalized form.
        if (after.TryGetValue("af.hours", out string? raw))
            after["af.hours"] = MaintenanceRules.Normalize(raw);
        List<string> changes = SettingsBoard.Diff(before, after);
        if (changes.Count == 0) { _w("바뀐 설정이 없습니다."); return changes; }

        // 직전 설정 한 칸(설정 → 되돌리기). 처음 쓰는 PC 에는 데이터 폴더부터 만든다.
        _p.Ensure();
        try { File.WriteAllText(PreviousFile, JsonSerializer.Serialize(new
        {
            saved = _clock.Now, by, values = before,
        }, new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        if (after.Keys.Any(k => k.StartsWith("af.", StringComparison.Ordinal)
                                && before[k] != after[k]))
        {
            AutoFixConfig af = AutoFixConfig.Load(MonitorService.AutoFixFile(_p));
            Commands.SaveAutoFix(_p, _clock, SettingsBoard.ToAutoFix(after, af), _w);
        }
        if (after.TryGetValue("sec.emergency", out string? em) && before["sec.emergency"] != em)
        {
            // Any value other than "켬" turns emergency blocking off.
            LocalEmergency next = em == "켬"
                ? LocalEmergency.Recommended(by, DateTime.UtcNow)
                : LocalEmergency.Off with { SetBy = by, SetUtc = DateTime.UtcNow };
            LocalEmergency old = LocalEmergency.Load(EmergencyFile);
            await Exec().RunAsync("긴급 자동 차단 설정: " + old.Describe() + " → " + next.Describe(),
                _ => { next.Save(EmergencyFile); return Task.CompletedTask; }).ConfigureAwait(false);
        }

        // Backup settings are only written onto a config that already loads. With none, bk.* edits
        // are not saved here.
        BackupConfig? b = BackupConfig.Load(BackupFile);
        if (b is not null && after.Keys.Any(k => k.StartsWith("bk.", StringComparison.Ordinal)
                                                 && before[k] != after[k]))
        {
            SettingsBoard.ToBackup(after, b);
            // The audit text reuses the Diff lines whose label starts with "백업".
            await Exec().RunAsync(
                "자동 백업 설정: " + string.Join(", ", changes.Where(d => d.StartsWith("백업", StringComparison.Ordinal))),
                _ => { b.Save(BackupFile); return Task.CompletedTask; }).ConfigureAwait(false);
        }
        if (after.Keys.Any(k => k.StartsWith("sc.", StringComparison.Ordinal)
                               && before[k] != after[k]))
        {
            ScanSchedule sc = SettingsBoard.ToScan(after, Schedule());
            await Exec().RunAsync("정기 점검 설정: " + sc.Describe(),
                _ => { sc.Save(_p.BaseDir); return Task.CompletedTask; }).ConfigureAwait(false);
        }
        // One summary entry follows the per-area entries, and it lists every change.
        Exec().Note("설정 일괄 저장", why + " · 승인 " + by + " · " + string.Join(" / ", changes));
        _w($"설정 {changes.Count}개를 저장했습니다 ({why}). 되돌리려면 [직전 설정으로 되돌리기].");
        return changes;
    }

    /// <summary>직전 설정으로 되돌리기 — 있는 한 칸만.</summary>
    public Dictionary<string, string>? Previous()
    {
        try
        {
            // A missing, unreadable or malformed file, or one without "values", gives null,
            // meaning no undo is offered.
            if (!File.Exists(PreviousFile)) return null;
            using JsonDocument d = JsonDocument.Parse(File.ReadAllText(PreviousFile));
            JsonElement v = d.RootElement.GetProperty("values");
            // A JSON null becomes an empty string. Any other non-string value throws
            // InvalidOperationException, which is caught, so the result is null.
            return v.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }
        catch (Exception e) when (e is IOException or JsonException
                                   or KeyNotFoundException or InvalidOperationException) { return null; }
    }

    private ChangeExecutor Exec()
        => new(new CsvChangeLog(_p.ChangeLogFile, _clock), false);

    // ───────────────────────────────────────────────── 원격 제안

    /// <summary>기사님께 여쭤 볼 제안.</summary>
    public sealed record Proposal(string Id, string Preset, string By, DateTime CreatedUtc,
        string? Answer = null, DateTime? AnsweredUtc = null);

    public static Proposal? LoadProposal(AgentPaths p)
    {
        try
        {
            string f = ProposalFile(p);
            return File.Exists(f)
                ? System.Text.Json.JsonSerializer.Deserialize<Proposal>(File.ReadAllText(f))
                : null;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException
                                   or UnauthorizedAccessException) { return null; }
    }

    public static bool SaveProposal(AgentPaths p, SettingsProposal s)
    {
        // Only known presets are stored. A new Id replaces the stored proposal, even one not yet
        // answered.
        if (!SettingsBoard.Presets.Contains(s.Preset)) return false;
        Proposal? cur = LoadProposal(p);
        // A re-sent proposal with the same Id is ignored, so an answer already recorded is not
        // wiped.
        if (cur is not null && cur.Id == s.Id) return false;   // 이미 받은 제안
        try
        {
            File.WriteAllText(ProposalFile(p), System.Text.Json.JsonSerializer.Serialize(
                new Proposal(s.Id, s.Preset, s.By, s.CreatedUtc)));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>줄 끝의 짧은 표시(#1a2b3c4d나 #3) — 비교 기준은 항상 Id.</summary>
    public static string Tag(string id) => "#" + (id.Length > 8 ? id[..8] : id);

    /// <summary>제안에 대한 답을 남기고 알림으로 기록합니다.</summary>
    public void Answer(Proposal pr, string answer)
    {
        try
        {
            // The Id, preset, sender and time carry over, and only the answer fields are set.
            File.WriteAllText(ProposalFile(_p), System.Text.Json.JsonSerializer.Serialize(
                pr with { Answer = answer, AnsweredUtc = DateTime.UtcNow }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The alert is written even if saving the answer failed.
        new MonitorLog(_p.LogDir).WriteAlert(_clock.Now, new MonitorAlert(
            "SETTINGS_PROPOSAL", "권장 설정 " + answer, $"{pr.Preset} (보낸 사람 {pr.By}) {Tag(pr.Id)}", "정보"));
    }
}
