using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;

namespace DravoRia.Platform;

/// <summary>
/// 측정값 수집 — Windows 전용, 표본 간격(수~수십 초)으로만 호출한다.
/// 반환이 null 인 항목은 "측정 불가" — 호출부가 그 표본을 건너뛰게 한다.
/// WMI/Event Log 질의는 무거우므로 한 호출에 한 번씩 쓸 수 있는 것들을 묶어 쓴다.
/// </summary>
public sealed class MonitorCollector
{
    private readonly AgentPaths _paths;

    public MonitorCollector(AgentPaths paths)
    {
        _paths = paths;
    }

    /// <summary>CPU/RAM/시스템 드라이브 여유/디스크 사용률을 한 표본으로.</summary>
    public MonitorSample Sample(DateTime now)
    {
        // Each value stays null when it cannot be read; the sample is still returned with whatever
        // was measured.
        double? cpu = null;
        double? ram = null;
        double? free = null;
        double? queue = null;
        // A ManagementException from any query below abandons the rest of this block. That value
        // and every later WMI value stay null, while values already set are kept.
        try
        {
            // 표본 간격이 충분하므로 카운터를 직접 만들지 않고 WMI 값을 쓴다.
            // 프로세서별 부하 평균을 CPU 사용률로 둔다.
            var loads = new List<long>();
            foreach (var o in Query("SELECT LoadPercentage FROM Win32_Processor"))
            {
                using (o)
                {
                    var v = o["LoadPercentage"].ToLongOrNull();
                    // Processors that report no load are left out of the average. If none report,
                    // cpu stays null instead of 0. Two processors at 30 and 50 give 40.
                    if (v is { } x)
                    {
                        loads.Add(x);
                    }
                }
            }
            if (loads.Count > 0)
            {
                cpu = loads.Average();
            }

            foreach (var o in Query("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
            {
                using (o)
                {
                    var total = o["TotalVisibleMemorySize"].ToLongOrNull() ?? 0;
                    var freeKb = o["FreePhysicalMemory"].ToLongOrNull() ?? 0;
                    // Both counters use the same unit, so only the ratio matters: 8,000,000 total
                    // with 2,000,000 free gives 75. A zero or missing total leaves ram null rather
                    // than dividing by zero.
                    if (total > 0)
                    {
                        ram = Math.Round((1.0 - freeKb / (double)total) * 100.0);
                    }
                }
            }

            // PhysicalDisk _Total 의 PercentIdleTime → 사용 시간은 그 여집합.
            foreach (var o in Query(
                "SELECT PercentIdleTime FROM Win32_PerfFormattedData_PerfDisk_PhysicalDisk WHERE Name='_Total'"))
            {
                using (o)
                {
                    var idle = o["PercentIdleTime"].ToLongOrNull();
                    if (idle is { } idleValue)
                    {
                        // Idle 95 gives 5. The clamp keeps the result within 0 to 100 even if the
                        // reported idle time falls outside that range.
                        queue = Math.Clamp(100 - idleValue, 0, 100);
                    }
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or NotImplementedException)
        {
            /* 그 항목만 건너뛴다 — 측정 실패를 걱정으로 바꾸지 않는다 (WMI 가 없는 런타임 포함) */
        }

        // This is kept apart from the WMI block so that a WMI failure does not also lose the drive
        // reading.
        try
        {
            var di = new DriveInfo(_paths.SystemDrive);
            // The size check guards the division. AvailableFreeSpace is what the current account
            // may use, so 50 GB available on a 200 GB drive gives 25.0.
            if (di.IsReady && di.TotalSize > 0)
            {
                // 여유 비율(사용자 가능 용량으로)
                free = Math.Round(di.AvailableFreeSpace / (double)di.TotalSize * 100.0, 1);
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            /* 설정된 드라이브가 사라졌을 수 있다(또는 이 시스템에 없는 드라이브 이름) — 측정값 결함으로 보고하지 않는다 */
        }

        return new MonitorSample(now, cpu, ram, free, queue);
    }

    /// <summary>마지막 확인 이후의 하드웨어 오류 징후(WER 1001, 디스크 7/51, 볼륨 셰도우 14)를
    /// Event Log 의 System 채널에서 센다(이벤트는 우리가 만들지 않고 그대로 읽기).
    /// 로그 질의 자체가 막히면 0 → "확인하지 못함" 계약.</summary>
    public CriticalEvents EventsSince(DateTime since, DateTime now)
    {
        // Where the event-log types are missing (Mono), calling the reader throws
        // TypeLoadException: the log counts as blocked, so every count is 0.
        try { return ReadEventsSince(since, now); }
        catch (TypeLoadException) { return new CriticalEvents(0, 0, []); }
    }

    private CriticalEvents ReadEventsSince(DateTime since, DateTime now)
    {
        // A since later than now is clamped to 0 ms rather than producing a negative window. Two
        // minutes between checks gives 120000.
        var ms = Math.Max(0, (long)(now - since).TotalMilliseconds);
        var window = $"TimeCreated[timediff(@SystemTime) <= {ms}]";
        // Count returns 0 when the log cannot be queried, so a blocked log and an absence of
        // events look the same.
        var wer = Count("*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and " + window + "]]");

        // 저장 장치 오류 징후 — 오류가 난 디스크의 물리 번호도 같이 모은다.
        // 등록 정보(EventData) 첫 값을 먼저 읽고, 비면 그 이벤트의 설명문(FormatDescription)에서 읽는다.
        // 식별을 해석하지 못한 이벤트는 센 숫자에만 반영한다.
        var errorDisks = new List<int>();
        // Every matching event is counted even when no disk number is found, so ioErrors can
        // exceed errorDisks.Count. A disk appears once per event, so the same number can repeat.
        var ioErrors = 0;
        try
        {
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName,
                "*[System[Provider[@Name='disk'] and (EventID=7 or EventID=51) and " + window + "]]"));
            var rec = reader.ReadEvent();
            while (rec is not null)
            {
                using (rec)
                {
                    ioErrors++;
                    var disk = CriticalEvents.DiskNumber(
                        rec.Properties.Count > 0 ? rec.Properties[0].Value?.ToString() : null);
                    if (disk is null)
                    {
                        try
                        {
                            disk = CriticalEvents.DiskNumber(rec.FormatDescription());
                        }
                        catch (EventLogException)
                        {
                            /* 설명문을 만들 수 없으면 식별 없이 센다 */
                        }
                    }
                    if (disk is { } d)
                    {
                        errorDisks.Add(d);
                    }
                }
                rec = reader.ReadEvent();
            }
        }
        catch (EventLogException)
        {
            /* 로그를 읽지 못하면 그때까지 센 것만 보고한다 */
        }

        var volumeDisk = (int?)null;
        var affectedLetter = (string?)null;
        var volumeErrors = 0;
        var volumeWarnings = 0;
        // Both spellings of the provider name are matched.
        var hasVolumeError = Count(
            "*[System[(Provider[@Name='volsnap'] or Provider[@Name='Volsnap']) and EventID=14 and " + window + "]]") > 0;
        if (ioErrors > 0 | hasVolumeError)
        {
            // 백업 구성이 지목한 볼륨 또는 시스템 드라이브를 한 번만 해석해 그 디스크와 볼륨 오류를 붙인다.
            try
            {
                // This is reached only when an error was seen, so quiet periods never read the
                // config file or query the volume. The volume fields keep their null and 0
                // defaults when no volume is found.
                var volume = BackupDrives.Find(BackupConfig.Load(Path.Combine(_paths.BaseDir, "backup_config.json")), _paths.SystemLetter);
                if (volume is not null)
                {
                    affectedLetter = volume.Letter.ToString();
                    volumeDisk = BackupDrives.DiskNumber(volume.Letter);
                    var io = BackupDrives.IoEventsSince(since, default, volume.Letter);
                    volumeErrors = io.Item2;
                    volumeWarnings = io.Item3;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManagementException)
            {
                /* 구성/볼륨을 읽지 못하면 볼륨 정보 없이 보고한다 */
            }
        }

        // 저장 장치 오류가 관측되었을 때만 현재 디스크 목록을 붙인다 — 평소에는 WMI를 추가로 조회하지 않는다.
        return new CriticalEvents(wer, ioErrors, errorDisks, ioErrors > 0 ? PresentDisks() : null,
            volumeDisk, affectedLetter, volumeErrors, volumeWarnings);

        // Each record is disposed as soon as it is counted; only the number is kept.
        int Count(string xpath)
        {
            try
            {
                using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName, xpath));
                var count = 0;
                var record = reader.ReadEvent();
                while (record is not null)
                {
                    record.Dispose();
                    count++;
                    record = reader.ReadEvent();
                }
                return count;
            }
            catch (EventLogException)
            {
                return 0;
            }
        }
    }

    /// <summary>현재 저장 장치의 물리 번호(Win32_DiskDrive.Index == \\.\PhysicalDriveN)와
    /// 모델명 — 디스크 IO 오류를 한 물리 디스크에 특정할 수 있도록.
    /// WMI 를 쓸 수 없거나 디스크가 없으면 null.</summary>
    public static Dictionary<int, string>? PresentDisks()
    {
        try
        {
            var map = new Dictionary<int, string>();
            foreach (var o in Query("SELECT Index, Model FROM Win32_DiskDrive"))
            {
                using (o)
                {
                    if (o["Index"].ToIntOrNull() is { } index)
                    {
                        // A missing model becomes an empty string. If an index repeats, the later
                        // row replaces the earlier one.
                        map[index] = o["Model"]?.ToString()?.Trim() ?? "";
                    }
                }
            }

            // An empty map is returned as null, so "no disks" and "WMI unavailable" look alike to
            // the caller.
            return map.Count > 0 ? map : null;
        }
        catch (ManagementException)
        {
            return null;
        }
    }

    /// <summary>실시간 보호가 꺼져 있는데 다른 공급자의 활성 보안 소프트웨어도 없는가.
    /// true = 감지를 믿을 수 없는 상태 → 경보, false = 보호 동작, null = 측정 불가.</summary>
    public bool? DefenderOffWithoutOtherAv()
    {
        try
        {
            bool? enabled = null;
            foreach (var o in Query("SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus", "root\\Microsoft\\Windows\\Defender"))
            {
                using (o)
                {
                    // Any non-boolean value counts as off. If there are several rows, the last one
                    // decides.
                    enabled = o["RealTimeProtectionEnabled"] is bool flag && flag;
                }
            }

            // Null here means the query returned no rows and is passed on as unmeasurable; a true
            // reading maps to false.
            if (enabled is true or null)
            {
                return enabled is true ? false : null;
            }

            // 꺼짐: 다른 보안 소프트웨어(Defender 제외)가 등록되어 활성이면 그쪽이 지킨다.
            return AiSecurityCollector.OtherActiveAv() is null;
        }
        catch (Exception ex) when (ex is ManagementException or NotImplementedException)
        {
            return null;
        }
    }

    /// <summary>경보 본문의 원인 분석용 — 상위 프로세스. kind: "Cpu" 또는 "Memory".</summary>
    public string? TopConsumers(string kind)
    {
        try
        {
            if (kind == "Cpu")
            {
                // GetProcesses 의 TotalProcessorTime 은 시작 시각에서 누적한 값이라 오래된 프로세스가
                // 늘 위로 오른다 — "지금 발생하는 CPU 부하"는 현재의 PercentProcessorTime 순위로 본다.
                var rows = new List<(string Name, long Cpu)>();
                foreach (var o in Query(
                    "SELECT Name, PercentProcessorTime FROM Win32_PerfFormattedData_PerfProc_Process"))
                {
                    using (o)
                    {
                        var name = o["Name"]?.ToString() ?? "";
                        // Aggregate and idle rows are not processes and would otherwise lead the
                        // ranking.
                        if (name == "_Total" || name == "Idle" || name.Length == 0)
                        {
                            continue;
                        }

                        rows.Add((name, o["PercentProcessorTime"].ToLongOrNull() ?? 0));
                    }
                }
                // Returns an empty string when no rows qualify.
                return string.Join(", ", rows.OrderByDescending(x => x.Cpu).Take(3).Select(x => x.Name));
            }

            var procs = Process.GetProcesses();
            try
            {
                // A process whose working set cannot be read ranks as 0 instead of failing the
                // whole list.
                return string.Join(", ",
                    procs.Select(p => (p.ProcessName, Ws: SafeWs(p))).OrderByDescending(x => x.Ws).Take(3)
                        .Select(x => $"{x.ProcessName}({Units.FormatSize(x.Ws)})"));
            }
            finally
            {
                // Every process returned is disposed, not only the three that are listed.
                foreach (var p in procs)
                {
                    p.Dispose();
                }
            }
        }
        catch (ManagementException)
        {
            // Only the CPU path queries WMI; the memory path does not raise this exception.
            return "(확인하지 못함)";
        }
    }

    /// <summary>시스템 시작 시각 — "지금"에서 부팅 이후 흐른 시간을 뺀다. 계산 실패 시 보수적(10분) 폴백.</summary>
    public static DateTime BootTime(DateTime now)
    {
        try
        {
            // TickCount64 counts milliseconds since start, so 3,600,000 places boot one hour
            // before now.
            return now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        }
        catch (OverflowException)
        {
            return now.AddMinutes(-10);
        }
    }

    private static long SafeWs(Process p)
    {
        try
        {
            return p.WorkingSet64;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
            or NotSupportedException)
        {
            return 0;
        }
    }

    /// <summary>WMI 질의 결과를 하나씩 낸다. 열거가 끝나면 검색기를 해제하고,
    /// 각 항목의 해제는 호출부가 맡는다.</summary>
    private static IEnumerable<ManagementObject> Query(string wql, string scope = "root\\cimv2")
    {
        // The query is lazy, so WMI errors surface while the caller enumerates, inside the
        // caller's try. The searcher is disposed when the foreach ends, including on break or
        // exception.
        using var searcher = new ManagementObjectSearcher(scope, wql);
        foreach (ManagementObject record in searcher.Get())
        {
            yield return record;
        }
    }
}
