using System.Diagnostics.Eventing.Reader;
using System.ServiceProcess;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Security;

namespace DravoRia.Platform;

/// <summary>Windows 운영 로그·서비스·디스크에서 헬스 신호 수집 — 리포트 생성과는 별개(즉시 호출 가능).</summary>
public static class HealthCollector
{
    /// <summary>since 이후 어플리케이션 크래시(1000)·행(1002)·WHEA·비정상 재시작(Kernel-Power 41)·WU 실패(20) 수집.
    /// net 은 인터넷 확인 주소(<see cref="HealthOptions.ProbeAddresses"/>) — null 이면 연결을 보지 않는다.</summary>
    public static HealthSignals Collect(DateTime since, IEnumerable<string> services, bool disks,
        string? net, bool posture = false)
    {
        var s = new HealthSignals();
        // Event log XPath compares SystemTime in UTC, so the local time is converted first and
        // formatted with the invariant culture. For example, 09:30 local at UTC+9 becomes
        // "…T00:30:00.000Z".
        var utc = since.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        var f = $"TimeCreated[@SystemTime>='{utc}']";

        // Where the event-log types are missing (Mono), calling the reader throws
        // TypeLoadException before it runs: the events count as unread and the other checks still run.
        try { ReadEvents(s, f); } catch (TypeLoadException) { s.Unread.Add(HealthSignals.Events); }
        // Where ServiceController can't answer (Mono: StartType missing, Status not implemented),
        // the services count as unread.
        try { s.StoppedServices.AddRange(StoppedServices(services)); }
        catch (Exception ex) when (ex is MissingMethodException or NotImplementedException) { s.Unread.Add(HealthSignals.Services); }
        if (disks) s.Disks = PhysicalDisks();
        if (net is not null) s.Net = CheckNetwork(net);
        if (posture) Posture(s);
        return s;
    }

    private static void ReadEvents(HealthSignals s, string f)
    {
        Read("Application", $"*[System[Provider[@Name='Application Error'] and EventID=1000 and {f}]]",
            e => s.AppCrashes.Add(First(e)));
        Read("Application", $"*[System[Provider[@Name='Application Hang'] and EventID=1002 and {f}]]",
            e => s.AppHangs.Add(First(e)));
        Read("System", $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and {f}]]",
            e => s.WheaIds.Add(e.Id));
        Read("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and {f}]]",
            _ => s.UnexpectedShutdowns++);
        // If the XML cannot be read, the title is empty and the failure is still counted, under
        // the placeholder label.
        Read("System", $"*[System[Provider[@Name='Microsoft-Windows-WindowsUpdateClient'] and EventID=20 and {f}]]",
            e => { string x; try { x = e.ToXml(); } catch (EventLogException) { x = ""; } var kb = SecurityRules.Field(x, "updateTitle"); s.UpdateFailures.Add(kb.Length > 0 ? kb : "(이름 없음)"); });
    }

    /// <summary>셀프체크+진단번들 공용 자세 단일 구현 — 이전엔 각각 채움로직이 달라 경보↔셀프체크 불일치.</summary>
    internal static void Posture(HealthSignals s)
    {
        // This blocks on the async NTP call. Only socket errors and cancellation become null;
        // other exceptions propagate to the caller.
        try { s.ClockOffsetSeconds = SnapshotCollector.NtpOffsetAsync("time.windows.com", CancellationToken.None).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException) { s.ClockOffsetSeconds = null; }

        try
        {
            using var mp = new System.Management.ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
                "SELECT RealTimeProtectionEnabled, AntivirusSignatureAge FROM MSFT_MpComputerStatus");
            foreach (System.Management.ManagementObject o in mp.Get())
            {
                // If several instances are returned, the last one wins. If none are returned, both
                // fields keep their previous values.
                s.DefenderRealTime = o["RealTimeProtectionEnabled"] is bool rt && rt;
                s.DefenderSignatureAgeDays = Units.IsNeverMarker(o["AntivirusSignatureAge"]) ? null : o["AntivirusSignatureAge"].ToIntOrNull();
            }
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        { s.DefenderRealTime = null; }                    // 서드파티 백신/권한 부족 시 해당 버전 "N/A"

        var off = new List<string>();
        bool managed = false;
        foreach (var (key, label) in new[] { ("DomainProfile", "도메인"), ("StandardProfile", "개인"), ("PublicProfile", "공용") })
        {
            using var pol = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + key);
            using var lcl = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + key);
            // A policy value overrides the local setting for that profile, and any policy value at
            // all marks the firewall as managed.
            var v = pol?.GetValue("EnableFirewall"); if (v != null) managed = true;
            var value = v ?? lcl?.GetValue("EnableFirewall");
            // Only an explicit int 0 counts as off. Missing keys or values are not reported.
            if (value is int i && i == 0) off.Add(label);
        }
        s.FirewallOffProfiles = off;
        s.FirewallPolicyManaged = managed;                // 그룹정책 소관 — 보고서가 '서버팀 확인' 안내
    }

    /// <summary>
    /// Returns "" when the event has no properties or the first value is null.
    /// </summary>
    private static string First(EventRecord e) => e.Properties.Count > 0 ? e.Properties[0].Value?.ToString() ?? "" : "";

    private static void Read(string log, string xpath, Action<EventRecord> each)
    {
        try
        {
            using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath));
            // Each record is disposed right after its callback, so callbacks must copy what they
            // need and not keep the record.
            for (var ev = reader.ReadEvent(); ev is not null; ev = reader.ReadEvent())
                using (ev) each(ev);
        }
        catch (EventLogException) { /* 로그 부재 — 빈 결과 */ }
        catch (UnauthorizedAccessException) { /* 감사로그(Security) 등 접근 거부 → 해당 프로브만 N/A */ }
    }

    /// <summary>Auto(지연·트리거 포함)인데 멈춘 서비스 — StartType Manual/Disabled는 의도이므로 제외.</summary>
    public static List<string> StoppedServices(IEnumerable<string> names)
    {
        var bad = new List<string>();
        foreach (var n in names)
        {
            try
            {
                using var sc = new ServiceController(n);
                if (sc.StartType == ServiceStartMode.Automatic && sc.Status == ServiceControllerStatus.Stopped)
                    bad.Add($"{sc.DisplayName} ({n})");
            }
            catch (InvalidOperationException) { /* 서비스 없음 */ }
        }
        return bad;
    }

    public static List<PhysicalDiskInfo>? PhysicalDisks()
    {
        try
        {
            var result = new List<PhysicalDiskInfo>();
            using var searcher = new System.Management.ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_PhysicalDisk");
            foreach (System.Management.ManagementObject disk in searcher.Get())
            using (disk)
            {
                var mediaType = disk["MediaType"].ToIntOrNull() switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };
                // A null HealthStatus falls back to 5 so it maps to "Unknown".
                var health = (disk["HealthStatus"].ToIntOrNull() ?? 5) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" };
                // SMART/웨어레벨 — HDD는 MediaType/HealthStatus에 잡히지 않는 노화의 유일한 실지표
                int? wear = null, temp = null; long? rerr = null, werr = null;
                try
                {
                    foreach (System.Management.ManagementObject rc in disk.GetRelated("MSFT_StorageReliabilityCounter"))
                    using (rc)
                    {
                        // With several counters, the last non-null reading wins and missing fields
                        // keep the earlier value.
                        wear = rc["Wear"].ToIntOrNull() ?? wear;               // 일부 NVMe 필드 부재 → try로 보호
                        temp = rc["Temperature"].ToIntOrNull() ?? temp;
                        rerr = rc["ReadErrorsUncorrected"].ToLongOrNull() ?? rerr;
                        werr = rc["WriteErrorsUncorrected"].ToLongOrNull() ?? werr;
                    }
                }
                catch (System.Management.ManagementException) { /* 디스크별 카운터 부재 — 해당 지표 생략 */ }
                result.Add(new PhysicalDiskInfo(
                    disk["FriendlyName"]?.ToString() ?? "디스크", mediaType, health, wear, temp, rerr, werr));
            }
            return result;
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException or NotImplementedException) { return null; }
    }

    /// <summary>probes: 인터넷 확인 주소, 쉼표로 나눈 목록 (<see cref="HealthOptions.ProbeAddresses"/>).</summary>
    public static NetCheck CheckNetwork(string probes)
    {
        var gw = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                        && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Select(g => g.Address)
            .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(System.Net.IPAddress.Any));
        // No gateway means the probes are not run and their results stay null.
        if (gw is null) return new NetCheck(false, null, null, null);

        bool? pingOk;
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // Waits up to 1500 ms. A PingException gives null (unknown) rather than false.
            pingOk = ping.Send(gw, 1500).Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch (System.Net.NetworkInformation.PingException) { pingOk = null; }

        bool dnsOk;
        try
        {
            var dns = System.Net.Dns.GetHostAddressesAsync("www.msftconnecttest.com");
            // A lookup still pending after 4 s counts as failed. Resolution errors surface from
            // Wait as AggregateException.
            dnsOk = dns.Wait(TimeSpan.FromSeconds(4)) && dns.Result.Length > 0;
        }
        catch (AggregateException) { dnsOk = false; }

        bool egressOk = false;                                 // 방화벽 아웃바운드 — TCP 443로 우회 탐지
        foreach (var ip in probes.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // Stops at the first address that connects. Each attempt waits up to 3 s (about 6 s
                // in total for the two default addresses).
                if (tcp.ConnectAsync(ip, 443).Wait(TimeSpan.FromSeconds(3)) && tcp.Connected) { egressOk = true; break; }
            }
            catch (AggregateException) { }
            catch (System.Net.Sockets.SocketException) { }
        }
        return new NetCheck(true, pingOk, dnsOk, egressOk);
    }
}
