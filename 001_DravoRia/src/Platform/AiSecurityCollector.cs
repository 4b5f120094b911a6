using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Zennerix.Core.AI;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Security;

namespace DravoRia.Platform;

/// <summary>
/// 보안 판정(AI 보안)의 입력 — 이벤트 로그·보안 센터·Defender·레지스트리에서 읽는다(읽기만).
/// 읽기 하나가 실패해도 나머지는 읽는다: 실패한 읽기는 값을 "모름"(null)으로 두고, 로그를 못 읽으면 Notes 에 남긴다.
/// </summary>
public static class AiSecurityCollector
{
    private const string DefenderLog = "Microsoft-Windows-Windows Defender/Operational";
    private const string PowerShellLog = "Microsoft-Windows-PowerShell/Operational";

    /// <summary>로그 한 종류에서 읽는 최대 건수 — 지워진 로그를 다시 채우는 공격이 판정을 끌고 가지 않게.</summary>
    private const int Cap = 2000;

    // ── 판정 입력 ─────────────────────────────────────────────────────────────

    /// <summary>
    /// sinceLocal 이후의 보안 신호. max 는 한 건이 곧 신호 하나가 되는 목록(로그 지움·Defender 설정 변경·
    /// 새 계정·미끼 파일)에 남기는 최대 건수(최신 순)다. 명령줄·프로세스는 규칙이 걸러 내므로 자르지 않는다.
    /// 1분당 이름 바꾸기 수는 계속 지켜보는 감시가 있어야 재는 값이라 여기서는 재지 않는다 — 랜섬웨어는 미끼 파일로 본다.
    /// </summary>
    public static AiSecurityInputs Collect(DateTime sinceLocal, List<CanaryFile> canaries, int max)
    {
        var failures = new List<DateTime>();
        var b = SecurityCollector.Read(sinceLocal, true, failures);
        var since = EventRows.Since(sinceLocal);

        var commands = new List<(DateTime, string)>();
        var processes = new List<ProcessEvent>();
        var clears = new List<(DateTime, string)>();
        var defender = new List<(DateTime, string)>();
        var accounts = new List<(DateTime, string, string)>();

        SecurityReads.Log(b.Notes, "보안 로그(Security)", () =>
        {
            foreach (var e in EventRows.Read("Security", $"*[System[(EventID=4688 or EventID=1102 or EventID=4720) and {since}]]", Cap))
            {
                var utc = e.Time.ToUniversalTime();
                switch (e.Id)
                {
                    case 4688:
                        var image = e["NewProcessName"];
                        // 명령줄 기록이 꺼져 있으면 CommandLine 이 비어 있다 — 실행 파일 이름만이라도 규칙에 넘긴다.
                        var cmd = e["CommandLine"].Length > 0 ? e["CommandLine"] : image;
                        if (cmd.Length > 0) commands.Add((utc, cmd));
                        if (image.Length > 0)
                            processes.Add(new ProcessEvent(utc, image, e["ParentProcessName"] is { Length: > 0 } p ? p : null, e["CommandLine"]));
                        break;
                    case 1102:
                        clears.Add((utc, $"보안 로그 지움 (1102, 계정 {Account(e)})"));
                        break;
                    case 4720:
                        accounts.Add((utc, e["TargetUserName"], e["SubjectUserName"]));
                        break;
                }
            }
        });
        SecurityReads.Log(b.Notes, "시스템 로그(System)", () =>
        {
            foreach (var e in EventRows.Read("System", $"*[System[EventID=104 and {since}]]", Cap))
                clears.Add((e.Time.ToUniversalTime(), $"{(e["Channel"] is { Length: > 0 } c ? c : "이벤트")} 로그 지움 (104)"));
        });
        SecurityReads.Log(b.Notes, "PowerShell 기록", () =>
        {
            foreach (var e in EventRows.Read(PowerShellLog, $"*[System[EventID=4104 and {since}]]", Cap))
                if (e["ScriptBlockText"] is { Length: > 0 } text)
                    commands.Add((e.Time.ToUniversalTime(), text.Length > 2000 ? text[..2000] : text));
        });
        SecurityReads.Log(b.Notes, "Defender 기록", () =>
        {
            foreach (var e in EventRows.Read(DefenderLog, $"*[System[(EventID=5001 or EventID=5007) and {since}]]", Cap))
                defender.Add((e.Time.ToUniversalTime(), e.Id == 5001
                    ? "실시간 보호 꺼짐 (5001)"
                    : $"설정 변경 (5007): {e["New Value"]}"));
        });

        var products = SecurityReads.Quiet(AvProducts);
        var realtime = SecurityReads.Maybe(SecurityReads.DefenderRealtime);
        List<CanaryHit> hits = [];
        try { hits = CanaryFiles.Check(canaries); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { b.Notes.Add("미끼 파일을 확인하지 못함: " + ex.Message); }

        return new AiSecurityInputs
        {
            Base = b,
            RealtimeProtectionOn = AntivirusState.Protected(realtime, products),
            ThirdPartyAvOff = AntivirusState.ThirdParty(products).Where(p => !p.Enabled).Select(p => p.Name).ToList(),
            // 로그온 실패가 있은 뒤 원격 로그온 성공 — 무차별 대입이 뚫린 모양.
            RemoteLogonAfterFailures = failures.Count > 0 && b.RemoteLogons.Any(l => l.Time > failures.Min()),
            CommandLines = commands,
            Processes = processes,
            LogClears = Newest(clears, max),
            DefenderChanges = Newest(defender, max),
            AccountsCreated = accounts.OrderByDescending(a => a.Item1).Take(max).ToList(),
            CanaryHits = hits.Take(max).ToList(),
        };
    }

    private static List<(DateTime, string)> Newest(List<(DateTime, string)> l, int max) =>
        l.OrderByDescending(x => x.Item1).Take(max).ToList();

    private static string Account(EventRow e) => e["SubjectUserName"] is { Length: > 0 } u ? u : "알 수 없음";

    // ── 판정할 수 있는가 ───────────────────────────────────────────────────────

    /// <summary>
    /// 보안 규칙의 재료가 이 PC 에 있는가 — 명령줄 기록(4688 명령줄), PowerShell 기록(4104), 보안 로그 읽기,
    /// Defender 기록, 프로세스 생성 감사(4688). 확인하지 못한 것은 null.
    /// </summary>
    public static DataReadiness Readiness() => new(
        SecurityReads.Maybe(SecurityReads.CmdLineAudit),
        SecurityReads.Maybe(SecurityReads.ScriptBlockLogging),
        SecurityReads.Maybe(() => (bool?)EventRows.Readable("Security")),
        SecurityReads.Maybe(() => (bool?)EventRows.Readable(DefenderLog)),
        SecurityReads.Maybe(ProcessCreationAudit));

    /// <summary>감사 정책의 '프로세스 만들기' 성공 감사가 켜져 있는가 (auditpol, GUID 로 물어 언어와 무관).</summary>
    private static bool? ProcessCreationAudit()
    {
        // 동기 호출부(판정·점수)에서 부르므로 스레드 풀에서 기다린다 — UI 스레드의 동기화 문맥에 묶이지 않게.
        var o = Task.Run(() => Native.RunReadOnlyAsync("auditpol.exe",
            "/get /subcategory:" + SecurityPostureScore.ProcessCreationGuid, CancellationToken.None)).GetAwaiter().GetResult();
        return o.ExitCode == 0 ? AuditOn(o.Text) : null;
    }

    /// <summary>auditpol 한 항목 출력 — 성공 감사가 있으면 true, "감사 안 함"이면 false, 둘 다 없으면 null.</summary>
    private static bool? AuditOn(string text) =>
        Regex.IsMatch(text, "Success|성공", RegexOptions.IgnoreCase) ? true
        : Regex.IsMatch(text, "No Auditing|감사 안 함", RegexOptions.IgnoreCase) ? false
        : null;

    // ── Defender ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Defender 실시간 보호 상태와 정의 나이. Defender 상태를 읽지 못하면(또는 Defender 가 없으면) null.
    /// </summary>
    public static (bool Running, int? SignatureAgeDays)? DefenderStatus()
    {
        try
        {
            var d = SecurityReads.Defender();
            return d.RealTime is bool rt ? (rt, d.SignatureAge) : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    // ── 보안 센터 ─────────────────────────────────────────────────────────────

    /// <summary>보안 센터에 등록된 백신 (Defender 포함). 읽지 못하면 null.</summary>
    public static List<AntivirusState.Product>? AvProducts()
    {
        try { return SecurityReads.Products("AntiVirusProduct", "Av"); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>켜져 있는 첫 타사 백신 — 없거나 읽지 못하면 null.</summary>
    public static AntivirusState.Product? OtherActiveAv() => AntivirusState.ActiveThirdParty(AvProducts());

    // ── 보안 점수 ─────────────────────────────────────────────────────────────

    /// <summary>보안 상태 점수의 항목 — 항목마다 따로 읽고, 읽지 못한 항목은 Ok=null(점수에서 뺌).</summary>
    public static List<PostureItem> Posture()
    {
        var products = AvProducts();
        return SecurityPostureScore.Items(
            realtime: AntivirusState.Protected(SecurityReads.Maybe(SecurityReads.DefenderRealtime), products),
            firewallAll: SecurityReads.Maybe(() => SecurityReads.FirewallOffProfiles() is { } off ? off.Count == 0 : (bool?)null),
            encryption: SecurityReads.Maybe(SystemEncrypted),
            rebootPendingClear: SecurityReads.Maybe(() => (bool?)!WindowsState.IsPendingReboot()),
            smb1Off: SecurityReads.Maybe(Smb1Off),
            rdpSafe: SecurityReads.Maybe(RdpSafe),
            guestOff: SecurityReads.Maybe(GuestOff),
            autorunOff: SecurityReads.Maybe(AutorunOff),
            lockOn: SecurityReads.Maybe(LockOn),
            cmdlineAudit: SecurityReads.Maybe(SecurityReads.CmdLineAudit),
            psLogging: SecurityReads.Maybe(SecurityReads.ScriptBlockLogging));
    }

    /// <summary>시스템 드라이브가 BitLocker 로 보호되는가 — 상태를 모르면 null.</summary>
    private static bool? SystemEncrypted()
    {
        var b = BackupDrives.BitLocker(new AgentPaths().SystemLetter[0]);
        return b == BitLockerState.Unknown ? null : b.Protects();
    }

    /// <summary>SMBv1 이 꺼져 있는가 — 서버 값 SMB1=0 이거나 SMBv1 드라이버(mrxsmb10)가 없거나 꺼짐.</summary>
    private static bool? Smb1Off()
    {
        using var server = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
        if (server is null) return null;
        if (server.GetValue("SMB1") is int v) return v == 0;
        using var client = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\mrxsmb10");
        return client is null || client.GetValue("Start") is 4;
    }

    /// <summary>원격 데스크톱이 꺼져 있거나 NLA 를 쓰는가. 키가 없으면 null.</summary>
    private static bool? RdpSafe()
    {
        using var ts = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
        if (ts is null) return null;
        if (ts.GetValue("fDenyTSConnections") is int deny && deny == 1) return true;
        using var rdp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
        return rdp?.GetValue("UserAuthentication") is int nla ? nla == 1 : null;
    }

    /// <summary>Guest 계정(SID …-501)이 꺼져 있는가.</summary>
    private static bool? GuestOff()
    {
        foreach (var r in Wmi.Rows("SELECT SID, Disabled FROM Win32_UserAccount WHERE LocalAccount=TRUE"))
            if ((r.GetValueOrDefault("SID") as string ?? "").EndsWith("-501", StringComparison.Ordinal))
                return r.GetValueOrDefault("Disabled") is true;
        return null;
    }

    /// <summary>USB 자동 실행 꺼짐 — 하위 8비트가 모두 켜졌거나 이동식(4) 비트. 값이 없으면 꺼지지 않은 것.</summary>
    private static bool? AutorunOff()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer");
        if (k is null) return null;
        return k.GetValue("NoDriveTypeAutoRun") is int v && ((v & 0xFF) == 0xFF || (v & 4) != 0);
    }

    /// <summary>15분(900초) 이하 화면 잠금 — 컴퓨터 정책이 먼저, 없으면 이 사용자의 암호 화면 보호기.</summary>
    private static bool? LockOn()
    {
        using (var policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
            if (policy?.GetValue("InactivityTimeoutSecs") is int p && p > 0) return p <= 900;
        using var user = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
        if (user is null) return null;
        return user.GetValue("ScreenSaveActive") is "1" && user.GetValue("ScreenSaverIsSecure") is "1"
            && int.TryParse(user.GetValue("ScreenSaveTimeOut") as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)
            && t > 0 && t <= 900;
    }
}
