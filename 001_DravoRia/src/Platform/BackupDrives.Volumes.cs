using System.Management;
using System.Runtime.InteropServices;
using Zennerix.Core.Diagnostics;

namespace DravoRia.Platform;

public static partial class BackupDrives
{
    /// <summary>
    /// 백업 대상으로 고를 수 있는 드라이브 — 시스템 드라이브가 아닌 고정·이동식 드라이브 문자 전부.
    /// 잠긴 BitLocker 드라이브처럼 준비되지 않은 것도 Ready=false 로 넣는다. USB 여부·디스크 이름을
    /// 읽지 못하면 note 에 남기고 나머지는 그대로 돌려준다.
    /// </summary>
    public static List<BackupVolume> Volumes(string systemLetter, out string? note)
    {
        var disks = DisksByLetter(out note);
        var list = new List<BackupVolume>();
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only lettered drives ("E:\") count; mount points without a letter are skipped.
            if (d.Name.Length < 2 || !char.IsAsciiLetter(d.Name[0]) || d.Name[1] != ':') continue;
            var letter = char.ToUpperInvariant(d.Name[0]);
            if (systemLetter.Length > 0 && char.ToUpperInvariant(systemLetter[0]) == letter) continue;
            if (d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
            string label = "", fs = "";
            long size = 0, free = 0;
            bool ready;
            try
            {
                ready = d.IsReady;
                if (ready) { label = d.VolumeLabel; fs = d.DriveFormat; size = d.TotalSize; free = d.AvailableFreeSpace; }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { ready = false; }
            var disk = disks.TryGetValue(letter, out var x) ? x : (Usb: false, Name: "");
            list.Add(new BackupVolume(letter, label, fs, size, free, ready, disk.Usb, disk.Name));
        }
        return list;
    }

    /// <summary>드라이브 문자 → (USB 연결인가, 디스크 이름). 저장소 WMI 를 읽지 못하면 빈 목록과 note.</summary>
    private static Dictionary<char, (bool Usb, string Name)> DisksByLetter(out string? note)
    {
        note = null;
        var map = new Dictionary<char, (bool, string)>();
        try
        {
            var disks = new Dictionary<int, (bool, string)>();
            foreach (ManagementObject o in Query(@"root\Microsoft\Windows\Storage", "SELECT Number, BusType, FriendlyName FROM MSFT_Disk"))
                using (o)
                    if (Units.ToIntOrNull(o["Number"]) is int n)
                        // BusType 7 = USB.
                        disks[n] = (Units.ToIntOrNull(o["BusType"]) == 7, o["FriendlyName"]?.ToString() ?? "");
            foreach (ManagementObject o in Query(@"root\Microsoft\Windows\Storage", "SELECT DiskNumber, DriveLetter FROM MSFT_Partition"))
                using (o)
                {
                    object? l = o["DriveLetter"];
                    char pl = l is char c ? c : l is ushort u ? (char)u : '\0';
                    if (char.IsAsciiLetter(pl) && Units.ToIntOrNull(o["DiskNumber"]) is int dn && disks.TryGetValue(dn, out var info))
                        map[char.ToUpperInvariant(pl)] = info;
                }
        }
        catch (Exception e) when (e is ManagementException or COMException or UnauthorizedAccessException
                                       or NotImplementedException or PlatformNotSupportedException)
        {
            note = "디스크 정보(USB 여부·이름)를 읽지 못함: " + e.Message;
        }
        return map;
    }
}
