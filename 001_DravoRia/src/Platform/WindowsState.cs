using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Planning;
using Microsoft.Win32;

namespace DravoRia.Platform;

/// <summary>Windows에게 “지금 쉬어도 되는가”를 묻는다.</summary>
public sealed class WindowsState : ISystemState
{
    private readonly AgentPaths _paths;

    public WindowsState(AgentPaths paths) => _paths = paths;

    public bool PendingReboot() => IsPendingReboot();

    /// <summary>재부팅을 기다리는 작업이 둘 중 하나라도 있으면 참.</summary>
    public static bool IsPendingReboot()
    {
        using RegistryKey? servicing = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using RegistryKey? update = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        // Either key existing is enough; no values under it are read.
        return servicing is not null || update is not null;
    }

    public bool UpdateBusy() => IsUpdateBusy();

    /// <summary>윈도우 업데이트 설치 작업자(TiWorker)가 지금도 일하는 중인가.</summary>
    public static bool IsUpdateBusy()
    {
        var worker = Process.GetProcessesByName("TiWorker");
        // Only the count is needed, so the handles are freed at once; the array length stays valid
        // after disposal.
        foreach (Process p in worker) p.Dispose();
        return worker.Length > 0;
    }

    public bool PowerOk(int minPercent)
    {
        (bool everPresent, bool charging, int? percent) = ReadBattery();
        if (!everPresent || charging) return true;      // 배터리가 없거나 전원이 연결돼 있으면 보류할 이유가 없다
        // An unreadable charge level never holds work back.
        return (percent ?? 100) >= minPercent;
    }

    public string PowerDescription()
    {
        (bool everPresent, bool charging, int? percent) = ReadBattery();
        if (!everPresent) return "배터리 없음(데스크톱)";
        string level = percent is { } p ? $"잔량 {p}%" : "잔량 읽지 못함";
        return charging ? level + ", 충전기 연결됨" : level + ", 충전기 미연결";
    }

    // BatteryStatus 2·3·6~9는 전원 연결로 본다.
    private static (bool everPresent, bool charging, int? percent) ReadBattery()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT BatteryStatus, EstimatedChargeRemaining FROM Win32_Battery");
            foreach (ManagementObject batt in searcher.Get())
                using (batt)
                {
                    int status = Units.ToIntOrNull(batt["BatteryStatus"]) ?? 0;
                    int? percent = Units.ToIntOrNull(batt["EstimatedChargeRemaining"]);
                    bool charging = status is 2 or 3 or (>= 6 and <= 9);
                    // Only the first battery WMI returns is reported.
                    return (true, charging, percent);
                }
        }
        catch (Exception e) when (e is ManagementException or NotImplementedException)
        {
            // WMI 조회 실패(WMI 가 없는 런타임 포함) → 배터리가 없는 것으로 본다
        }
        return (false, false, null);
    }

    public long SystemFreeBytes()
    {
        try
        {
            return new DriveInfo(_paths.SystemDrive).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or ArgumentException)
        {
            // An unreadable drive (or a drive name this system doesn't know) reports zero free
            // bytes, so any free-space minimum fails.
            return 0;
        }
    }

    public IReadOnlyList<string> StaticIpInterfaces()
    {
        var found = new List<string>();
        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                continue;
            try
            {
                IPv4InterfaceProperties? v4 = ni.GetIPProperties().GetIPv4Properties();
                // Adapters without IPv4 are skipped; only IPv4 adapters with DHCP off are listed.
                if (v4 is not null && !v4.IsDhcpEnabled) found.Add(ni.Name);
            }
            catch (NetworkInformationException)
            {
                // 속성을 못 읽는 어댑터는 건드리지 않는다
            }
        }
        return found;
    }
}

/// <summary>한 번에 하나의 세션만 실행되도록 보장한다.</summary>
/// <remarks>소유권이 없는 핸들에서 ReleaseMutex를 부르지 않는다.</remarks>
public sealed class MutexLock : IExclusiveLock, IDisposable
{
    private Mutex? _m;
    private bool _owned;

    public bool TryEnter()
    {
        try
        {
            _m = new Mutex(false, @"Global\ZennerixFix");
            _owned = _m.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // AbandonedMutexException means this wait still got ownership after an earlier holder
            // ended without releasing, so the lock counts as taken and Exit must release it.
            _owned = true;
        }
        return _owned;
    }

    public void Exit()
    {
        // Calling Exit before TryEnter, or a second time, does nothing.
        if (_m is null) return;
        if (_owned)
            try { _m.ReleaseMutex(); } catch (ApplicationException) { }
        _m.Dispose();
        _m = null;
        _owned = false;
    }

    public void Dispose() => Exit();
}
