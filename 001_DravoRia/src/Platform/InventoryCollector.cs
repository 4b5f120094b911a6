using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Inventory;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>
/// 자산 정보 — 본체에 닿는 쪽. 모두 읽기 전용; 직렬화는 Core(InventoryReport)가 한다.
/// 읽는 곳마다 try: 빠진 항목은 "Notes" 에 남기고 넘어간다 (WMI 서비스가 막혀 있어도 전체가 죽지 않음).
/// </summary>
public static class InventoryCollector
{
    public static AssetInfo Collect(bool includeCurrentUser)
    {
        // Set outside any Try, so the report always carries a machine name even when every WMI
        // read fails.
        var a = new AssetInfo { ComputerName = Environment.MachineName };

        Try(a, "제조사·모델", () =>
        {
            foreach (var o in Query("SELECT Manufacturer, Model, TotalPhysicalMemory FROM Win32_ComputerSystem"))
                using (o) { a.Manufacturer = Str(o["Manufacturer"]); a.Model = Str(o["Model"]); a.RamBytes = o["TotalPhysicalMemory"].ToLongOrNull() ?? 0; }
        });
        Try(a, "장착 메모리", () =>
        {
            long t = 0;
            foreach (var o in Query("SELECT Capacity FROM Win32_PhysicalMemory"))
                using (o) t += o["Capacity"].ToLongOrNull() ?? 0;
            a.RamInstalledBytes = t;
        });
        Try(a, "일련번호", () =>
        {
            foreach (var o in Query("SELECT SerialNumber FROM Win32_BIOS"))
                using (o) a.Serial = Str(o["SerialNumber"]);
        });
        Try(a, "CPU", () =>
        {
            // Each row overwrites the last, so on a multi-socket machine only the final
            // processor's name is kept.
            foreach (var o in Query("SELECT Name FROM Win32_Processor"))
                using (o) a.Cpu = Str(o["Name"]);
        });
        Try(a, "그래픽", () =>
        {
            foreach (var o in Query("SELECT Name FROM Win32_VideoController"))
                using (o) { var n = Str(o["Name"]); if (n.Length > 0) a.Gpus.Add(n); }
        });
        Try(a, "운영체제", () =>
        {
            foreach (var o in Query("SELECT Caption, BuildNumber, InstallDate FROM Win32_OperatingSystem"))
                using (o)
                {
                    a.Os = Str(o["Caption"]);
                    a.OsBuild = Str(o["BuildNumber"]);
                    // InstallDate is a CIM datetime such as yyyyMMddHHmmss.ffffff+zzz; the first 8
                    // characters give yyyyMMdd.
                    if (o["InstallDate"] is string s && s.Length >= 8) a.OsInstalled = InventoryReport.Date(s[..8]);
                }
        });

        Try(a, "디스크", () =>
        {
            // MSFT_PhysicalDisk lives in the Storage namespace, not root\cimv2. An unmapped bus
            // code shows as its number, and a missing one shows as an empty string.
            foreach (var o in Query("SELECT FriendlyName, Size, BusType, MediaType FROM MSFT_PhysicalDisk", "root\\Microsoft\\Windows\\Storage"))
                using (o)
                {
                    a.Disks.Add(new DiskItem(Str(o["FriendlyName"]),
                        o["Size"].ToLongOrNull() ?? 0,
                        o["BusType"].ToIntOrNull() is { } bt ? bt switch { 7 => "USB", 11 => "SATA", 17 => "NVMe", 8 => "RAID", 10 => "SAS", _ => $"기타({bt})" } : "",
                        o["MediaType"].ToIntOrNull() is { } mt ? mt switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "알 수 없음 (장치가 알려 주지 않음)" }
                                                               : "알 수 없음 (장치가 알려 주지 않음)"));
                }
        });

        Try(a, "네트워크", () =>
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
                .Where(n => InventoryReport.IsRealAdapter(n.Name, n.Description)))
            {
                // Bytes become two-digit hex joined by "-"; an adapter with no address yields "".
                var mac = string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                var ip = string.Join(", ", n.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => u.Address.ToString()));
                // An adapter that is down and has only a 169.254 self-assigned address shows as
                // not connected instead of listing that address.
                if (n.OperationalStatus != OperationalStatus.Up && ip.StartsWith("169.254.", StringComparison.Ordinal)) ip = "(연결 안 됨)";
                a.Nics.Add(new NicItem($"{n.Name} ({n.Description})" + (n.OperationalStatus == OperationalStatus.Up ? "" : " · 연결 안 됨"), mac, ip));
            }
        });

        Try(a, "설치된 프로그램", () => a.Software.AddRange(InstalledPrograms(includeCurrentUser)));

        if (!includeCurrentUser)
            a.Notes.Add("서비스로 실행해 현재 사용자 전용 프로그램(사용자별 설치)은 목록에서 빠졌을 수 있습니다.");

        return a;
    }

    /// <summary>설치된 프로그램 — 레지스트리 제거 목록. GUI 의 시스템 수집도 이걸 쓴다.</summary>
    public static List<SoftwareItem> InstalledPrograms(bool includeCurrentUser)
    {
        var rows = new Dictionary<string, SoftwareItem>(StringComparer.OrdinalIgnoreCase);
        void From(RegistryKey baseKey, string path)
        {
            using var k = baseKey.OpenSubKey(path);
            if (k is null) return;
            foreach (var sub in k.GetSubKeyNames())
            {
                using var e = k.OpenSubKey(sub);
                var name = e?.GetValue("DisplayName") as string;
                if (name is null || name.Length == 0) continue;
                // e is non-null here because name was read from it.
                if (e!.GetValue("SystemComponent") is int sc && sc == 1) continue; // 숨김 항목
                var r = new SoftwareItem(name,
                    e.GetValue("DisplayVersion")?.ToString() ?? "",
                    e.GetValue("Publisher")?.ToString() ?? "",
                    InventoryReport.Date(e.GetValue("InstallDate")?.ToString()));
                // Later reads overwrite earlier ones: WOW6432Node replaces the 64-bit entry, and
                // HKCU replaces both. The key includes the version, so different versions of one
                // program stay as separate rows.
                rows[name + "|" + r.Version] = r;   // 이름+버전 — 레지스트리 두 곳에 중복 등재
            }
        }
        // The 64-bit view keeps the first path from being redirected to WOW6432Node in a 32-bit
        // process, so each hive branch is read once.
        using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        {
            From(hklm, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            From(hklm, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        }
        if (includeCurrentUser)
            From(Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall");
        return rows.Values.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    static void Try(AssetInfo a, string what, Action read)
    {
        // Only the listed exception types are caught; any other one propagates out of Collect.
        try { read(); }
        catch (Exception ex) when (ex is ManagementException or System.Runtime.InteropServices.COMException
                                     or UnauthorizedAccessException or System.IO.IOException or NetworkInformationException
                                     or NotImplementedException or PlatformNotSupportedException)
        { a.Notes.Add($"{what}: 읽지 못함 ({ex.GetType().Name})"); }
    }

    /// <summary>
    /// The searcher lives until enumeration ends. Because the query is lazy, it runs inside the
    /// caller's Try, and each returned object is disposed by the caller.
    /// </summary>
    static IEnumerable<ManagementObject> Query(string wql, string scope = "root\\cimv2")
    {
        using var s = new ManagementObjectSearcher(scope, wql);
        foreach (ManagementObject o in s.Get()) yield return o;
    }

    static string Str(object? o) => o?.ToString()?.Trim() ?? "";
}
