using Microsoft.Win32;
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using Zennerix.Core.Changes;
using Zennerix.Core.Inventory;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

/// <summary>
/// 되돌리기 조치의 Windows 전용 실행부. 실행과 기록은 IChangeExecutor가 맡고, 여기서는
/// 레지스트리·WMI·시스템 도구로 실제 값을 바꾼다. 입력 값은 쓰기 전에 형식을 검사한다.
/// </summary>
public sealed class WindowsRevertActions(IChangeExecutor exec, AgentPaths paths) : IRevertActions
{
    /// <summary>
    /// Long is used for pnputil, msiexec, registered uninstallers and wusa.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Long = TimeSpan.FromMinutes(60);
    private static readonly Regex Sid = new(@"^S-1-5-21-[0-9\-]{5,80}$", RegexOptions.CultureInvariant);
    private static readonly Regex Kb = new(@"^KB(\d{6,8})$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex OemInf = new(@"^oem\d{1,4}\.inf$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex SvcName = new(@"^[A-Za-z0-9_.\-]{1,80}$", RegexOptions.CultureInvariant);
    private static readonly Regex MsiCode = new(@"^\{[0-9A-F\-]{36}\}$", RegexOptions.CultureInvariant);
    private static readonly Regex AppxPart = new(@"^[A-Za-z0-9._\-]{1,200}$");

    // ── 시작 프로그램 / 예약 작업
    public Task<string> DisableStartupAsync(StartupEntry e, CancellationToken ct) => DisableStartupAsync(e, by: null, ct);

    public async Task<string> DisableStartupAsync(StartupEntry e, string? by, CancellationToken ct)
    {
        // Windows 설정의 [시작 앱]과 같은 항목 — 패키지별 시작 작업의 State 값을 끈다.
        if (AppxKey(e) is { } ak)
        {
            if (await exec.RunAsync($"앱 시작 작업 끄기: {e.Name} ({e.Command}){(by is null ? "" : " · 승인 " + by)}", c =>
            {
                using var k = ak.Root.OpenSubKey(ak.Path, writable: true) ?? throw new InvalidOperationException("앱 시작 작업을 찾지 못함");
                var st = k.GetValue("State") is int s ? s : -1;
                // States 3 and 4 are left alone and reported as set by policy. A missing or
                // non-DWORD State reads as -1 and is overwritten.
                if (st is >= 3 and <= 4) throw new InvalidOperationException("회사 정책으로 정한 시작 작업이라 바꾸지 않음");
                k.SetValue("State", 1, RegistryValueKind.DWord); // Disabled — 설정에서 다시 켤 수 있다
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false))
                return "성공 (설정 → 앱 → 시작 프로그램에서 다시 켤 수 있음)";
            return "실패";
        }

        if (ApprovedKey(e.Location) is not (var root, var path))
            return "건너뜀: 알 수 없는 시작 항목 위치";
        // Windows 자신의 방식 — StartupApproved의 4바이트 상태값(3 = 사용 안 함, 시각 8바이트)
        var value = new byte[12];
        value[0] = 0x03;
        BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);
        if (await exec.RunAsync($"시작 프로그램 사용 안 함: {e.Name} ({e.Location}){(by is null ? "" : " · 승인 " + by)}", c =>
        {
            // CreateSubKey makes the StartupApproved key if it is absent. The AppX path instead
            // throws when the task key is missing.
            using var k = root.CreateSubKey(path, writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
            k.SetValue(e.Name, value, RegistryValueKind.Binary);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false))
            return "성공 (작업 관리자 [시작 앱]에서 다시 켤 수 있음)";
        return "실패";
    }

    /// <summary>되돌리기 전에 지금 상태를 읽는다 — 그때는 없었던 항목이면 null(= 되돌리면 지운다).</summary>
    public static string? ReadApprovedHex(StartupEntry e)
    {
        // AppX entries are saved as "S" plus the State integer instead of hex. The result is null
        // when the key or its State value is missing.
        if (AppxKey(e) is (var ak2, var ap2))
        {
            using var k2 = ak2.OpenSubKey(ap2);
            return k2?.GetValue("State") is int s2 ? "S" + s2.ToString(CultureInfo.InvariantCulture) : null;
        }

        if (ApprovedKey(e.Location) is not (var root, var path))
            return null;
        using var k = root.OpenSubKey(path);
        var bytes = k?.GetValue(e.Name) as byte[];
        return bytes is null ? null : Convert.ToHexString(bytes);   // null = 그런 값이 없었다 → 지운다
    }

    public async Task<string> RestoreStartupAsync(StartupEntry e, string? prevHex, string by, CancellationToken ct)
    {
        // 앱 시작 작업은 이전 'State' 값 하나로 되돌린다 — 저장된 이전 값이 없으면 건너뛴다.
        if (AppxKey(e) is { } ak)
        {
            int prevState;
            // The "S" prefix marks a State integer saved by ReadApprovedHex, so State 2 is stored
            // as "S2". Convert.ToHexString only yields 0-9 and A-F, so the two saved formats
            // cannot be mistaken for each other. States outside 0..4 are refused before anything
            // is written.
            if (prevHex is null || prevHex.Length < 2 || prevHex[0] != 'S' ||
                !int.TryParse(prevHex[1..], out prevState) || prevState is < 0 or > 4)
                return "건너뜀: 저장된 이전 값 형식 오류";
            return await exec.RunAsync($"앱 시작 작업 되돌리기: {e.Name} ({e.Command}) → State {prevState} · 승인 {by}", c =>
            {
                using var k = ak.Root.OpenSubKey(ak.Path, writable: true) ?? throw new InvalidOperationException("앱 시작 작업을 찾지 못함");
                k.SetValue("State", prevState, RegistryValueKind.DWord);
                return Task.CompletedTask;
            }, ct).ConfigureAwait(false) ? "성공 (끄기 전 상태로 되돌림)" : "실패";
        }

        if (ApprovedKey(e.Location) is not (var root, var path))
            return "건너뜀: 알 수 없는 시작 항목 위치";
        byte[]? prev = null;
        if (prevHex is not null)
        {
            try { prev = Convert.FromHexString(prevHex); }
            catch (FormatException) { return "건너뜀: 저장된 이전 값 형식 오류"; }
            // Only null means the value did not exist and gets deleted. An empty hex string
            // decodes to zero bytes and is skipped, not treated as a delete.
            if (prev.Length is 0 or > 64) return "건너뜀: 저장된 이전 값 길이 오류";
        }
        return await exec.RunAsync($"시작 프로그램 되돌리기(다시 켜기): {e.Name} ({e.Location}) · 승인 {by}", c =>
        {
            using var k = root.CreateSubKey(path, writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
            if (prev is null) k.DeleteValue(e.Name, throwOnMissingValue: false); // 원래 없던 항목이면 지운다
            else k.SetValue(e.Name, prev, RegistryValueKind.Binary);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false) ? "성공 (끄기 전 상태로 되돌림)" : "실패";
    }

    // 패키지 앱의 시작 작업: 위치는 "AppX:<SID>", 명령은 "<패키지 ID>\<작업 ID>".
    // 그 상태는 사용자 하이브의 SystemAppData 아래 'State' 값(= 설정의 끄기)에 있다.
    private static (RegistryKey Root, string Path)? AppxKey(StartupEntry e)
    {
        // Only S-1-5-21 user SIDs pass. The SID and both command parts become registry path
        // segments, and AppxPart allows no backslash, so neither part can add extra key levels.
        if (!e.Location.StartsWith("AppX:", StringComparison.Ordinal) || !Sid.IsMatch(e.Location[5..])) return null;
        var p = e.Command.Split('\\');
        if (p.Length != 2 || !AppxPart.IsMatch(p[0]) || !AppxPart.IsMatch(p[1])) return null;
        return (Registry.Users, $"{e.Location[5..]}\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\SystemAppData\\{p[0]}\\{p[1]}");
    }

    private static (RegistryKey Root, string Path)? ApprovedKey(string location)
    {
        const string back = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved";
        // HKLM maps to Run, HKLM32 to Run32 and Folder:Common to StartupFolder, all under HKLM.
        // HKU:<SID> and Folder:<SID> go under that user's hive. The "HKU:" and "Folder:" prefixes
        // are 4 and 7 characters long.
        if (location == "HKLM") return (Registry.LocalMachine, back + @"\Run");
        if (location == "HKLM32") return (Registry.LocalMachine, back + @"\Run32");
        if (location == "Folder:Common") return (Registry.LocalMachine, back + @"\StartupFolder");
        if (location.StartsWith("HKU:", StringComparison.Ordinal) && Sid.IsMatch(location[4..]))
            return (Registry.Users, location[4..] + @"\" + back + @"\Run");
        if (location.StartsWith("Folder:", StringComparison.Ordinal) && Sid.IsMatch(location[7..]))
            return (Registry.Users, location[7..] + @"\" + back + @"\StartupFolder");
        return null;
    }

    public async Task<string> DisableTaskAsync(string path, CancellationToken ct)
    {
        // 따옴표가 든 경로는 받지 않는다 — 명령줄 인자를 벗어나지 못하게 한다.
        if (!path.StartsWith('\\') || path.Contains('"') || path.Length > 260)
            return "건너뜀: 작업 경로 형식 오류";
        return await exec.RunAsync("예약 작업 사용 안 함: " + path, async c =>
        {
            var code = await Native.RunChangeAsync("schtasks.exe", "/Change /TN \"" + path + "\" /DISABLE", Short, c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"schtasks 종료 코드 {code}");
        }, ct).ConfigureAwait(false) ? "성공 (작업 스케줄러에서 다시 켤 수 있음)" : "실패";
    }

    // ── 서비스 시작 유형 (WMI Win32_Service.ChangeStartMode)
    public async Task<string> SetServiceStartAsync(string name, string startMode, CancellationToken ct)
    {
        if (!SvcName.IsMatch(name)) return "건너뜀: 서비스 이름 형식 오류";
        var mode = startMode.ToLowerInvariant() switch
        {
            "auto" => "Automatic", "manual" => "Manual", "disabled" => "Disabled", "boot" => "Boot", "system" => "System", _ => null
        };
        if (mode is null) return "건너뜀: 기준점 시작 유형을 알 수 없음";
        // rv is kept outside the lambda so the failure message can report it. It stays 0 if the
        // step failed before ChangeStartMode returned.
        uint rv = 0;
        return await exec.RunAsync("서비스 시작 유형 되돌리기: " + name + " → " + ChangeTracker.Mode(startMode), c =>
        {
            // The service name is placed inside the quoted WMI object path. SvcName allows no
            // quote character.
            using var svc = new System.Management.ManagementObject("Win32_Service.Name='" + name + "'");
            rv = svc.InvokeMethod("ChangeStartMode", new object[] { mode }) is uint r ? r : 99u;
            if (rv != 0) throw new InvalidOperationException($"ChangeStartMode 결과 {rv}");
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false) ? "성공 (지금 실행 상태는 그대로, 다음 시작부터 적용)" : $"실패 (결과 코드 {rv})";
    }

    // ── 되돌리기 가능한 설정 값
    public async Task<string> RestoreSettingAsync(string key, string value, ConfigState baseline, CancellationToken ct)
    {
        // Accepted shapes are "proxy:<SID>:enable|server|pac", "winhttp", "hosts", "dns:<adapter
        // GUID>", "fw:domain|private|public" and "uac:<name>". Anything else, or a shape that
        // fails its guard, falls to default.
        var p = key.Split(':');
        switch (p[0])
        {
            case "proxy" when p.Length == 3 && Sid.IsMatch(p[1]) && p[2] is "enable" or "server" or "pac":
            {
                var name = p[2] == "enable" ? "ProxyEnable" : p[2] == "server" ? "ProxyServer" : "AutoConfigURL";
                return await exec.RunAsync($"프록시 설정 되돌리기: {name} → '{value}'", c =>
                {
                    using var k = Registry.Users.OpenSubKey(p[1] + @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings", writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                    // Only "1" enables the proxy, and any other value writes 0. For the string
                    // values, an empty value deletes them instead of writing an empty string.
                    if (name == "ProxyEnable") k.SetValue(name, value == "1" ? 1 : 0, RegistryValueKind.DWord);
                    else if (value.Length == 0) k.DeleteValue(name, throwOnMissingValue: false);
                    else k.SetValue(name, value, RegistryValueKind.String);
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false) ? "성공" : "실패";
            }
            case "winhttp":   // 기준점 값이 없으면 직접 연결로, 있으면 저장된 WinHttpSettings를 그대로 되돌린다
                var raw = baseline.Raw.GetValueOrDefault("winhttp", "");
                if (value.Length == 0 || raw.Length == 0)
                    return await exec.RunAsync("시스템 프록시 되돌리기 (netsh winhttp reset proxy = 직접 연결)", async c =>
                    {
                        var code = await Native.RunChangeAsync("netsh.exe", "winhttp reset proxy", Short, c).ConfigureAwait(false);
                        if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
                    }, ct).ConfigureAwait(false) ? "성공" : "실패";
                // value only appears in the label. The bytes written come from the baseline's raw
                // winhttp entry.
                var bytes = Convert.FromHexString(raw);
                return await exec.RunAsync("시스템 프록시 되돌리기 (" + value + ")", c =>
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Internet Settings\Connections", writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                    k.SetValue("WinHttpSettings", bytes, RegistryValueKind.Binary);
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false) ? "성공" : "실패";
            case "hosts" when baseline.HostsText.Length > 0:
                var hosts = ConfigCollector.HostsPath();
                var bak = $"{hosts}.zennerix-{DateTime.Now:yyyyMMdd_HHmmss}.bak";
                return await exec.RunAsync("hosts 파일 되돌리기 (지금 파일은 " + Path.GetFileName(bak) + "로 보관)", async c =>
                {
                    // The copy never overwrites. A second run within the same second makes the
                    // copy throw, and the hosts file is then not rewritten.
                    if (File.Exists(hosts)) File.Copy(hosts, bak, overwrite: false);
                    await File.WriteAllTextAsync(hosts, baseline.HostsText, new System.Text.UTF8Encoding(false), c).ConfigureAwait(false);
                    // The flushdns exit code is not checked, so a failed flush does not fail the
                    // step.
                    await Native.RunChangeAsync("ipconfig.exe", "/flushdns", Short, c).ConfigureAwait(false);
                }, ct).ConfigureAwait(false) ? "성공" : "실패 (백신이 hosts 변경을 막았을 수 있음)";
            case "hosts" when baseline.HostsText.Length == 0:
                return "건너뜀: 기준점에 hosts 내용이 없음";
            case "dns" when p.Length == 2 && Guid.TryParse(p[1], out var adGuid):
                var servers = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(x => System.Net.IPAddress.TryParse(x, out _)).ToArray();
                uint rv = 0;
                return await exec.RunAsync("DNS 서버 되돌리기 → " + (servers.Length == 0 ? "자동(DHCP)" : string.Join(", ", servers)), c =>
                {
                    // SettingID는 인덱스가 아니라 어댑터 GUID — 선택했던 바로 그 연결에만 닿는다
                    using var s = new System.Management.ManagementObjectSearcher($"SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID='{adGuid:B}'");
                    bool any = false;
                    foreach (System.Management.ManagementObject ad in s.Get())
                    {
                        using (ad)
                        {
                            any = true;
                            // An empty list passes null, which returns the adapter to DHCP.
                            // Entries that do not parse as IP addresses were filtered out above,
                            // so a value with none of them also means DHCP.
                            rv = ad.InvokeMethod("SetDNSServerSearchOrder", new object[] { servers.Length == 0 ? null! : servers }) is uint r ? r : 99u;
                            // Results 0 and 1 both count as success, and 1 is reported as needing
                            // a reboot. A non-uint return becomes 99 and fails.
                            if (rv is not (0 or 1)) throw new InvalidOperationException($"SetDNSServerSearchOrder 결과 {rv}");
                        }
                    }
                    if (!any) throw new InvalidOperationException("어댑터를 찾지 못함");
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false) ? rv == 1 ? "성공 (재부팅 후 적용)" : "성공" : "실패";
            case "fw" when p.Length == 2 && p[1] is "domain" or "private" or "public":
                // The stored value is not read here, so this case only ever turns the profile on.
                return await exec.RunAsync("Windows 방화벽 켜기 (" + p[1] + ")", async c =>
                {
                    var code = await Native.RunChangeAsync("netsh.exe", "advfirewall set " + p[1] + "profile state on", Short, c).ConfigureAwait(false);
                    if (code != 0) throw new InvalidOperationException($"종료 코드 {code}");
                }, ct).ConfigureAwait(false) ? "성공" : "실패";
            case "uac" when p.Length == 2 && p[1] is "EnableLUA" or "ConsentPromptBehaviorAdmin"
                         && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var uv) && uv is >= 0 and <= 5:
                return await exec.RunAsync($"UAC 설정 되돌리기: {p[1]} → {uv}", c =>
                {
                    using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
                    k.SetValue(p[1], uv, RegistryValueKind.DWord);
                    return Task.CompletedTask;
                }, ct).ConfigureAwait(false) ? p[1] == "EnableLUA" ? "성공 (재부팅 후 적용)" : "성공" : "실패";
            default:
                return "건너뜀: 자동으로 되돌릴 수 없는 설정";
        }
    }

    // ── 보안: Defender 검사 제외
    public async Task<string> RemoveExclusionAsync(string item, CancellationToken ct)
    {
        // WMI의 MSFT_MpPreference.Remove로 뺀다
        var proc = item.StartsWith("프로세스:", StringComparison.Ordinal);
        // "프로세스:" is five characters, so [5..] removes exactly the prefix.
        var value = proc ? item[5..] : item;
        return await exec.RunAsync("Defender 검사 제외에서 빼기: " + item, c =>
        {
            using var pref = new System.Management.ManagementClass(@"root\Microsoft\Windows\Defender", "MSFT_MpPreference", null);
            using var prm = pref.GetMethodParameters("Remove");
            prm[proc ? "ExclusionProcess" : "ExclusionPath"] = new[] { value };
            using var _ = pref.InvokeMethod("Remove", prm, null);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false) ? "성공" : "실패 (변조 방지(Tamper Protection)나 회사 정책이 막았을 수 있음 — Windows 보안에서 직접 빼세요)";
    }

    // ── 드라이버: 같은 클래스·같은 카탈로그의 이전 판으로 되돌리기(pnputil /delete-driver /uninstall)
    public async Task<string> RollbackDriverAsync(DriverEntry current, CancellationToken ct)
    {
        if (!OemInf.IsMatch(current.Inf))
            return "건너뜀: Windows 기본 드라이버라 롤백 대상이 아님";
        var dir = Path.Combine(paths.WindowsDir, "INF");
        var cur = ReadInf(Path.Combine(dir, current.Inf));
        if (cur is null || cur.Catalog.Length == 0)
            return "건너뜀: 지금 드라이버 정보(INF)를 읽지 못함";
        // A candidate must share catalog and class with the current driver and have a strictly
        // lower version. The highest such version wins, and unreadable files are dropped by
        // OfType.
        var older = Directory.GetFiles(dir, "oem*.inf")
            .Select(ReadInf).OfType<InfInfo>()
            .Where(i => !i.File.Equals(cur.File, StringComparison.OrdinalIgnoreCase)
                     && i.Catalog.Equals(cur.Catalog, StringComparison.OrdinalIgnoreCase)
                     && i.Class.Equals(cur.Class, StringComparison.OrdinalIgnoreCase)
                     && i.Ver < cur.Ver)
            .OrderByDescending(i => i.Ver)
            .FirstOrDefault();
        if (older is null)
            return "건너뜀: Windows에 이전 드라이버가 남아 있지 않음 (제조사 사이트에서 이전 버전을 받아 설치하세요)";

        var code = -1;
        return await exec.RunAsync($"드라이버 롤백: {current.Device} {cur.Ver} ({cur.File}) 제거 → 이전 판 {older.Ver} ({older.File})", async c =>
        {
            // Only the current package is deleted here. The older one is looked up beforehand
            // solely to name it in the log and the result.
            code = await Native.RunChangeAsync("pnputil.exe", "/delete-driver " + cur.File + " /uninstall", Long, c).ConfigureAwait(false);
            if (code is not (0 or 3010)) throw new InvalidOperationException($"pnputil 종료 코드 {code}");
        }, ct).ConfigureAwait(false) ? $"성공 (이전 판 {older.Ver}{(code == 3010 ? ", 재부팅 후 적용" : "")})" : "실패";
    }

    private sealed record InfInfo(string File, string Class, string Provider, string Catalog, Version Ver);

    private static InfInfo? ReadInf(string path)
    {
        try
        {
            string cls = "", prov = "", cat = "", ver = "";
            bool inVersion = false;
            // Only the first 200 lines are read, so [Version] keys past that point are ignored.
            // Text after ';' is dropped as an INF comment.
            foreach (var raw in File.ReadLines(path).Take(200))
            {
                var line = raw.Split(';')[0].Trim();
                if (line.StartsWith('['))
                {
                    inVersion = line.Equals("[Version]", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inVersion || !line.Contains('=')) continue;
                var k = line[..line.IndexOf('=')].Trim();
                var v = line[(line.IndexOf('=') + 1)..].Trim().Trim('"');
                if (k.Equals("Class", StringComparison.OrdinalIgnoreCase)) cls = v;
                else if (k.Equals("Provider", StringComparison.OrdinalIgnoreCase)) prov = v;
                else if (k.StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase) && cat.Length == 0) cat = v;
                else if (k.Equals("DriverVer", StringComparison.OrdinalIgnoreCase))
                    ver = v.Split(',', StringSplitOptions.None).ElementAtOrDefault(1)?.Trim() ?? "";
            }
            // A DriverVer that is missing or does not parse becomes 0.0. When the current file has
            // 0.0, no candidate can be older.
            return new InfInfo(Path.GetFileName(path), cls, prov, cat, Version.TryParse(ver, out var vv) ? vv : new Version(0, 0));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // ── 프로그램 무인 제거(MSI는 msiexec /x, 그 밖에는 등록된 무인 제거 명령)
    public async Task<string> UninstallProgramAsync(ProgramEntry p, bool allowInteractive, CancellationToken ct)
    {
        // MsiCode only accepts uppercase hex inside braces. A lowercase code falls through to the
        // registered quiet command.
        if (MsiCode.IsMatch(p.ProductCode))                 // MSI 제품 코드가 있으면 msiexec로
        {
            var code = -1;
            return await exec.RunAsync("프로그램 제거 (MSI 무인): " + p.Name + " " + p.Version, async c =>
            {
                code = await Native.RunChangeAsync("msiexec.exe", "/x " + p.ProductCode + " /qn /norestart", Long, c).ConfigureAwait(false);
                // 1605 is reported as already removed and 3010 as finishing after a reboot. Both
                // count as success.
                if (code is not (0 or 1605 or 3010)) throw new InvalidOperationException($"msiexec 종료 코드 {code}");
            }, ct).ConfigureAwait(false) ? code == 1605 ? "성공: 이미 제거돼 있음" : code == 3010 ? "성공 (재부팅 후 마무리)" : "성공" : "실패";
        }

        var (exe, args) = SplitCommand(p.QuietUninstall);
        if (exe.Length > 0)
        {
            var code = -1;
            return await exec.RunAsync("프로그램 제거 (무인): " + p.Name + " " + p.Version, async c =>
            {
                code = await Native.RunChangeAsync(exe, args, Long, c).ConfigureAwait(false);
                if (code is not (0 or 3010)) throw new InvalidOperationException($"제거 프로그램 종료 코드 {code}");
            }, ct).ConfigureAwait(false) ? "성공" : "실패";
        }

        // 무인 제거 명령이 없고 대화형으로 여는 것이 허용됐을 때만 — 검증된 실행 파일로
        // 제거 창을 연다(ShellExecute).
        if (allowInteractive && SplitCommand(p.Uninstall) is var (uexe, uargs) && uexe.Length > 0)
        {
            // The RunAsync result is not used. This branch always returns a skipped message,
            // because the user finishes the removal in the window.
            await exec.RunAsync("프로그램 제거 창 열기: " + p.Name, c =>
            {
                var info = new System.Diagnostics.ProcessStartInfo(uexe, uargs) { UseShellExecute = true };
                using var _ = System.Diagnostics.Process.Start(info);
                return Task.CompletedTask;                  // 창을 연 것이 곧 완료는 아님(대화형 경계)
            }, ct).ConfigureAwait(false);
            return "건너뜀: 제거 창을 열었습니다. 창에서 제거를 마친 뒤 '변경 다시 비교'를 누르세요";
        }
        return "건너뜀: 무인 제거를 지원하지 않는 프로그램 (설정 > 앱에서 제거하세요)";
    }

    /// <summary>따옴표로 싼 경로나 .exe까지의 경로로 시작하는 명령을 (실행 파일, 인자)로 쪼갠다. 실행 파일이 없으면 빈 값.</summary>
    public static (string Exe, string Args) SplitCommand(string cmd)
    {
        cmd = cmd.Trim();
        if (cmd.Length == 0) return ("", "");
        string exe;
        string args;
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            if (end < 0) return ("", "");
            exe = cmd[1..end];
            args = cmd[(end + 1)..].Trim();
        }
        else
        {
            var i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return ("", "");
            // The cut falls at the first ".exe", so an unquoted path whose folder name contains
            // ".exe" splits there.
            exe = cmd[..(i + 4)];
            args = cmd[(i + 4)..].Trim();
        }
        // A bare MsiExec.exe is pointed at the System folder copy so that the rooted-path check
        // can pass.
        if (exe.Equals("MsiExec.exe", StringComparison.OrdinalIgnoreCase))
            exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
        return Path.IsPathRooted(exe) && File.Exists(exe) ? (exe, args) : ("", "");
    }

    // ── 프로그램 버전 되돌리기 — winget(앱 설치 관리자) 카탈로그 매칭으로 버전 지정 설치
    public async Task<string> InstallVersionAsync(string name, string version, CancellationToken ct)
    {
        if (!AppCatalog.ValidVersion(version)) return "건너뜀: 이전 버전 값을 알 수 없음";
        // The first catalog entry whose name is a prefix of the program name, or the other way
        // round, wins. Entry order therefore decides between overlapping names.
        var app = AppCatalog.Load(paths.AppCatalogFile).FirstOrDefault(a => name.StartsWith(a.Name, StringComparison.OrdinalIgnoreCase) || a.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        if (app is null) return "건너뜀: 이 프로그램의 winget ID를 알 수 없음 ('앱 설치 목록'에 추가하면 가능)";
        if (!File.Exists(Native.WingetPath)) return "건너뜀: winget(앱 설치 관리자)이 없음";
        var code = 0;
        return await exec.RunAsync($"이전 버전 설치: {app.Name} {version} (winget install --id {app.Id} --version {version})", async c =>
        {
            code = await Native.RunChangeAsync("winget.exe", $"install --id {app.Id} --exact --version {version} --force --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", TimeSpan.FromMinutes(30), c).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException($"winget 종료 코드 0x{code:X8} (저장소에 그 버전이 없을 수 있음)");
        }, ct).ConfigureAwait(false) ? "성공" : "실패";
    }

    // ── Windows 업데이트 KB 제거(wusa /uninstall) + 재설치 방지용 일시 중지
    public async Task<string> UninstallUpdateAsync(string kb, int pauseDays, CancellationToken ct)
    {
        var m = Kb.Match(kb);
        if (!m.Success) return "건너뜀: KB 번호 형식 오류";
        var code = -1;
        if (!await exec.RunAsync($"업데이트 제거: {kb} (wusa /uninstall /kb:{m.Groups[1].Value} /quiet /norestart)", async c =>
        {
            code = await Native.RunChangeAsync("wusa.exe", "/uninstall /kb:" + m.Groups[1].Value + " /quiet /norestart", Long, c).ConfigureAwait(false);
            if (code is not (0 or 3010 or 2359303))
                throw new InvalidOperationException($"wusa 종료 코드 {code} — 통합 누적 업데이트는 wusa로 제거되지 않을 수 있음 (설정 > Windows 업데이트 > 업데이트 기록 > 업데이트 제거)");
        }, ct).ConfigureAwait(false))
            return "실패";
        // Windows가 자신의 설정에 쓰는 그대로의 형식(UTC 'Z')으로 일시 중지를 건다
        var start = DateTime.UtcNow;
        // The pause length is clamped to 1..35 days, so 0 becomes 1 and 60 becomes 35.
        var end = start.AddDays(Math.Clamp(pauseDays, 1, 35));
        // The pause is tried only after removal succeeded. If the pause fails, the result still
        // reports success and notes the failed pause.
        var wentPaused = await exec.RunAsync($"Windows 업데이트 {pauseDays}일 일시 중지 (~{end.ToLocalTime():yyyy-MM-dd})", c =>
        {
            using var uk = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", writable: true) ?? throw new InvalidOperationException("레지스트리를 열지 못함");
            uk.SetValue("PauseUpdatesStartTime", R(start), RegistryValueKind.String);
            uk.SetValue("PauseUpdatesExpiryTime", R(end), RegistryValueKind.String);
            uk.SetValue("PauseQualityUpdatesStartTime", R(start), RegistryValueKind.String);
            uk.SetValue("PauseQualityUpdatesEndTime", R(end), RegistryValueKind.String);
            uk.SetValue("PauseFeatureUpdatesStartTime", R(start), RegistryValueKind.String);
            uk.SetValue("PauseFeatureUpdatesEndTime", R(end), RegistryValueKind.String);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // The code reports 2359303 as not installed and 3010 as finishing after a reboot.
        var what = code == 2359303 ? "이미 설치돼 있지 않음" : code == 3010 ? "재부팅 후 마무리" : "제거됨";
        return $"성공 ({what}" + (wentPaused ? $", 업데이트 {pauseDays}일 일시 중지 — 설정 > Windows 업데이트에서 '업데이트 다시 시작'으로 풀 수 있음" : ", 일시 중지는 실패") + ")";
    }

    /// <summary>
    /// The 'Z' is a literal, not a conversion, so t must already be UTC, as the DateTime.UtcNow
    /// values passed in are.
    /// </summary>
    internal static string R(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
