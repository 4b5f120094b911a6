using Microsoft.Win32;
using Zennerix.Core.AI;
using Zennerix.Core.Diagnostics;

namespace DravoRia.Platform;

/// <summary>
/// 보안 읽기 공용 — Defender 상태, 보안 센터 제품, 방화벽 프로필, 탐지 기록 정책, 그리고 읽기 하나를 실패해도
/// 나머지를 이어 가게 하는 도움 함수. 보안 수집기들과 점검 수집기가 같은 값을 같은 방법으로 읽는다.
/// </summary>
internal static class SecurityReads
{
    private const string DefenderKey = @"SOFTWARE\Microsoft\Windows Defender";
    private const string DefenderPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows Defender";

    /// <summary>로그 하나 읽기 — 읽지 못하면 그 로그 이름과 까닭을 notes 에 남기고(같은 줄은 한 번만) 넘어간다.</summary>
    internal static void Log(List<string> notes, string what, Action read)
    {
        try { read(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            var line = $"{what}을(를) 읽지 못함 — {Why(ex)}";
            if (!notes.Contains(line)) notes.Add(line);
        }
    }

    /// <summary>읽기 실패의 한 줄 사유.</summary>
    internal static string Why(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "권한 없음 (관리자로 실행하면 읽을 수 있음)",
        TypeLoadException or MissingMethodException or NotImplementedException or NotSupportedException
            or PlatformNotSupportedException or EntryPointNotFoundException or DllNotFoundException
            => "이 환경에서는 Windows 기능을 쓸 수 없음 (" + ex.GetType().Name + ")",
        System.ComponentModel.Win32Exception => "Windows 도구를 실행하지 못함 (" + ex.Message + ")",
        _ => ex.Message.Length > 0 ? ex.Message : ex.GetType().Name,
    };

    /// <summary>실패하면 null — 값 하나를 "모름"으로 두는 읽기.</summary>
    internal static T? Quiet<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>실패하면 null — 값 하나를 "모름"으로 두는 읽기.</summary>
    internal static T? Maybe<T>(Func<T?> read) where T : struct
    {
        try { return read(); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    /// <summary>프로세스 생성 감사(4688)에 명령줄을 넣는가. 정책 키가 없으면 null.</summary>
    internal static bool? CmdLineAudit()
    {
        using var audit = Registry.LocalMachine.OpenSubKey(SecurityPostureScore.AuditKey);
        if (audit?.GetValue("ProcessCreationIncludeCmdLine_Enabled") is int v) return v == 1;
        // 값이 없으면 기본값(넣지 않음) — 위 정책 키가 있어야 그렇게 말할 수 있다.
        using var system = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
        return system is null ? null : false;
    }

    /// <summary>PowerShell 스크립트 블록 기록(4104)이 켜져 있는가. 정책 키가 없으면 null.</summary>
    internal static bool? ScriptBlockLogging()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging");
        if (k?.GetValue("EnableScriptBlockLogging") is int v) return v == 1;
        using var policies = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies");
        return policies is null ? null : false;
    }

    /// <summary>Defender 상태 한 번 읽은 값 — 값마다 모르면 null.</summary>
    internal sealed record DefenderState(bool? RealTime, int? SignatureAge, bool SignatureNever,
        int? QuickScanAge, bool QuickScanNever, bool? Tamper);

    /// <summary>
    /// Defender 상태. WMI(MSFT_MpComputerStatus)가 정본이고, WMI 를 쓸 수 없으면 Defender 가 레지스트리에 남긴
    /// 값(실시간 보호 끄기 정책·값, 정의 업데이트 시각, 변조 보호)으로 읽는다. 둘 다 없으면 WMI 의 실패를 올린다.
    /// Defender 가 없는 PC(타사 백신만)는 모두 null.
    /// </summary>
    internal static DefenderState Defender()
    {
        try { return DefenderWmi(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return DefenderRegistry() ?? throw new InvalidOperationException("Defender 상태를 읽지 못함 — " + Why(ex), ex);
        }
    }

    private static DefenderState DefenderWmi()
    {
        foreach (var r in Wmi.Rows(@"root\Microsoft\Windows\Defender",
                     "SELECT RealTimeProtectionEnabled, AntivirusSignatureAge, QuickScanAge, IsTamperProtected FROM MSFT_MpComputerStatus"))
        {
            // "한 번도 없음"은 나이를 셀 수 없어 따로 표시한다 — 나이는 null.
            var sigNever = Units.IsNeverMarker(r.GetValueOrDefault("AntivirusSignatureAge"));
            var scanNever = Units.IsNeverMarker(r.GetValueOrDefault("QuickScanAge"));
            return new DefenderState(
                r.GetValueOrDefault("RealTimeProtectionEnabled") as bool?,
                sigNever ? null : r.GetValueOrDefault("AntivirusSignatureAge").ToIntOrNull(), sigNever,
                scanNever ? null : r.GetValueOrDefault("QuickScanAge").ToIntOrNull(), scanNever,
                r.GetValueOrDefault("IsTamperProtected") as bool?);
        }
        // 인스턴스가 없다 = Defender 가 없거나 꺼진 PC.
        return new DefenderState(null, null, false, null, false, null);
    }

    /// <summary>레지스트리의 Defender 값. Defender 키가 없으면 null.</summary>
    internal static DefenderState? DefenderRegistry()
    {
        using var root = Registry.LocalMachine.OpenSubKey(DefenderKey);
        if (root is null) return null;
        using var rtp = root.OpenSubKey("Real-Time Protection");
        using var policy = Registry.LocalMachine.OpenSubKey(DefenderPolicyKey + @"\Real-Time Protection");
        // 정책이 끄면 정책이 이긴다. 값이 없으면 켜진 것이 기본이다.
        bool? realtime = policy?.GetValue("DisableRealtimeMonitoring") is int p && p == 1 ? false
            : rtp is null ? null
            : !(rtp.GetValue("DisableRealtimeMonitoring") is int d && d == 1);
        int? sigAge = null;
        using (var sig = root.OpenSubKey("Signature Updates"))
            if (sig?.GetValue("SignaturesLastUpdated") is byte[] { Length: 8 } ft)
            {
                var at = DateTime.FromFileTimeUtc(BitConverter.ToInt64(ft, 0));
                sigAge = Math.Max(0, (int)(DateTime.UtcNow - at).TotalDays);
            }
        return new DefenderState(realtime, sigAge, false, null, false, Tamper(root));
    }

    /// <summary>변조 보호 — Features\TamperProtection 의 낮은 비트(5·1 켜짐, 4·0 꺼짐). 값이 없으면 null.</summary>
    private static bool? Tamper(RegistryKey defenderRoot)
    {
        using var f = defenderRoot.OpenSubKey("Features");
        return f?.GetValue("TamperProtection") is int v ? (v & 1) == 1 : null;
    }

    /// <summary>Defender 실시간 보호 (모르면 null).</summary>
    internal static bool? DefenderRealtime() => Defender().RealTime;

    /// <summary>
    /// 보안 센터 제품 목록 (wmiClass: AntiVirusProduct·FirewallProduct). WMI 를 쓸 수 없으면 보안 센터가
    /// 레지스트리에 둔 제품 등록(Security Center\Provider\{kind})을 읽는다. 둘 다 없으면 WMI 의 실패를 올린다.
    /// </summary>
    internal static List<AntivirusState.Product> Products(string wmiClass, string kind)
    {
        try
        {
            return Wmi.Rows(@"root\SecurityCenter2", $"SELECT displayName, productState FROM {wmiClass}")
                .Where(r => r.GetValueOrDefault("displayName") is string { Length: > 0 })
                .Select(r => AntivirusState.Decode((string)r["displayName"]!, (uint)(r.GetValueOrDefault("productState").ToLongOrNull() ?? 0)))
                .ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Security Center\Provider\" + kind);
            if (root is null) throw;
            var list = new List<AntivirusState.Product>();
            foreach (var id in root.GetSubKeyNames())
            {
                using var p = root.OpenSubKey(id);
                if (p?.GetValue("DISPLAYNAME") is string { Length: > 0 } name)
                    list.Add(AntivirusState.Decode(name, p.GetValue("STATE") is int st ? unchecked((uint)st) : 0u));
            }
            return list;
        }
    }

    /// <summary>
    /// 꺼진 방화벽 프로필 (도메인·개인·공용). 정책 값이 있으면 정책이 이긴다. 어느 프로필 키도 없으면 null.
    /// </summary>
    internal static List<string>? FirewallOffProfiles()
    {
        var off = new List<string>();
        var seen = false;
        foreach (var (key, label) in new[] { ("DomainProfile", "도메인"), ("StandardProfile", "개인"), ("PublicProfile", "공용") })
        {
            using var pol = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + key);
            using var lcl = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + key);
            seen |= pol is not null || lcl is not null;
            var value = pol?.GetValue("EnableFirewall") ?? lcl?.GetValue("EnableFirewall");
            if (value is int i && i == 0) off.Add(label);
        }
        return seen ? off : null;
    }
}
