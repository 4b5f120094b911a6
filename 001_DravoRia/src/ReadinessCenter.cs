using System.ServiceProcess;
using System.Text.RegularExpressions;
using DravoRia.Platform;
using Zennerix.Core;
using Zennerix.Core.AI;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Readiness;
using Zennerix.Core.Remote;
using Zennerix.Core.Results;
using Microsoft.Win32;
using BackupOps = DravoRia.Platform.BackupDrives;

namespace DravoRia;

public static class ReadinessCenter
{
    /// <summary>각 센터가 이미 남기는 판정·설정을 한데 모은다(별도 실행 아님).</summary>
    public static ReadinessInputs Collect(AgentPaths paths, DateTime nowLocal)
    {
        var posture = AiSecurityCollector.Posture();
        var h = TryLatest(paths);
        // Null when the posture list has no entry with this id, so a missing check is reported as
        // unknown rather than failed.
        bool? P(string id) => posture.FirstOrDefault(x => x.Id == id)?.Ok;
        int? Num(string area, string item)
        {
            var r = h?.Results.FirstOrDefault(x => x.Area == area && x.Item == item);
            if (r is null) return null;
            var m = Regex.Match(r.Value, @"(\d+)");
            // The first digit run in Value is the count, e.g. "3건" gives 3. With no digits, an Ok
            // status gives 0 and any other status gives null, meaning unknown.
            return m.Success ? int.Parse(m.Value) : (r.Status == Status.Ok ? 0 : null);
        }

        var rdp = Dword(@"SYSTEM\CurrentControlSet\Control\Terminal Server", "fDenyTSConnections");
        var nla = Dword(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp", "UserAuthentication");
        var uac = Dword(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
        var cfg = BackupConfig.Load(Path.Combine(paths.BaseDir, "backup_config.json"));
        var st = BackupState.Load(Path.Combine(paths.BaseDir, "backup_state.json"));
        // 백업 용량 점검과 같은 드라이브를 본다. 고르지 않아도 자동으로 고른 드라이브의 암호화 상태는 알려야 한다.
        var volume = cfg is null ? null : BackupOps.Find(cfg, paths.SystemLetter);
        bool? systemEnc = null;
        // 실패와 None 은 다르다. 상태를 못 읽었는데 '암호화 없음' 으로 단정하면
        // 사이버보험 준비도에 틀린 '미충족' 을 실어 보험사에 제출하게 된다.
        try { var b = BackupOps.BitLocker(paths.SystemLetter[0]); systemEnc = b == BitLockerState.Unknown ? null : b.Protects(); }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or InvalidOperationException) { }
        // Stays null when there is no backup config or no matching volume, so the drive's
        // encryption is reported as unknown, not unencrypted.
        bool? driveEnc = null;
        if (volume is not null)
            try { var b = BackupOps.BitLocker(volume.Letter); driveEnc = b == BitLockerState.Unknown ? null : b.Protects(); }
            catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or InvalidOperationException) { }
        bool agentUp;
        // Only Running counts. A missing service throws InvalidOperationException and is treated
        // as not running, as is a runtime without service control (NotImplementedException).
        try { using var s = new ServiceController("DravoRia"); agentUp = s.Status == ServiceControllerStatus.Running; }
        catch (Exception ex) when (ex is InvalidOperationException or NotImplementedException or PlatformNotSupportedException) { agentUp = false; }

        var dbup = h?.Results.FirstOrDefault(x => x.Area == "보안" && x.Item == "백신 정의 업데이트");
        // Only digits directly followed by "일" count, e.g. "5일 전" gives 5. Any other wording
        // leaves the age null.
        int? sigDays = dbup is null ? null
            : Regex.Match(dbup.Value, @"(\d+)일") is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;
        return new ReadinessInputs
        {
            NowLocal = nowLocal, Realtime = P("realtime"),
            SignatureAgeDays = sigDays,
            ThirdPartyUpToDate = AiSecurityCollector.OtherActiveAv()?.UpToDate,
            ThirdPartyAvName = AiSecurityCollector.OtherActiveAv()?.Name ?? "",
            FirewallAll = P("firewall"),
            RdpEnabled = rdp.HasValue ? rdp.Value == 0 : null,
            RdpNla = nla.HasValue ? nla.Value == 1 : null,
            RebootPendingClear = P("update"),
            UpdateFailures30d = Num("업데이트", "업데이트 실패 (30일)"),
            OsBuild = Environment.OSVersion.Version.Build,
            OsEdition = Str(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID") ?? "",
            OsName = Str(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion") ?? "",
            LastFileBackup = st.LastFiles,
            BackupDriveEncrypted = driveEnc,
            LastDrill = RestoreDrill.Last(Path.Combine(paths.LogDir, "복원검증.json")),
            SystemDiskEncrypted = systemEnc,
            UacOn = uac.HasValue ? uac.Value != 0 : null,
            Cmd4688 = P("audit-cmd"), Ps4104 = P("audit-ps"),
            MonitorRunning = agentUp,
            ServerManaged = RemoteState.Load(RemoteAgent.StateFile(paths)) is not null,
        };
    }

    public static (List<ReadyItem> items, string file) Report(AgentPaths paths, DateTime nowLocal)
    {
        var items = InsuranceReadiness.Evaluate(Collect(paths, nowLocal));
        var file = Path.Combine(paths.ReportDir, $"사이버보험준비도_{nowLocal:yyyyMMdd_HHmm}.html");
        paths.Ensure();
        File.WriteAllText(file, InsuranceReadiness.Html(items, Environment.MachineName,
            AgentPaths.AppVersion, nowLocal), new System.Text.UTF8Encoding(true));
        return (items, file);
    }

    // ── 하루 1번 짧은 줄: 로그온 한 번에 산정이 겹치지 않도록 캐시 ──
    private static string SummaryFile(AgentPaths paths) => Path.Combine(paths.LogDir, "보험준비도_요약.txt");

    /// <summary>로그온 요약용 한 줄. 24시간 안의 것이 있으면 그대로 돌려 준다.</summary>
    public static string? DailyShort(AgentPaths paths, DateTime nowLocal)
    {
        var f = SummaryFile(paths);
        try
        {
            // Freshness is the file's write time against the current clock. A line written under
            // 24 hours ago is reused without running Collect.
            if (File.Exists(f) && DateTime.Now - File.GetLastWriteTime(f) is { TotalHours: < 24 } )
                return File.ReadAllText(f).Trim();
            var items = InsuranceReadiness.Evaluate(Collect(paths, nowLocal));
            // Appends the month and day of nowLocal, so a reused line shows which day it was
            // computed.
            var line = Short(items) + $" ({nowLocal:MM-dd})";
            File.WriteAllText(f, line, new System.Text.UTF8Encoding(false));
            return line;
        }
        // 준비도는 안내일 뿐이다. 읽기가 막혀도 로그온 경로를 깨지 않는다.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Management.ManagementException or InvalidOperationException) { return null; }
    }

    public static string Short(IReadOnlyList<ReadyItem> items)
    {
        var (score, _) = InsuranceReadiness.Score(items);
        // Only weighted items count as unmet. Weight 0 items are the ones listed for manual
        // checking.
        int miss = items.Count(i => i.Weight > 0 && i.Level == ReadyLevel.미충족);
        return $"{(score is null ? "-" : score.Value.ToString("0"))}/100 · 미충족 {miss}개";
    }

    public static void Print(IReadOnlyList<ReadyItem> items, string file, Action<string> w)
    {
        var (score, byWeight) = InsuranceReadiness.Score(items);
        w("사이버보험 준비도 (자기 점검): " + (score is null ? "-" : score.Value.ToString("0")) + " / 100");
        w("  " + byWeight);
        // Order follows the ReadyLevel enum values.
        foreach (var i in items.Where(i => i.Weight > 0).OrderBy(i => i.Level))
            w($"  [{InsuranceReadiness.Label(i.Level),-4}] {i.Title}" +
              $" — {i.Evidence}{(i.Todo.Length > 0 ? " → " + i.Todo : "")}");
        w("  직접 확인할 항목: " + string.Join(", ", items.Where(i => i.Weight == 0).Select(i => i.Title)));
        w("보고서: " + file);
        w("※ 이 보고서는 이 PC 의 설정을 스스로 점검한 참고 자료입니다. "
        + "보험사·상품마다 심사 기준이 다르며, 가입 승인이나 보험료를 보장하지 않습니다.");
    }

    /// <summary>
    /// Returns null when history can't be read. Num and sigDays then give null for every item
    /// instead of throwing.
    /// </summary>
    private static HistoryEntry? TryLatest(AgentPaths paths)
    { try { return new Zennerix.Core.Reporting.HistoryStore(paths.HistoryDir).LoadLatest(); }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
        or System.Text.Json.JsonException) { return null; } }

    // OpenSubKey 는 핸들을 잡는다. 준비도는 자주 도는 일이라 닫지 않으면 새
    // RegistryKey(메모리·핸들)가 돌 때마다 남는다.
    private static int? Dword(string key, string name)
    {
        // Only a REG_DWORD value (boxed int) counts. A missing key or another value type gives
        // null.
        try { using var r = Registry.LocalMachine.OpenSubKey(key); return r?.GetValue(name) is int v ? v : null; }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
    private static string? Str(string key, string name)
    {
        try { using var r = Registry.LocalMachine.OpenSubKey(key); return r?.GetValue(name) as string; }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }
}
