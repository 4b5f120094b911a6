using System.ServiceProcess;
using Microsoft.Win32;
using System.IO;
using Zennerix.Core.Monitoring;

namespace DravoRia.Platform;

/// <summary>윈도우 고유 보안 태세 — 수집 시점에 들여다본다 (이력 로그 없음). 못 본 항목은 건너뜀.</summary>
public static class WindowsPostureCollector
{
    public static List<DailyMetric> Collect(string day)
    {
        var result = new List<DailyMetric>();
        if (!OperatingSystem.IsWindows()) return result;  // 크로스 플랫폼 빌드 방어

        // A null reading adds no row, so an unseen item is skipped rather than stored as 0; true
        // becomes 1 and false 0.
        void Add(string key, bool? value)
        { if (value.HasValue) result.Add(new DailyMetric(day, key, value.Value ? 1 : 0)); }

        Add("security.defender_service_running", ServiceRunning("WinDefend"));
        Add("security.firewall_domain_enabled", FirewallConfigured("DomainProfile"));
        Add("security.firewall_private_enabled", FirewallConfigured("StandardProfile"));
        Add("security.firewall_public_enabled", FirewallConfigured("PublicProfile"));
        Add("security.update_reboot_pending", UpdateRebootPending());
        return result;
    }

    private static bool? ServiceRunning(string name)
    {
        try
        {
            using var sc = new ServiceController(name);   // 이름 없으면 InvalidOperationException
            // Any state other than Running, including start or stop pending, is recorded as 0.
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                        or UnauthorizedAccessException) { return null; }
    }

    /// <summary>EnableFirewall: 1 = 켜짐, 0 = 꺼짐. 그 밖의 값이거나 읽지 못하면 null.</summary>
    private static bool? FirewallConfigured(string profile)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
            // Only an int of 0 or 1 counts; a missing key or value, another value type or any
            // other number yields null.
            return key?.GetValue("EnableFirewall") is int v && (v == 0 || v == 1) ? v == 1 : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException) { return null; }
    }

    private static bool? UpdateRebootPending()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            // This sensor reports only 1 or nothing: a present key means a restart is pending, and
            // no 0 row is ever written for it.
            return key != null ? true : null;   // 키가 없으면 모름(null)으로 건너뜀
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                        or UnauthorizedAccessException or IOException) { return null; }
    }
}
