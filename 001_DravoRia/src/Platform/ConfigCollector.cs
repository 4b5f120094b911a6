using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zennerix.Core.Changes;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>검사항목 정본을 WMI·레지스트리로 채집한다. 항목 하나가 실패해도 나머지는 읽는다.</summary>
public static partial class ConfigCollector
{
    public static ConfigState Collect(DateTime now)
    {
        // Taken is the caller's time, not the clock at the end of collection.
        var s = new ConfigState { Taken = now };
        Part(s, "programs", () => s.Programs = Programs());
        Part(s, "updates", () => s.Updates = Updates());
        Part(s, "drivers", () => s.Drivers = Drivers());
        Part(s, "services", () => s.Services = Services());
        Part(s, "startup", () => s.Startup = Startup());
        Part(s, "tasks", () => s.Tasks = Tasks());
        Part(s, "settings", () => Settings(s));
        Part(s, "defender", () => s.DefenderExclusions = Exclusions());
        return s;
    }

    private static void Part(ConfigState s, string name, Action a)
    {
        // Only these exception types are recorded as a missing part. Any other exception leaves
        // Collect, and the parts after it are not read. NotImplementedException and
        // TypeLoadException are how a runtime without WMI or the event log (Mono) answers.
        try { a(); } catch (Exception e) when (e is ManagementException or IOException or UnauthorizedAccessException or System.Security.SecurityException or InvalidOperationException or COMException
            or NotImplementedException or TypeLoadException)
        {
            s.Missing.Add(name);
        }
    }

    /// <summary>로그온했던 사용자의 SID. S-1-5-21- 로 시작하는 키만 두고 _Classes 키는 거른다.</summary>
    public static List<string> UserSids() =>
        Registry.Users.GetSubKeyNames()
            .Where(n => n.StartsWith("S-1-5-21-", StringComparison.Ordinal)
                && !n.EndsWith("_Classes", StringComparison.Ordinal))
            .ToList();

    public static string? ProfileDir(string sid)
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid);
        // Returns null when the profile key is missing or the value is not a string. GetValue
        // expands environment names by default.
        return k?.GetValue("ProfileImagePath") as string;
    }

    /// <summary>프로필 경로의 정본 — 실제로 있는 폴더만 돌려준다.</summary>
    public static List<string> ProfileDirs()
    {
        var dirs = new List<string>();
        using var r = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        if (r is null) return dirs;
        // Only S-1-5-21- profiles are kept, which leaves out the built-in service profiles.
        foreach (var sid in r.GetSubKeyNames().Where(n => n.StartsWith("S-1-5-21-", StringComparison.Ordinal)))
        {
            var d = ProfileDir(sid);
            if (d is not null && Directory.Exists(d)) dirs.Add(d);
        }
        return dirs;
    }

    /// <summary>장소3종 내용확보가 설치 대상인지 판단할 때 쓴다.</summary>
    public static List<ProgramEntry> InstalledPrograms() => Programs();

    // --- 프로그램 --------------------------------------------------------------

    private static List<ProgramEntry> Programs()
    {
        var rows = new Dictionary<string, ProgramEntry>(StringComparer.OrdinalIgnoreCase);
        void From(RegistryKey hive, string path)
        {
            using var root = hive.OpenSubKey(path);
            if (root is null) return;
            foreach (var key in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(key);
                if (k is null) continue;
                var name = k.GetValue("DisplayName")?.ToString()?.Trim();
                if (string.IsNullOrEmpty(name)) continue;
                if (k.GetValue("SystemComponent") is int sc && sc == 1) continue;     // Windows 본체
                if (k.GetValue("ParentKeyName") != null) continue;                    // 여러 개로 보이는 항목
                var rt = k.GetValue("ReleaseType")?.ToString();
                if (rt is "Update" or "Hotfix" or "Security Update") continue;        // 업데이트
                // A product code is kept only for Windows Installer entries whose key name has the
                // braced GUID shape. It is uppercased so the same code always compares equal.
                var msi = k.GetValue("WindowsInstaller") is int w && w == 1 && Guid.IsMatch(key);
                // The first entry with a given display name wins, compared case-insensitively. The
                // order is 64-bit HKLM, then WOW6432Node, then each user, and later duplicates are
                // dropped.
                rows.TryAdd(name, new ProgramEntry(
                    name, k.GetValue("DisplayVersion")?.ToString() ?? "", k.GetValue("Publisher")?.ToString() ?? "",
                    k.GetValue("InstallDate")?.ToString() ?? "", msi ? key.ToUpperInvariant() : "",
                    k.GetValue("QuietUninstallString")?.ToString() ?? "", k.GetValue("UninstallString")?.ToString() ?? ""));
            }
        }
        From(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        From(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
        foreach (var sid in UserSids())                                  // 사용자별 설치 항목(HKU)
            From(Registry.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\Uninstall");
        return rows.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The pattern checks braces, length and characters only, not where the hyphens sit.
    /// </summary>
    private static readonly Regex Guid = new(@"^\{[0-9A-Fa-f\-]{36}\}$", RegexOptions.CultureInvariant);

    private static List<UpdateEntry> Updates()
    {
        var rows = new List<UpdateEntry>();
        foreach (var m in Query("SELECT HotFixID, InstalledOn, Description FROM Win32_QuickFixEngineering"))
        using (m)
        {
            var kb = m["HotFixID"]?.ToString();
            // Rows without a KB-style ID are dropped, and IDs are uppercased so case never creates
            // a difference.
            if (string.IsNullOrEmpty(kb) || !kb.StartsWith("KB", StringComparison.OrdinalIgnoreCase)) continue;
            rows.Add(new UpdateEntry(kb.ToUpperInvariant(), QfeDate(m["InstalledOn"]?.ToString()), m["Description"]?.ToString() ?? ""));
        }
        return rows;
    }

    /// <summary>InstalledOn 은 장비마다 형식이 갈린다 — M/d/yyyy, yyyyMMdd, 드물게 64비트 FILETIME(16진수).</summary>
    internal static DateTime? QfeDate(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        if (DateTime.TryParseExact(v, ["M/d/yyyy", "MM/dd/yyyy", "yyyyMMdd"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        // The exact date formats are tried first because an eight-digit date such as yyyyMMdd also
        // parses as hex.
        if (long.TryParse(v, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ft))
            try { return DateTime.FromFileTime(ft); } catch (ArgumentOutOfRangeException) { }   // 쓰레기 값이 폴러를 죽이면 안 된다
        return null;
    }

    private static List<DriverEntry> Drivers()
    {
        var rows = new List<DriverEntry>();
        foreach (var m in Query("SELECT DeviceName, DeviceID, DeviceClass, InfName, DriverVersion, DriverDate, DriverProviderName FROM Win32_PnPSignedDriver"))
        using (m)
        {
            var inf = m["InfName"]?.ToString() ?? "";
            var device = m["DeviceID"]?.ToString() ?? "";
            // Only third-party drivers are kept: the INF must be an oem* file and the provider
            // must not start with Microsoft. Devices without an ID are dropped.
            if (device.Length == 0 || !inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase) || (m["DriverProviderName"]?.ToString() ?? "").StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
            System.DateTime? dt = null;
            // 범위 밖 날짜는 ArgumentOutOfRange 로 떨어진다. 드라이버 하나 때문에 드라이버 항목 전체가 사라지면 안 된다.
            if (m["DriverDate"] is string d && d.Length >= 14) try { dt = ManagementDateTimeConverter.ToDateTime(d); } catch (ArgumentOutOfRangeException) { }
            rows.Add(new DriverEntry(m["DeviceName"]?.ToString() ?? device, device, m["DeviceClass"]?.ToString() ?? "", inf, m["DriverVersion"]?.ToString() ?? "", dt, m["DriverProviderName"]?.ToString() ?? ""));
        }
        return rows;
    }

    private static List<ServiceEntry> Services()
    {
        var rows = new List<ServiceEntry>();
        foreach (var m in Query("SELECT Name, DisplayName, StartMode, PathName FROM Win32_Service"))
        using (m)
        {
            // 서비스 이름은 대소문자까지 보존한다.
            var name = m["Name"]?.ToString();
            if (name is { Length: > 0 })
                rows.Add(new ServiceEntry(name, m["DisplayName"]?.ToString() ?? "", m["StartMode"]?.ToString() ?? "", Clip(m["PathName"]?.ToString() ?? "", 260)));
        }
        return rows;
    }

    private static List<TaskEntry> Tasks()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
        var rows = new List<TaskEntry>();
        if (!Directory.Exists(root)) return rows;
        var ns = (XNamespace)"http://schemas.microsoft.com/windows/2004/02/mit/task";
        // The cap counts files before the \Microsoft\ filter below, so skipped built-in tasks
        // still use up part of the 3000.
        foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Take(3000))
        {
            // Names are rooted like the task scheduler path, for example a file Vendor\Updater
            // becomes \Vendor\Updater.
            var name = "\\" + Path.GetRelativePath(root, f);
            if (name.StartsWith("\\Microsoft\\", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var x = XDocument.Load(f);
                // A task with no Enabled element counts as enabled. Only the literal text "false"
                // disables it.
                var enabled = (string?)x.Descendants(ns + "Settings").Elements(ns + "Enabled").FirstOrDefault() != "false";
                var exec = string.Join(" ", x.Descendants(ns + "Exec").Select(e => (string?)e.Element(ns + "Command") + " " + (string?)e.Element(ns + "Arguments")).Select(t => t.Trim()));
                var author = (string?)x.Descendants(ns + "Author").FirstOrDefault() ?? "";
                rows.Add(new TaskEntry(name, Clip(exec, 260), enabled, Clip(author, 80)));
            }
            catch (Exception e) when (e is System.Xml.XmlException or IOException or UnauthorizedAccessException) { }
        }
        return rows;
    }

    // --- 시작프로그램 -----------------------------------------------------------

    internal static bool ApprovedEnabled(RegistryKey? approved, string name)
    {
        var b = approved?.GetValue(name) as byte[];
        // A missing or empty value counts as enabled. Only the low bit of the first byte decides,
        // so 0x02 is enabled and 0x03 is disabled.
        return b is null || b.Length == 0 || (b[0] & 1) != 1;           // 첫 바이트만 본다 — 홀수면 꺼짐
    }

    internal static List<StartupEntry> StartupEntries() => [..Startup(), ..AppxStartup()];

    private static List<StartupEntry> Startup()
    {
        var list = new List<StartupEntry>();
        void Run(RegistryKey hive, string run, string approved, string loc)
        {
            using var k = hive.OpenSubKey(run); if (k is null) return;
            using var a = hive.OpenSubKey(approved);
            // The unnamed default value of a Run key is skipped.
            foreach (var n in k.GetValueNames().Where(x => x.Length > 0))
                list.Add(new StartupEntry(loc, n, Clip(k.GetValue(n)?.ToString() ?? "", 260), ApprovedEnabled(a, n)));
        }
        void Folder(string dir, RegistryKey hive, string approved, string loc)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            using var a = hive.OpenSubKey(approved);
            // desktop.ini is shell metadata in the startup folder, not a startup item.
            foreach (var f in Directory.GetFiles(dir).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            { var n = Path.GetFileName(f); list.Add(new StartupEntry(loc, n, f, ApprovedEnabled(a, n))); }
        }

        // HKLM: 모든 사용자에게 적용되는 항목.
        Run(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKLM");
        Run(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", "HKLM32");
        Folder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), Registry.LocalMachine,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", "Folder:Common");
        // HKU: 관리자 자신의 항목만 보면 매번 새 사용자로 접속하는 공용 장비에서 점검이 성립하지 않는다.
        foreach (var sid in UserSids())
        {
            Run(Registry.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\Run",
                sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "HKU:" + sid);
            if (ProfileDir(sid) is { } d)
                Folder(Path.Combine(d, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"), Registry.Users,
                    sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", "Folder:" + sid);
        }
        return list;
    }

    // --- 설정 -----------------------------------------------------------------

    private static void Settings(ConfigState s)
    {
        foreach (var sid in UserSids())
        {
            using (var k = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (k is null) continue;
                // A value that is not a DWORD is stored as "0", the same as proxy off.
                s.Settings["proxy:" + sid + ":enable"] = (k.GetValue("ProxyEnable") is int e ? e : 0).ToString(CultureInfo.InvariantCulture);
                s.Settings["proxy:" + sid + ":server"] = k.GetValue("ProxyServer")?.ToString() ?? "";
                s.Settings["proxy:" + sid + ":pac"] = k.GetValue("AutoConfigURL")?.ToString() ?? "";
                using (var a = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                    if (a?.GetValue("ProgId")?.ToString() is { } b) s.Settings["browser:" + sid + ":http"] = b;
            }
        }
        // 윈도우 서비스의 프록시(Windows Update·드라이버 검색). netsh winhttp import proxy 가 이 값을 쓴다.
        using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections"))
        {
            var b = k?.GetValue("WinHttpSettings") as byte[];
            s.Settings["winhttp"] = WinHttpProxy(b);
            // The raw hex is kept even when no explicit proxy is parsed, so other settings changes
            // in the blob still show.
            s.Raw["winhttp"] = b is null ? "" : Convert.ToHexString(b);   // 동일·이전 표시 정본
        }
        var hosts = HostsPath();
        if (File.Exists(hosts))
        {
            var text = File.ReadAllText(hosts);
            // 해시는 줄바꿈·앞뒤 공백을 정리한 정본으로 잡는다 — 원본 줄바꿈 형태는 비교하지 않는다.
            s.Settings["hosts"] = ConfigState.Hash(Normalize(text));
            // The hash is always taken, but the text is kept only up to MaxHostsBytes. Length
            // counts chars, not bytes.
            s.HostsText = text.Length <= MaxHostsBytes ? text : "";
        }
        // DNS — IP 구성이 켜진 어댑터
        foreach (var m in Query("SELECT GUID, NetConnectionID FROM Win32_NetworkAdapter WHERE NetEnabled=TRUE"))
        using (m)
        {
            var guid = m["GUID"]?.ToString(); if (string.IsNullOrEmpty(guid)) continue;
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + guid);
            if (k is null) continue;
            var key = "dns:" + guid;
            s.Settings[key] = (k.GetValue("NameServer")?.ToString() ?? "").Replace(' ', ',');
            s.SettingNames[key] = $"DNS 서버 ({m["NetConnectionID"]})";
        }
        // 방화벽 — 프로필별 사용/사용 안 함.
        foreach (var (key, prof) in new[] { ("fw:domain", "DomainProfile"), ("fw:private", "StandardProfile"), ("fw:public", "PublicProfile") })
        using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + prof))
            if (k?.GetValue("EnableFirewall") is int f) s.Settings[key] = f == 0 ? "0" : "1";
        // UAC — EnableLUA 단독이 아니라 ConsentPromptBehaviorAdmin 과 함께 비교한다.
        using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
        {
            if (k?.GetValue("EnableLUA") is int lua) s.Settings["uac:EnableLUA"] = lua.ToString(CultureInfo.InvariantCulture);
            if (k?.GetValue("ConsentPromptBehaviorAdmin") is int cpb) s.Settings["uac:ConsentPromptBehaviorAdmin"] = cpb.ToString(CultureInfo.InvariantCulture);
        }
    }

    public static string HostsPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    // hosts 본문을 그대로 보관하는 상한.
    public const int MaxHostsBytes = 65536;
    public const string ApprovedBase = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
    public const string AppxBase = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    /// <summary>해시 계약의 정본 — 줄바꿈 CRLF·LF·CR을 \n으로 통일하고 각 줄의 앞뒤 공백과 빈 줄을 지운다.</summary>
    private static string Normalize(string text) => string.Join("\n", text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

    /// <summary>WinHttpSettings 에서 종류(8바이트 위치)·길이(12바이트 위치)를 읽어 범위를 검증하고,
    /// 명시 프록시 문자열만 꺼낸다.</summary>
    public static string WinHttpProxy(byte[]? b)
    {
        if (b is null || b.Length < 16) return "";
        var type = BitConverter.ToInt32(b, 8); var len = BitConverter.ToInt32(b, 12);
        // The blob keeps a flags word at offset 8, the proxy length at offset 12 and the ASCII
        // proxy text from offset 16. Flag bit 2 must be set and the text must fit, so with a
        // 30-byte blob a length of 14 is read (16 + 14 = 30) and a length of 15 gives "".
        if ((type & 2) == 0 || len <= 0 || 16 + len > b.Length) return "";            // 2 = 명시 프록시
        return Encoding.ASCII.GetString(b, 16, len);
    }

    /// <summary>Defender 예외 — 경로와 프로세스를 한 목록으로 합친다. 프로세스 예외는 지정한 프로세스의
    /// 모든 입출력을 제외하므로 경로 예외보다 영향이 크다. 예외 목록은 표본에 남긴다.</summary>
    private static List<string> Exclusions()
    {
        var rows = new List<string>();
        foreach (var sub in new[] { "Paths", "Processes" })
        using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows Defender\Exclusions\" + sub))
        {
            if (k is null) continue;
            // Process exclusions get a prefix so they stay apart from path exclusions in the one
            // list.
            rows.AddRange(k.GetValueNames().Where(n => n.Length > 0).Select(n => sub == "Processes" ? "프로세스:" + n : n));
        }
        return rows;
    }

    // --- 변경 이벤트 -----------------------------------------------------------

    /// <summary>매번 전체 목록을 비교하지 않도록, 이벤트 로그를 마지막 채집 시각 이후(여유 1시간)로 훑는다.</summary>
    public static List<ChangeEvent> Events(DateTime since, DateTime now)
    {
        var rows = new List<ChangeEvent>();
        void Read(string log, string xpath, string cat)
        {
            try
            {
                var q = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
                using var r = new EventLogReader(q);
                // The 4000-row cap is shared by every Read call. The logs are read newest first in
                // the order below, so a busy early log can leave later logs with no rows.
                for (var e = r.ReadEvent(); e is not null && rows.Count < 4000; e = r.ReadEvent())
                    using (e)
                    {
                        // A loop, not a lambda: a non-capturing lambda over an event-log type lands in the
                        // class-wide closure cache, and where that type is missing (Mono) every other lambda
                        // of this class then fails to load too.
                        var values = new List<string>();
                        foreach (var p in e.Properties) values.Add(p.Value?.ToString() ?? "");
                        var text = string.Join(" ", values);
                        if (e.TimeCreated is { } w) rows.Add(new ChangeEvent(cat, w, text));   // 이벤트 시각 그대로
                    }
            }
            catch (Exception x) when (x is EventLogException or UnauthorizedAccessException) { }
        }
        // The window is the time since the last collection plus one hour of slack, in
        // milliseconds. For example, 10 minutes back gives 600000 + 3600000 = 4200000. If since is
        // not before now, Math.Max keeps the window at 1 + 3600000, so it is never under one hour.
        var ms = $"TimeCreated[timediff(@SystemTime) <= {(long)Math.Max(1, (now - since).TotalMilliseconds) + 3600000}]";
        // Where the event-log types are missing (Mono), calling Read throws TypeLoadException: there
        // are then no events, and the scan goes on without them.
        try
        {
            Read("Application", $"*[System[Provider[@Name='MsiInstaller'] and (EventID=11707 or EventID=11724 or EventID=1033 or EventID=1034) and {ms}]]", "program");
            Read("System", $"*[System[Provider[@Name='Microsoft-Windows-UserPnp'] and (EventID=20001 or EventID=20003) and {ms}]]", "driver");
            Read("System", $"*[System[Provider[@Name='Service Control Manager'] and (EventID=7045 or EventID=7040) and {ms}]]", "service");
            Read("Microsoft-Windows-WindowsUpdateClient/Operational", $"*[System[EventID=19 and {ms}]]", "update");
            Read("Setup", $"*[System[EventID=2 and {ms}]]", "update");
        }
        catch (TypeLoadException) { }
        return rows;
    }

    // --- WMI 공용 -------------------------------------------------------------

    private static IEnumerable<ManagementObject> Query(string wql, string scope = @"root\cimv2")
    {
        // Results are yielded lazily, and the searcher is disposed only when the caller finishes
        // or abandons the enumeration. Each caller disposes every object it gets.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        foreach (ManagementObject m in searcher.Get())
            yield return m;
    }

    /// <summary>
    /// Cuts to the first n chars, so stored values stay bounded even when the registry or task
    /// holds longer text.
    /// </summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

}
