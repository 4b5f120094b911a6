using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Zennerix.Core.Backup;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Monitoring;

namespace DravoRia.Platform;

public static partial class BackupDrives
{
    public static BackupVolume? Volume(char letter, string systemLetter) =>
        Volumes(systemLetter, out _).FirstOrDefault(v =>
            v.Letter == letter);

    public static BackupVolume? Find(BackupConfig cfg, string systemLetter)
    {
        // A missing config or DriveId matches no drive, and no volumes are scanned.
        if (cfg == null || string.IsNullOrEmpty(cfg.DriveId)) return null;
        // Only ready volumes are probed, and the first one whose marker ID equals DriveId wins.
        foreach (BackupVolume v in Volumes(systemLetter, out _).Where(v => v.Ready))
            if (MarkerId(v.Letter) == cfg.DriveId) return v;
        return null;
    }

    public static string? MarkerId(char letter)
    {
        try
        {
            string path = Path.Combine($"{letter}:\\", "Zennerix_백업드라이브.txt");
            return File.Exists(path)
                ? BackupRules.MarkerId(File.ReadLines(path).Take(10))
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public static BitLockerState BitLocker(char letter)
    {
        // Only an ASCII letter reaches the WQL string built below.
        if (!char.IsAsciiLetter(letter)) return BitLockerState.Unknown;
        try
        {
            foreach (ManagementObject o in Query(
                         @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                         $"SELECT ProtectionStatus, ConversionStatus FROM " +
                         $"Win32_EncryptableVolume WHERE DriveLetter='" +
                         $"{char.ToUpperInvariant(letter)}:'"))
                using (o)
                    return BitLockerStateExt.Interpret(true, true,
                        Units.ToIntOrNull(o["ProtectionStatus"]),
                        Units.ToIntOrNull(o["ConversionStatus"]));
            // No row means WMI lists no encryptable volume for this letter, which is distinct from
            // a query failure (Unknown).
            return BitLockerStateExt.Interpret(true, false, null, null);
        }
        catch (Exception e) when (e is ManagementException or COMException
                               or UnauthorizedAccessException or NotImplementedException or PlatformNotSupportedException)
        { return BitLockerState.Unknown; }
    }

    public static long SystemUsed(string systemDrive)
    {
        try
        {
            var d = new DriveInfo(systemDrive);
            // For example, 500 GB total with 120 GB free gives 380 GB used.
            return d.TotalSize - d.TotalFreeSpace;
        }
        catch (IOException) { return 0; }
    }

    public static int RecentDiskErrors(int disk)
    {
        // At most 5000 events are read, so a result at the cap is a lower bound.
        const int Cap = 5000;
        var n = 0;
        try
        {
            // The window is 30 × 86,400,000 = 2,592,000,000 ms, compared against milliseconds
            // since each event.
            long window = (long)TimeSpan.FromDays(30).TotalMilliseconds;
            var q = new EventLogQuery("System", PathType.LogName,
                "*[System[Provider[@Name='disk'] and " +
                "(Level=1 or Level=2 or Level=3) and " +
                $"TimeCreated[timediff(@SystemTime) <= {window}]]]");
            using var reader = new EventLogReader(q);
            for (int i = 0; i < Cap; i++)
            {
                EventRecord? rec = reader.ReadEvent();
                if (rec == null) break;
                using (rec)
                    if (CriticalEvents.DiskNumber(
                            rec.Properties.Count > 0
                                ? rec.Properties[0].Value?.ToString() : null)
                        == disk)
                        n++;
            }
        }
        catch (Exception e) when (e is EventLogException or UnauthorizedAccessException)
        { /* 로그 접근 불가 → 0 */ }
        return n;
    }

    public static int? DiskNumber(char letter)
    {
        try
        {
            foreach (ManagementObject o in Query(
                         @"root\Microsoft\Windows\Storage",
                         "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
                using (o)
                {
                    object? l = o["DriveLetter"];
                    // DriveLetter may arrive as char or ushort. A partition with no letter maps to
                    // '\0'.
                    char pl = l is char c ? c
                        : l is ushort u ? (char)u : '\0';
                    if (char.ToUpperInvariant(pl) == char.ToUpperInvariant(letter))
                        return Units.ToIntOrNull(o["DiskNumber"]);
                }
        }
        catch (Exception e) when (e is ManagementException or COMException
                               or UnauthorizedAccessException) { }
        return null;
    }

    public static List<string> AttachedVirtualDisks()
    {
        var l = new List<string>();
        try
        {
            foreach (ManagementObject o in Query(
                         @"root\Microsoft\Windows\Storage",
                         "SELECT Number, BusType, Location FROM MSFT_Disk"))
                using (o)
                    if (Units.ToIntOrNull(o["BusType"]) == 15)
                        l.Add($"디스크 {Units.ToIntOrNull(o["Number"])}: " +
                              $"{o["Location"]}");
        }
        catch (Exception e) when (e is ManagementException or COMException
                               or UnauthorizedAccessException) { }
        return l;
    }

    public static (int Disk, int Snapshot, int CacheFull) IoEventsSince(
        DateTime since, int? disk, char? letter)
    {
        // The time is converted to UTC and formatted invariantly to match @SystemTime. For
        // example, 09:00 local at UTC+9 becomes 00:00:00.000Z.
        string ts = since.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
            CultureInfo.InvariantCulture);
        string at = $"TimeCreated[@SystemTime>='{ts}']";

        static int Count(string xpath, Func<EventRecord, bool> match)
        {
            var n = 0;
            try
            {
                using var r = new EventLogReader(
                    new EventLogQuery("System", PathType.LogName, xpath));
                for (EventRecord? ev = r.ReadEvent(); ev != null; ev = r.ReadEvent())
                    using (ev)
                        if (match(ev)) n++;
            }
            catch (EventLogException) { }
            return n;
        }

        // The disk number is taken from the first event property, with the formatted description
        // as a fallback. A null disk skips the query and yields 0.
        int d = disk is int dn ? Count(
            "*[System[Provider[@Name='disk'] and (EventID=7 or EventID=51) " +
            $"and {at}]]",
            e => CriticalEvents.DiskNumber(e.Properties.Count > 0
                     ? e.Properties[0].Value?.ToString() : null) == dn
                 || CriticalEvents.DiskNumber(Describe(e)) == dn)
            : 0;
        int snap = letter is char lt ? Count(
            "*[System[(Provider[@Name='volsnap'] " +
            $"or Provider[@Name='Volsnap']) and EventID=14 and {at}]]",
            e => Describe(e).Contains($"{lt}:",
                StringComparison.OrdinalIgnoreCase))
            : 0;
        // The phrases are locals so this lambda captures them: a non-capturing lambda over an
        // event-log type lands in the class-wide closure cache, and where that type is missing (Mono)
        // every other lambda of this class then fails to load too.
        string delayedKo = "지연된 쓰기 실패", delayedEn = "Delayed Write";
        int cache = Count(
            "*[System[Provider[@Name='Application Popup'] and EventID=26 " +
            $"and {at}]]",
            e => Describe(e).Contains(delayedKo, StringComparison.Ordinal)
                 || Describe(e).Contains(delayedEn,
                        StringComparison.OrdinalIgnoreCase));
        return (d, snap, cache);
    }

    internal static string Describe(EventRecord e)
    {
        // The description can be null or throw when the provider's message resources are
        // unavailable. Returning "" keeps the Contains checks working.
        try { return e.FormatDescription() ?? ""; }
        catch (EventLogException) { return ""; }
    }

    public static string Describe(BackupVolume v)
    {
        if (!v.Ready) return $"{v.Letter}:  (준비 안 됨 — BitLocker 잠김이거나 연결 중)";
        return $"{v.Letter}:  {(v.Label.Length > 0 ? v.Label : "(이름 없음)")}  " +
               $"{v.FileSystem}  전체 {Units.FormatSize(v.Size)} / " +
               $"남은 공간 {Units.FormatSize(v.Free)}" +
               (v.DiskName.Length > 0 ? "  (" + v.DiskName + ")" : "");
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Reliability", "CA2000:Dispose objects before losing scope",
        Justification = "yield return 경계에서 호출자에게 소유권이 넘어간다; " +
                        "호출자가 using(o)으로 각 항목을 소비한다. 중간 노드(searcher/en)는 " +
                        "iterator의 Dispose(조기 종료 포함)에서 닫힌다.")]
    private static IEnumerable<ManagementObject> Query(string scope, string wql)
    {
        using var searcher = new ManagementObjectSearcher(scope, wql);
        using ManagementObjectCollection.ManagementObjectEnumerator en = searcher.Get().GetEnumerator();
        while (en.MoveNext()) yield return (ManagementObject)en.Current;
    }
}

public sealed class BackupLock : IDisposable
{
    // 세마포어는 잡은 스레드에 묶이지 않는다 — 비동기 백업이 다른 스레드에서 끝나도 풀린다.
    // 비정상 종료한 인스턴스의 핸들은 프로세스가 끝날 때 닫힌다.
    private Semaphore? _m;
    private bool _owned;

    public bool TryEnter()
    {
        _m = new Semaphore(1, 1, @"Global\ZennerixBackup");
        _owned = _m.WaitOne(0);
        return _owned;
    }

    public static bool IsHeld()
    {
        try
        {
            using var probe = new BackupLock();
            // The probe takes the lock only if it is free and releases it on dispose, so a failed
            // TryEnter means another run holds it. Being denied access to the named semaphore also
            // counts as held.
            return !probe.TryEnter();
        }
        catch (UnauthorizedAccessException) { return true; }
    }

    public void Dispose()
    {
        if (_m == null) return;
        if (_owned) _m.Release();
        _m.Dispose();
        _m = null;
    }
}
