using System.Globalization;
using Zennerix.Core.Changes;
using Zennerix.Core.Results;
using static Zennerix.Core.Diagnostics.SystemErrorTriage;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 진단 규칙. 입력은 SystemSnapshot, 출력은 결과 목록이다.
/// </summary>
public static class DiagnosticRules
{
    public const string NoBackupDrive = "연결된 외장 드라이브 없음";

    // ---- 판정 기준 ----
    public const int Win11FirstBuild = 22000;
    public const int SupportedWin11Build = 26100; // 24H2
    public const double UptimeWarnDays = 7;
    public const int MemDangerPct = 90, MemWarnPct = 80;
    /// <summary>
    /// 15 × 512 MiB = 8,053,063,680 bytes, which is 7.5 GiB. The check is strictly below this
    /// value.
    /// </summary>
    public const long LowInstalledMemory = 15L * 512 * 1024 * 1024; // 7.5 GB
    public const int CpuWarnPct = 80;
    public const int DiskBusyWarnPct = 80;
    /// <summary>
    /// These are free-space percentages, compared strictly: below 10 is Danger, below 20 is Warn.
    /// </summary>
    public const double VolDangerPct = 10, VolWarnPct = 20; // 여유 %
    public const int WearWarnPct = 80;
    /// <summary>
    /// The L suffix makes the product long. 5 × 1024³ = 5,368,709,120 is past the Int32 range, so
    /// as an int constant it would not compile.
    /// </summary>
    public const long JunkWarnBytes = 5L * 1024 * 1024 * 1024;
    public const long DownloadsWarnBytes = 10L * 1024 * 1024 * 1024;
    public const long DesktopWarnBytes = 5L * 1024 * 1024 * 1024;
    public const int StartupWarnCount = 10;
    public const int BootWarnSeconds = 120;
    public const int BatteryDangerPct = 50, BatteryWarnPct = 70; // 건강도 %
    public const int SystemErrorWarnCount = 30, AppProblemWarnCount = 5, UpdateFailDangerCount = 3;
    public const int SignatureWarnDays = 3, QuickScanWarnDays = 14;
    public const int RestorePointWarnDays = 30;
    public const int FileBackupWarnDays = 14, ImageBackupWarnDays = 60;
    public const int WheaCorrectedWarn = 10                                                 // 30일 동안 바로잡은 하드웨어 오류
    ;
    public const int ThrottleWarn = 3, TdrWarn = 2;                                         // 30일
    public const double CpuTempWarn = 85, CpuTempDanger = 95;                               // ℃
    public const double ClockWarnSeconds = 120, ClockDangerSeconds = 300;
    public const long OutlookWarnBytes = 40L * 1024 * 1024 * 1024;
    public const long BrowserCacheWarnBytes = 2L * 1024 * 1024 * 1024;
    public const int OfficeCrashWarn = 2;                                                   // 7일
    public const double StabilityWarn = 5.0, StabilityDanger = 3.0;
    public const string SysErrKey = "오류|시스템 오류 (7일)";
    public const string ServiceKey = "오류|반복 실패 서비스 (7일)";

    /// <summary>
    /// Every age in this file is measured from now rather than the system clock, so the same
    /// snapshot and now give the same findings.
    /// </summary>
    public static ResultSet Evaluate(SystemSnapshot s, DateTime now)
    {
        var r = new ResultSet();
        // Rules add their items in this order, and the failed-step notes come after all of them.
        System(s, now, r);
        Performance(s, r);
        Disks(s, r);
        Startup(s, r);
        Battery(s, r);
        Errors(s, r);
        Updates(s, r);
        Security(s, r);
        UsageSecurity.Evaluate(s, r);
        Devices(s, now, r);
        Recovery(s, now, r);
        Diagnostics2(s, r);
        Hardware2(s, r);
        AppSettings(s, r);
        // 읽지 못한 단계는 결과표에 알린다
        foreach (var f in s.FailedSteps)
            r.Add("점검", $"확인하지 못한 단계: {f.Step}", Status.Info, f.Reason,
                "이 단계의 항목은 이번 결과에서 빠졌습니다. 같은 문제가 반복되면 지원 담당자에게 알려 주세요");

        // This runs after every rule and after the failed-step notes, so it can rewrite findings
        // from all of them. Any rule added after this call is never downgraded.
        HistoryAfterFix(s, r);
        return r;
    }

    // 조치 뒤 새 기록이 없는 이력 항목은 문제로 두지 않고 관찰 중인 정보로 낮춘다.
    // 시스템 오류·반복 실패 서비스는 조치 뒤 기록만으로 다시 세므로 여기서 건드리지 않는다
    private static void HistoryAfterFix(SystemSnapshot s, ResultSet r)
    {
        // ToList takes a copy because Replace changes r.Items while this loop walks it.
        foreach (var it in r.Items.ToList())
        {
            // SysErrKey and ServiceKey are also the FixedAt keys that SystemErrors reads, so
            // changing either string changes both behaviours.
            if (!StatusText.IsIssue(it.Status) || it.Key is SysErrKey or ServiceKey) continue;
            if (!Remediation.Remedy.IsHistoryItem(it.Item)) continue;
            // A finding is downgraded only when both a fix time and a last event time exist for
            // its key and the last event is not later than the fix. An event stamped exactly at
            // the fix time counts as old. If either map has no entry for the key, the finding
            // stays as it is.
            if (!(s.FixedAt.TryGetValue(it.Key, out var fixedAt) &&
                  s.LastEvent.TryGetValue(it.Key, out var lastEvent) &&
                  !(lastEvent > fixedAt))) continue;
            // The original value is kept after the note and the action is cleared, so a downgraded
            // item offers no fix.
            r.Replace(it, it with
            {
                Status = Status.Info,
                Value = $"조치 뒤 새 기록 없음 (관찰 중, 조치 {fixedAt:MM-dd HH:mm} · 마지막 기록 {lastEvent:MM-dd HH:mm}) — {it.Value}",
                Action = ""
            });
        }
    }

    // ------------------------------------------------------------
    private static void System(SystemSnapshot s, DateTime now, ResultSet r)
    {
        if (s.Build is int b)
        {
            // Trim drops the leading space when OsCaption is null. A missing Ubr shows as .0.
            var ver = $"{s.OsCaption} {s.DisplayVersion} (빌드 {b}.{s.Ubr ?? 0})".Trim();
            // Builds below 22000 are treated as Windows 10, and 22000 to 26099 as an older Windows
            // 11.
            if (b < Win11FirstBuild)
            {
                r.Add("시스템", "Windows 버전", Status.Warn, ver,
                    "Windows 10은 2025년 10월 14일 일반 지원이 끝났습니다(유료 연장 지원 가입 시 예외). Windows 11 업그레이드를 검토하세요");
            }
            else if (b < SupportedWin11Build)
            {
                r.Add("시스템", "Windows 버전", Status.Warn, ver,
                    "보안 업데이트가 끝난 Windows 11 버전일 수 있습니다. 설정 > Windows 업데이트에서 최신 기능 업데이트를 설치하세요");
            }
            else
            {
                r.Add("시스템", "Windows 버전", Status.Info, ver);
            }
        }

        if (s.Manufacturer != null || s.Model != null)
            r.Add("시스템", "모델", Status.Info, $"{s.Manufacturer} {s.Model}".Trim());

        if (s.LastBoot is { } lb)
        {
            var span = now - lb;
            // Shows whole days plus the hour component, e.g. 7.5 days shows "7일 12시간". TotalDays
            // is compared unrounded, so exactly 7 days already warns.
            var text = $"{(int)Math.Floor(span.TotalDays)}일 {span.Hours}시간";
            if (span.TotalDays >= UptimeWarnDays)
                r.Add("시스템", "재부팅 후 경과 시간", Status.Warn, text,
                    "재부팅하면 메모리 누수·업데이트 대기 문제가 정리됩니다");
            else
                r.Add("시스템", "재부팅 후 경과 시간", Status.Ok, text);
        }
    }

    // ------------------------------------------------------------
    private static void Performance(SystemSnapshot s, ResultSet r)
    {
        // total > 0 keeps the division defined. Without a free-memory value, nothing in this block
        // is reported, including installed memory.
        if (s.TotalMemoryBytes is { } total && total > 0 && s.FreeMemoryBytes is { } free)
        {
            var used = total - free;
            // Rounds half away from zero, so 79.5% used becomes 80 and gets Warn. Example: 16 GiB
            // total with 3.2 GiB free gives 12.8 GiB used, which is 80%.
            var pct = (int)Math.Round(used / (double)total * 100, MidpointRounding.AwayFromZero);
            var text = $"{pct}% 사용 ({Units.FormatSize(used)} / {Units.FormatSize(total)})";
            if (pct >= MemDangerPct)
                r.Add("성능", "메모리 사용률", Status.Danger, text, "메모리를 많이 쓰는 프로그램을 닫거나 재부팅하세요");
            else if (pct >= MemWarnPct)
                r.Add("성능", "메모리 사용률", Status.Warn, text, "메모리 상위 프로그램을 확인하세요");
            else
                r.Add("성능", "메모리 사용률", Status.Ok, text);

            if (total < LowInstalledMemory)
                r.Add("성능", "설치된 메모리", Status.Warn, Units.FormatSize(total),
                    "Windows 11은 8GB 이상에서 원활합니다. 메모리 증설을 고려하세요");
        }

        if (s.CpuPercent is { } cpu)
        {
            var pct = (int)Math.Round(cpu, MidpointRounding.AwayFromZero);
            if (pct >= CpuWarnPct)
                r.Add("성능", "CPU 사용률 (현재)", Status.Warn, $"{pct}%", "CPU 상위 프로그램을 확인하세요");
            else
                r.Add("성능", "CPU 사용률 (현재)", Status.Ok, $"{pct}%");
        }

        if (s.DiskBusyPercent is { } busy)
        {
            // The value is clamped first, so a counter reading above 100 or below 0 shows as 100
            // or 0.
            var pct = (int)Math.Round(Math.Clamp(busy, 0.0, 100.0), MidpointRounding.AwayFromZero);
            if (pct >= DiskBusyWarnPct)
                r.Add("성능", "디스크 사용률 (현재)", Status.Warn, $"{pct}%",
                    "디스크가 계속 바쁜 상태입니다. 메모리·디스크 상위 프로그램을 확인하고, 하드디스크(HDD)라면 SSD 교체 효과가 큽니다");
            else
                r.Add("성능", "디스크 사용률 (현재)", Status.Ok, $"{pct}%");
        }

        if (!string.IsNullOrEmpty(s.SystemDiskMedia))
        {
            // Only "HDD" warns, in any case. Any other media text is Ok and shown as read.
            if (string.Equals(s.SystemDiskMedia, "HDD", StringComparison.OrdinalIgnoreCase))
                r.Add("성능", "Windows 설치 디스크 종류", Status.Warn, "HDD (하드디스크)",
                    "Windows가 하드디스크에 설치되어 있습니다. SSD로 바꾸면 부팅·프로그램 실행 속도가 가장 크게 좋아집니다");
            else
                r.Add("성능", "Windows 설치 디스크 종류", Status.Ok, s.SystemDiskMedia);
        }

        if (s.TopMemory.Count > 0)
            r.Add("성능", "메모리 상위 5개", Status.Info,
                string.Join(", ", s.TopMemory.Take(5)));

        if (s.TopCpu.Count > 0)
            r.Add("성능", "CPU 누적 사용 상위 5개", Status.Info,
                string.Join(", ", s.TopCpu.Take(5)));

        // The power-saver GUID decides, not the plan name, so a saver plan with no name still
        // warns and falls back to "절전".
        if (SettingHelper.IsPowerSaver(s.PowerPlanGuid))
        {
            r.Add("성능", "전원 구성", Status.Warn, (s.PowerPlan ?? "절전") + " (절전 구성)",
                "절전 구성은 CPU 속도를 낮춰 PC 가 느려집니다. 전원에 꽂아 쓰는 PC 면 '균형 조정'으로 바꾸세요 (Zennerix 설정 도우미: 승인 후 바꾸고 되돌리기 가능)");
        }
        else if (!string.IsNullOrEmpty(s.PowerPlan))
        {
            r.Add("성능", "전원 구성", Status.Info, s.PowerPlan);
        }
    }

    // ------------------------------------------------------------
    private static void Disks(SystemSnapshot s, ResultSet r)
    {
        foreach (var v in s.Volumes.Where(v => v.SizeBytes > 0))
        {
            // The value is rounded to one decimal before the comparison, so 9.95% free becomes
            // 10.0 and gets Warn, not Danger. The invariant culture keeps a dot as the decimal
            // point in the text.
            var pct = Math.Round(v.FreeBytes / (double)v.SizeBytes * 100, 1, MidpointRounding.AwayFromZero);
            var text = $"{v.Letter}: 남은 공간 {Units.FormatSize(v.FreeBytes)} / {Units.FormatSize(v.SizeBytes)} ({pct.ToString(CultureInfo.InvariantCulture)}%)";
            if (pct < VolDangerPct)
                r.Add("디스크", v.Letter + " 드라이브 용량", Status.Danger, text,
                    "빠른 정리를 실행하고, 큰 파일을 다른 드라이브로 옮기세요");
            else if (pct < VolWarnPct)
                r.Add("디스크", v.Letter + " 드라이브 용량", Status.Warn, text, "빠른 정리를 권장합니다");
            else r.Add("디스크", v.Letter + " 드라이브 용량", Status.Ok, text);
        }

        foreach (var d in s.PhysicalDisks)
        {
            var text = $"{d.Name} / {d.Media} / 상태 {d.Health}";
            var bad = false;
            if (d.WearPercent is { } w) { text += $" / 수명 소모 {w}%"; if (w >= WearWarnPct) bad = true; }
            // A temperature of 0 or less is treated as no reading and left out.
            if (d.TemperatureC is { } t && t > 0) text += $" / 온도 {t}°C";
            if (d.ReadErrorsUncorrected is > 0) { text += $" / 복구불가 읽기오류 {d.ReadErrorsUncorrected}"; bad = true; }
            var diskItem = "디스크 상태 (" + d.Name + ")";
            // Any Health other than "Healthy", including null, is Danger, even when wear and read
            // errors are fine.
            if (!string.Equals(d.Health, "Healthy", StringComparison.OrdinalIgnoreCase))
                r.Add("디스크", diskItem, Status.Danger, text, "즉시 중요 자료를 백업하고 디스크 교체를 준비하세요");
            else if (bad)
                r.Add("디스크", diskItem, Status.Warn, text, "백업을 해 두고 교체 시기를 검토하세요");
            else
                r.Add("디스크", diskItem, Status.Ok, text);
        }

        // The sum covers only the four cleanable categories; personal folders are not included.
        var junkTotal = s.UserTempBytes + s.WindowsTempBytes + s.UpdateCacheBytes + s.RecycleBinBytes;
        var junkText = $"합계 {Units.FormatSize(junkTotal)} (사용자 임시 {Units.FormatSize(s.UserTempBytes)}, Windows 임시 {Units.FormatSize(s.WindowsTempBytes)}, " +
                       $"업데이트 캐시 {Units.FormatSize(s.UpdateCacheBytes)}, 휴지통 {Units.FormatSize(s.RecycleBinBytes)})";
        if (junkTotal >= JunkWarnBytes)
        {
            r.Add("디스크", "정리 가능한 파일", Status.Warn, junkText, "빠른 정리로 확보할 수 있습니다");
        }
        else
        {
            r.Add("디스크", "정리 가능한 파일", Status.Ok, junkText);
        }

        // 개인 폴더는 다운로드·바탕화면 크기만 경고로 평가한다
        if (s.UserFolders.Count > 0)
        {
            var detail = string.Join(", ", s.UserFolders.Select(kv => kv.Key + " " + Units.FormatSize(kv.Value)));
            // Downloads is checked first, so when both folders are large only the Downloads advice
            // appears. The keys must be these exact folder names.
            if (s.UserFolders.TryGetValue("다운로드", out var dl) && dl >= DownloadsWarnBytes)
                r.Add("디스크", "사용자 폴더 용량", Status.Warn, detail,
                    "다운로드 폴더가 큽니다. 오래된 설치 파일·동영상을 직접 확인하고 지우거나 옮기세요 (Zennerix는 개인 폴더를 지우지 않습니다)");
            else if (s.UserFolders.TryGetValue("바탕화면", out var dk) && dk >= DesktopWarnBytes)
                r.Add("디스크", "사용자 폴더 용량", Status.Warn, detail,
                    "바탕화면에 큰 파일이 많으면 로그인이 느려질 수 있습니다. 문서 폴더 등으로 옮기세요");
            else r.Add("디스크", "사용자 폴더 용량", Status.Info, detail);
        }
    }

    // ------------------------------------------------------------
    private static void Startup(SystemSnapshot s, ResultSet r)
    {
        if (s.StartupItems is { } si)
        {
            var distinct = string.Join(", ", si.Distinct());
            // Every entry is counted, duplicates included, while the text lists each name once.
            // Exactly 10 items is still Ok.
            if (si.Count > StartupWarnCount)
                r.Add("성능", "시작 프로그램", Status.Warn, $"{si.Count}개: {distinct}",
                    "작업 관리자 [시작 앱]에서 필요 없는 항목을 끄면 부팅이 빨라집니다");
            else
                r.Add("성능", "시작 프로그램", Status.Ok, si.Count > 0 ? $"{si.Count}개: {distinct}" : "0개");
        }

        if (s.BootSeconds.Count > 0)
        {
            var avg = (int)Math.Round(s.BootSeconds.Average(), MidpointRounding.AwayFromZero);
            // Index 0 is shown as the last boot, so the list is expected newest first.
            var text = $"최근 {s.BootSeconds.Count}회 평균 {avg}초 (마지막 {Math.Round(s.BootSeconds[0])}초, 로그인 후 준비 시간 포함)";
            if (avg >= BootWarnSeconds)
                r.Add("성능", "부팅 시간", Status.Warn, text,
                    "시작 프로그램을 줄이고, \"부팅을 늦춘 항목\"을 확인하세요");
            else
                r.Add("성능", "부팅 시간", Status.Ok, text);
        }
        else
        {
            r.Add("성능", "부팅 시간", Status.Info, "기록 없음");
        }

        if (s.SlowBootItems.Count > 0)
        {
            // An empty fixable list means nothing can be turned off, which gives Info. A null list
            // means it was not worked out, so all slow items are shown as Warn.
            if (s.SlowBootFixable is { Count: 0 })
                r.Add("성능", "부팅을 늦춘 항목 (30일)", Status.Info,
                    Units.TopCounts(s.SlowBootItems, 5) + " — 끌 수 있는 시작 항목 없음 (백신·Windows·장치 구성요소이거나 이미 끔)");
            else
                r.Add("성능", "부팅을 늦춘 항목 (30일)", Status.Warn,
                    s.SlowBootFixable is { } fix
                        ? "끌 수 있는 것: " + string.Join(", ", fix.Take(5)) + " · 전체 " + Units.TopCounts(s.SlowBootItems, 5)
                        : Units.TopCounts(s.SlowBootItems, 5),
                    "[부팅 빠르게 하기]로 부팅을 늦춘 시작 프로그램을 끕니다 (작업 관리자 [시작 앱]과 같은 방식, 되돌리기 가능)");
        }
    }

    // ------------------------------------------------------------
    private static void Recovery(SystemSnapshot s, DateTime now, ResultSet r)
    {
        // The cast truncates, so 14.5 days shows as "14일 전" while the stale check already treats
        // it as over 14.
        string Ago(DateTime? t, DateTime m) => t is { } d ? $"{(int)(m - d).TotalDays}일 전 ({d:yyyy-MM-dd})" : "없음";

        var okCount = 0
        ;
        var total = 0;
        if (s.WinReEnabled is { } winRe)
        {
            if (winRe)
            {
                r.Add("복구", "Windows 복구 환경(WinRE)", Status.Ok, "켜져 있음");
                okCount++;
                total++;
            }
            else
            {
                r.Add("복구", "Windows 복구 환경(WinRE)", Status.Danger, "꺼져 있음",
                    "Windows가 켜지지 않을 때 자동 복구·초기화·이미지 복원을 할 수 없습니다. " +
                    "조치 카드의 [추천대로 자동 조치 (승인)]로 켜거나 관리자 명령 프롬프트에서 'reagentc /enable' 을 실행하세요 (되돌리기 가능)");
                total++;
            }
        }
        else
        {
            r.Add("복구", "Windows 복구 환경(WinRE)", Status.Info, "확인하지 못함");
        }

        if (s.QuickRecoveryEnabled is { } qr)
        {
            if (qr)
            {
                r.Add("복구", "빠른 컴퓨터 복구", Status.Ok, "켜져 있음");
                okCount++;
                total++;
            }
            else
            {
                r.Add("복구", "빠른 컴퓨터 복구", Status.Warn, "꺼져 있음",
                    "① 설정 > 시스템 > 복구를 엽니다 ② '빠른 컴퓨터 복구'를 켭니다 (보이면 '자동으로 해결책 확인'도 켬) " +
                    "③ [다시 점검]으로 확인합니다 — 부팅이 반복 실패할 때 Windows 가 인터넷으로 해결책을 찾아 자동 복구합니다 (Windows 11 24H2 이상)");
                total++;
            }
        }
        else r.Add("복구", "빠른 컴퓨터 복구", Status.Info, "확인하지 못함 (설정 > 시스템 > 복구에서 직접 확인하세요)");

        // The restore point always adds one to the total and the backups add two more. Without a
        // registered backup, the count can never reach the total. WinRE and quick recovery count
        // only when their state was read.
        total++;
        // The comparison is inclusive, so a restore point exactly 30 days old still counts as
        // ready.
        if (s.LastRestorePoint is { } rp && (now - rp).TotalDays <= RestorePointWarnDays) okCount++;
        total += 2;
        if (!s.BackupRegistered)
        {
            // The pattern is false for null, so an unknown candidate count gets the
            // connect-and-run-the-wizard message.
            if (s.BackupCandidates is 0)
                r.Add("복구", "백업", Status.Warn, "백업 드라이브가 등록돼 있지 않음 · 연결된 외장 드라이브 없음",
                    "외장 드라이브(USB)를 연결하면 그때 백업 도우미가 한 번 안내합니다 (연결 전에는 다시 묻지 않음)");
            else
                r.Add("복구", "백업", Status.Warn, "백업 드라이브가 등록돼 있지 않음",
                    "외장 드라이브를 연결하고 [백업·복구] › '백업 마법사 (처음 설정)'을 하세요");
        }
        else
        {
            // A missing backup date counts as stale, the same as an old one.
            var fileStale = s.LastFileBackup is not { } fb || (now - fb).TotalDays > FileBackupWarnDays;
            var imgStale = s.LastImageBackup is not { } ib || (now - ib).TotalDays > ImageBackupWarnDays;
            r.Add("복구", "파일 백업", fileStale ? Status.Warn : Status.Ok,
                "마지막 성공 " + Ago(s.LastFileBackup, now),
                fileStale ? $"{FileBackupWarnDays}일 넘게 파일 백업이 없습니다. 외장 드라이브를 연결하고 '지금 백업'을 하세요" : "");
            r.Add("복구", "시스템 이미지", imgStale ? Status.Warn : Status.Ok,
                "마지막 성공 " + Ago(s.LastImageBackup, now),
                imgStale ? $"{ImageBackupWarnDays}일 넘게 시스템 이미지가 없습니다. '지금 백업 + 시스템 이미지'를 하세요" : "");
            if (!fileStale) okCount++;
            if (!imgStale) okCount++;
        }

        // A partial score is Info, not Warn, so this summary never counts as an issue; the items
        // above carry the warnings. Example: WinRE on, quick recovery unread, restore point 10
        // days old, fresh file backup and stale image gives total 1+1+2 = 4, ok 3, shown as "3/4".
        r.Add("복구", "복구 준비도", okCount == total ? Status.Ok : Status.Info, $"{okCount}/{total} 준비됨",
            okCount == total ? "" : "준비되지 않은 항목을 위에서 확인하세요");
    }

    // ------------------------------------------------------------
    private static void Diagnostics2(SystemSnapshot s, ResultSet r)
    {
        if (s.StabilityIndex.Count > 0)
        {
            // The last entry is taken as current, so the list is expected oldest first. The
            // minimum and average cover all entries.
            var cur = s.StabilityIndex[s.StabilityIndex.Count - 1].Index;
            var min = s.StabilityIndex.Min(x => x.Index);
            var avg = s.StabilityIndex.Average(x => x.Index);
            var text = $"현재 {cur:0.0} · 30일 평균 {avg:0.0} · 최저 {min:0.0} (10이 가장 안정)";
            if (cur < StabilityDanger) r.Add("오류", "안정성 지수", Status.Danger, text, "최근 충돌·오류가 많습니다. 제어판 > 안정성 기록 보기에서 날짜별 원인을 확인하세요");
            else if (cur < StabilityWarn) r.Add("오류", "안정성 지수", Status.Warn, text, "최근 충돌·오류가 있었습니다. 장애 기록(7일)을 확인하세요");
            else r.Add("오류", "안정성 지수", Status.Ok, text);
        }
        else
            r.Add("오류", "안정성 지수", Status.Info, "기록 없음");

        if (s.MemoryTest is { } mt)
        {
            if (!mt.Passed) r.Add("하드웨어", "메모리 진단", Status.Danger, $"{mt.At:yyyy-MM-dd} 진단에서 오류 발견", "메모리(RAM) 불량일 수 있습니다. 제조사 점검을 받으세요");
            else r.Add("하드웨어", "메모리 진단", Status.Ok, $"{mt.At:yyyy-MM-dd} 진단에서 오류 없음");
        }
        else
            r.Add("하드웨어", "메모리 진단", Status.Info, "진단 기록 없음", "블루스크린·충돌이 잦으면 '메모리 진단'(재부팅 필요)을 실행해 보세요");
    }

    // ------------------------------------------------------------
    private static void Battery(SystemSnapshot s, ResultSet r)
    {
        // Batteries with zero design capacity are skipped, since no health ratio can be formed for
        // them.
        foreach (var b in s.Batteries.Where(b => b.DesignMWh > 0))
        {
            var pct = (int)Math.Round(b.FullMWh / b.DesignMWh * 100.0, MidpointRounding.AwayFromZero);
            var text = string.Format(CultureInfo.InvariantCulture,
                "건강도 {0}% (현재 최대 {1:0.0} Wh / 설계 {2:0.0} Wh, 충전 횟수 {3}회)",
                pct, b.FullMWh / 1000.0, b.DesignMWh / 1000.0, b.CycleCount);
            if (pct < BatteryDangerPct)
                r.Add("하드웨어", "배터리", Status.Danger, text,
                    "배터리 사용 시간이 크게 줄었습니다. 제조사 서비스센터에서 교체를 검토하세요");
            else if (pct < BatteryWarnPct)
                r.Add("하드웨어", "배터리", Status.Warn, text,
                    "배터리가 노후됐습니다. 사용 시간이 부족하면 교체를 검토하세요");
            else
                r.Add("하드웨어", "배터리", Status.Ok, text);
        }
    }

    // ------------------------------------------------------------
    private enum Where { System, Backup, Gone, Other }

    /// <summary>
    /// Sorts disk events into System, Backup, Other and Gone. A "disk" event goes to System when
    /// its disk number or the system disk number is unknown. It goes to Other when PresentDisks is
    /// null, since presence cannot be judged then. A null BackupDiskNumber never equals a disk
    /// number. Other providers go to Gone only by their own Gone flag, and to System when they
    /// carry no letter.
    /// </summary>
    private static void DiskErrors(SystemSnapshot s, List<DiskEvent> de, ResultSet r)
    {
        // 다른 디스크와 백업 드라이브의 기록이 시스템 디스크 문제인 것처럼 오인되지 않게 연결 번호로 가른다
        var split = de.ToLookup(e => e.Provider == "disk"
            ? (e.Disk is not int disk || s.SystemDiskNumber is not int sysDisk || disk == sysDisk ? Where.System
               : disk == s.BackupDiskNumber ? Where.Backup
               : s.PresentDisks == null || s.PresentDisks.ContainsKey(disk) ? Where.Other : Where.Gone)
            : e.Gone ? Where.Gone
               : e.Letter == null || Same(e.Letter, s.SystemLetter) ? Where.System
               : Same(e.Letter, s.BackupLetter) ? Where.Backup : Where.Other);
        // Indexing the lookup with a key that has no events yields an empty sequence, so each
        // group below may be empty.
        var sys = split[Where.System].ToList();
        // Only disk IDs 7 or 51 make the system disk Danger. Any other system-disk event gives
        // Warn.
        if (sys.Count(IsReadWriteError) > 0)
            r.Add("디스크", "디스크 오류 기록 (30일)", Status.Danger, Summ(sys) +
                (s.SystemDiskNumber is int sd ? $" (시스템 디스크 {sd}번)" : "") + " — 불량 섹터 가능성",
                "중요 자료를 지금 백업하고, 디스크 검사 후 디스크 교체를 검토하세요");
        else if (sys.Count > 0)
            r.Add("디스크", "디스크 오류 기록 (30일)", Status.Warn, s.SystemLetter + ": " + Summ(sys),
                "디스크 검사를 실행하세요");
        else
            r.Add("디스크", "디스크 오류 기록 (30일)", Status.Ok, de.Count > 0 ? s.SystemLetter + ": 0건 (다른 드라이브 기록은 따로 표시)" : "0건");
        // Letter! holds because non-disk events with no letter were already put in System, and
        // disk events with no number never reach Other.
        foreach (var g in split[Where.Other].GroupBy(e => e.Provider == "disk" ? $"디스크 {e.Disk}번" : e.Letter!.ToUpperInvariant() + ":")
            .OrderBy(g => g.Key))
        {
            var list = g.ToList();
            var nm = "";
            if (list.FirstOrDefault(e => e.Disk != null)?.Disk is int n && s.PresentDisks is { } p && p.TryGetValue(n, out var pm) && pm.Length > 0)
                nm = " (" + pm + ")";
            r.Add("디스크", g.Key + " 오류 기록 (30일)", list.Any(IsReadWriteError) ? Status.Danger : Status.Warn, Summ(list) + nm,
                "이 드라이브의 자료를 백업하고, 탐색기에서 그 드라이브 속성 > 도구 > 오류 검사를 실행하세요");
        }
        var bk = split[Where.Backup].ToList();
        if (bk.Count > 0)
        {
            r.Add("디스크", "백업 드라이브 오류 기록 (30일)", Status.Warn, s.BackupLetter + ": " + Summ(bk),
                "USB 연결이 순간 끊길 때도 기록됩니다. 본체의 USB 3 포트에 직접 연결하고, 반복되면 백업 드라이브를 교체하세요");
        }
        // 지금 연결되지 않은 디스크의 기록은 사라진 하드웨어에 대한 것이라 문제로 기록하지 않는다
        // (시스템 이미지 백업이 붙이는 가상 VHD, 예전에 꽂혀 있던 USB가 대표적이다)
        var ga = split[Where.Gone].ToList();
        if (ga.Count > 0)
        {
            // Disk!.Value holds because disk-provider events reach Gone only with a known disk
            // number.
            var nums = ga.Where(e => e.Provider == "disk").Select(e => e.Disk!.Value).Distinct().OrderBy(x => x).ToList();
            r.Add("디스크", "지금 없는 디스크의 기록 (30일)", Status.Info, Summ(ga) +
                (nums.Count > 0 ? " (디스크 " + string.Join(", ", nums) + "번)" : ""),
                "시스템 이미지 백업이 잠깐 붙이는 임시 가상 디스크나 빼낸 USB 장치의 기록입니다. 이 PC 디스크 문제는 아닙니다");
        }

        static bool Same(string? l, string? want) => l != null && want != null && string.Equals(l, want, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 7일 시스템 오류는 건수만 보고하지 않는다 — 무해한 기록과 다른 항목에서 세는 기록을 빼고 센다.
    /// 조치 전의 기록은 지금 상태에 대한 근거가 아니므로 조치 이후 기록만으로 다시 계산한다.
    /// </summary>
    private static void SystemErrors(SystemSnapshot s, List<SysErr> errs, ResultSet r)
    {
        DateTime? Since(string key) => s.FixedAt.TryGetValue(key, out var t) ? t : null;

        var sysSince = Since(SysErrKey);
        // Each item has its own fix time, and a fix on one does not filter the other.
        var serviceSince = Since(ServiceKey);
        var repeats = SystemErrorTriage.RepeatServices(errs, serviceSince);
        var repeatNames = repeats.Select(x => x.Item1).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var classified = errs.Select(e => (Err: e, Kind: SystemErrorTriage.Classify(e))).ToList();
        // The benign and elsewhere counts cover the whole 7 days and ignore the fix time. They
        // only feed the explanation text.
        var benign = classified.Count(x => x.Kind == SysErrKind.Benign);
        var elsewhere = classified.Count(x => x.Kind == SysErrKind.Elsewhere);
        // && binds tighter than ||. This keeps Other errors, and keeps Service errors only for
        // services not already listed as repeating, so no event is counted under both items. The
        // time filter is strict, so an event at exactly the fix time is dropped.
        var toCheck = classified
            .Where(x => x.Kind == SysErrKind.Other || x.Kind == SysErrKind.Service && !repeatNames.Contains(x.Err.Subject))
            .Where(x => sysSince is not { } since || x.Err.Time > since)
            .Select(x => x.Err)
            .ToList();
        var top = Units.TopCounts(toCheck.Select(e => e.Provider == "Service Control Manager" ? "서비스 " + e.Subject : $"{e.Provider} {e.Id}"), 3);
        var basis = $"무해한 기록 {benign}건·다른 항목에서 세는 {elsewhere}건 제외"
            + (sysSince is { } fixedSys ? $" · {fixedSys:MM-dd HH:mm} 조치 뒤 기록만" : "");

        // More than 30 remaining errors gives Warn; exactly 30 is Ok.
        if (toCheck.Count > SystemErrorWarnCount)
            r.Add("오류", "시스템 오류 (7일)", Status.Warn,
                $"확인 필요 {toCheck.Count}건 · 많은 순: {top} (전체 {errs.Count}건 중 {basis})",
                "같은 출처가 반복되면 그 프로그램·장치를 업데이트하거나 다시 설치하세요");
        else
            r.Add("오류", "시스템 오류 (7일)", Status.Ok,
                $"확인 필요 {toCheck.Count}건{(top.Length > 0 ? " · " + top : "")} (전체 {errs.Count}건 중 {basis})");

        if (repeats.Count > 0)
            r.Add("오류", "반복 실패 서비스 (7일)", Status.Warn,
                string.Join(", ", repeats.Take(5).Select(x => $"{x.Item1}({x.Item2})"))
                    + (serviceSince is { } fixedSvc ? $" · {fixedSvc:MM-dd HH:mm} 조치 뒤 기록" : ""),
                "[서비스 고치기]: 지워진 프로그램이 남긴 서비스(실행 파일 없음)는 끄고, 멈춘 자동 시작 서비스는 다시 시작합니다");
        else
            r.Add("오류", "반복 실패 서비스 (7일)", Status.Ok, "없음");
    }

    /// <summary>
    /// Groups by event ID, most frequent first, with ties going to the lower ID, e.g. "ID 7×3,
    /// 51×1".
    /// </summary>
    private static string Ids(List<DiskEvent> l) => "ID " + string.Join(", ", l.GroupBy(e => e.Id).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => $"{g.Key}×{g.Count()}"));

    private static void Errors(SystemSnapshot s, ResultSet r)
    {
        // 시스템 오류는 건수가 아니라 원인별 분류로 센다
        if (s.SystemErrors7d is { } errs) SystemErrors(s, errs, r);
        else if (s.SystemErrorProviders7d is { } provs)
        {
            // This is the fallback when only provider names were collected: a raw count with no
            // triage and no fix-time filter.
            var top = Units.TopCounts(provs, 3);
            if (provs.Count > SystemErrorWarnCount)
                r.Add("오류", "시스템 오류 (7일)", Status.Warn, $"{provs.Count}건 · 많은 순: {top}", "반복되는 출처를 확인하세요 (보고서의 출처명으로 검색)");
            else
               r.Add("오류", "시스템 오류 (7일)", Status.Ok, provs.Count > 0 ? $"{provs.Count}건 · {top}" : "0건");
        }

        AppProblem(s.AppCrashes7d, "프로그램 강제 종료 (7일)", "자주 꺼지는 프로그램은 업데이트하거나 다시 설치하세요", r);
        AppProblem(s.AppHangs7d, "프로그램 응답 없음 (7일)", "자주 멈추는 프로그램은 업데이트하고, 메모리 사용률을 확인하세요", r);

        // 디스크 오류 기록(30일)은 드라이브별로 쪼개서 센다
        if (s.DiskEvents30d is { } de) DiskErrors(s, de, r);

        // 블루스크린
        if (s.BsodCount30d is { } b)
        {
            if (b > 0)
                r.Add("오류", "블루스크린 (30일)", Status.Danger,
                    $"{b}회 · 마지막 {s.LastBsod?.ToString("yyyy-MM-dd HH:mm") ?? "?"} · 덤프파일 {s.MinidumpCount}개",
                    "시스템 파일 복구 후, 최근 설치한 드라이버·프로그램을 확인하세요");
            else
                r.Add("오류", "블루스크린 (30일)", Status.Ok, "0회");
        }

        // 비정상 종료
        if (s.UnexpectedShutdowns30d is { } u)
        {
            if (u > 0)
                r.Add("오류", "비정상 종료 (30일)", Status.Warn, $"{u}회", "전원 버튼 강제 종료·정전·과열 여부를 확인하세요");
            else
                r.Add("오류", "비정상 종료 (30일)", Status.Ok, "0회");
        }

    }

    private static void AppProblem(List<string>? apps, string item, string action, ResultSet r)
    {
        if (apps == null) return;
        // A null list adds nothing, zero is Ok, 1–4 is Info, and 5 or more is Warn.
        if (apps.Count == 0) r.Add("오류", item, Status.Ok, "0건");
        else r.Add("오류", item, apps.Count >= AppProblemWarnCount ? Status.Warn : Status.Info,
            $"{apps.Count}건 · {Units.TopCounts(apps, 5)}", action);
    }

    // ------------------------------------------------------------
    private static void Updates(SystemSnapshot s, ResultSet r)
    {
        if (s.PendingReboot is { } pr)
        {
            if (pr)
                r.Add("업데이트", "재부팅 대기", Status.Warn, "업데이트 적용을 위해 재부팅이 필요합니다", "작업을 저장하고 재부팅하세요");
            else
                r.Add("업데이트", "재부팅 대기", Status.Ok, "없음");
        }

        if (s.UpdateFailures30d is { } uf)
        {
            // A successful install date is preferred over the date of the last installed update.
            var last = s.LastUpdateSuccess is { } d
                ? "마지막 설치 성공 " + d.ToString("yyyy-MM-dd")
                : s.LastUpdateInstalled is { } li ? "마지막 업데이트 설치 " + li.ToString("yyyy-MM-dd") : "설치 기록을 찾지 못함";
            if (uf >= UpdateFailDangerCount)
                r.Add("업데이트", "업데이트 실패 (30일)", Status.Danger, $"{uf}건 · {last}", "Windows 업데이트 구성요소 초기화를 실행하세요");
            else if (uf > 0)
                r.Add("업데이트", "업데이트 실패 (30일)", Status.Warn, $"{uf}건 · {last}", "계속 실패하면 Windows 업데이트 구성요소 초기화를 실행하세요");
            else
                r.Add("업데이트", "업데이트 실패 (30일)", Status.Ok, "0건 · " + last);
        }

        // Matching is case-sensitive. Any value other than Healthy, Repairable or null is Danger
        // and is shown verbatim.
        switch (s.ImageHealth)
        {
            case "Healthy":
                r.Add("시스템", "Windows 구성요소", Status.Ok, "손상 없음"); break;
            case "Repairable":
                r.Add("시스템", "Windows 구성요소", Status.Danger, "손상 발견 (복구 가능)", "시스템 파일 복구를 실행하세요"); break;
            case null:
                r.Add("시스템", "Windows 구성요소", Status.Info, "확인하지 못함"); break;
            default:
                r.Add("시스템", "Windows 구성요소", Status.Danger, s.ImageHealth,
                    "시스템 파일 복구 후에도 같으면 Windows 재설치(파일 유지)를 검토하세요"); break;
        }
    }

    // ------------------------------------------------------------
    private static void ThirdPartyAv(SystemSnapshot s, ResultSet r)
    {
        // Each enabled product adds its own protection item and definition item, so several can
        // appear under the same item name.
        var enabled = s.ThirdPartyAv.Where(a => a.Enabled).ToList();
        foreach (var a in enabled)
        {
            r.Add("보안", "백신", Status.Ok, a.Name + ": 실시간 보호 켜짐 (Windows 보안 센터 기준)");
            if (a.UpToDate)
                r.Add("보안", "백신 정의 업데이트", Status.Ok, "최신 (" + a.Name + " · Windows 보안 센터 기준)");
            else
                r.Add("보안", "백신 정의 업데이트", Status.Warn, "오래됨 (" + a.Name + " · Windows 보안 센터 기준)",
                    a.Name + "을(를) 열어 업데이트를 실행하세요 (인터넷 연결 확인)");
        }
        // Two or more enabled products add this warning on top of each product's own items.
        if (enabled.Count >= 2)
            r.Add("보안", "백신 여러 개", Status.Warn,
                $"{enabled.Count}개 동시 켜짐: {string.Join(", ", enabled.Select(a => a.Name))}",
                "실시간 감시는 하나만 켜 두세요 — 함께 켜면 충돌·느려짐 (하나를 지우거나 실시간 감시를 끄기)");

        // 꺼진 타사 백신: 다른 백신이나 Defender가 보호 중이면 정보, 아니면 위험
        foreach (var off in s.ThirdPartyAv.Where(a => !a.Enabled))
        {
            // Defender counts as cover only when DefenderRealTime is true. Null counts as off.
            if (enabled.Count > 0 || s.DefenderRealTime == true)
                r.Add("보안", "백신", Status.Info,
                    off.Name + ": 실시간 보호 꺼짐 — " + (enabled.Count > 0 ? enabled[0].Name : "Microsoft Defender") + " 이(가) 대신 보호 중");
            else
                r.Add("보안", "백신", Status.Danger,
                    off.Name + ": 실시간 보호 꺼짐 (Windows 보안 센터 기준) — 다른 백신도 꺼져 있음",
                    off.Name + "을(를) 열어 실시간 감시를 켜세요 (또는 Windows 보안 › 바이러스 및 위협 방지)");
        }
    }

    // ------------------------------------------------------------
    private static void Security(SystemSnapshot s, ResultSet r)
    {
        // Names containing "Defender" are dropped so that Defender is not reported as a
        // third-party product.
        var others = s.OtherAntivirus.Where(n => !n.Contains("Defender", StringComparison.OrdinalIgnoreCase)).ToList();

        if (s.ThirdPartyAv.Count > 0)
        {
            ThirdPartyAv(s, r);
        }

        // An enabled third-party product replaces only the Defender items; the checks after them still run.
        if (s.ThirdPartyAv.Any(a => a.Enabled)) { }
        else if (s.DefenderRealTime is not { } rt)
            r.Add("보안", "백신", Status.Info, others.Count > 0 ? "타사 백신 사용 중: " + string.Join(", ", others) : "Defender 상태를 읽지 못함");
        else if (!rt)
        {
            if (others.Count > 0)
                r.Add("보안", "백신", Status.Info, "타사 백신 사용 중: " + string.Join(", ", others));
            else
                r.Add("보안", "Defender 실시간 보호", Status.Danger, "꺼져 있음", "Windows 보안 > 바이러스 및 위협 방지에서 켜세요");
        }
        else
        {
            r.Add("보안", "Defender 실시간 보호", Status.Ok, "켜져 있음");
            // SignatureNever wins over any age. With neither the flag nor an age, no definition
            // item is added. The quick-scan check below follows the same rule.
            if (s.SignatureNever)
                r.Add("보안", "백신 정의 업데이트", Status.Warn, "업데이트 기록 없음", "Defender 업데이트·빠른 검사를 실행하세요");
            else if (s.SignatureAgeDays is { } age && age > SignatureWarnDays)
                r.Add("보안", "백신 정의 업데이트", Status.Warn, $"{age}일 지남", "Defender 업데이트·빠른 검사를 실행하세요");
            else if (s.SignatureAgeDays is { } a2) r.Add("보안", "백신 정의 업데이트", Status.Ok, $"{a2}일 전");
            if (s.QuickScanNever)
                r.Add("보안", "마지막 빠른 검사", Status.Warn, "검사 기록 없음", "Defender 빠른 검사를 실행하세요");
            else if (s.QuickScanAgeDays is { } qa && qa > QuickScanWarnDays)
                r.Add("보안", "마지막 빠른 검사", Status.Warn, $"{qa}일 전", "Defender 빠른 검사를 실행하세요");
            else if (s.QuickScanAgeDays is { } qa2) r.Add("보안", "마지막 빠른 검사", Status.Ok, $"{qa2}일 전");
        }

        if (s.FirewallOffProfiles is { } fw)
        {
            // Off profiles with another firewall present give Info, not Danger.
            if (fw.Count == 0) r.Add("보안", "Windows 방화벽", Status.Ok, "모든 네트워크에서 켜져 있음");
            else if (s.OtherFirewalls.Count > 0)
                r.Add("보안", "Windows 방화벽", Status.Info, "타사 방화벽 사용 중: " + string.Join(", ", s.OtherFirewalls));
            else
                r.Add("보안", "Windows 방화벽", Status.Danger, "꺼진 네트워크: " + string.Join(", ", fw),
                    "Windows 보안 > 방화벽 및 네트워크 보호에서 모두 켜세요");
        }

        if (s.UacEnabled is { } u)
        {
            if (!u)
                r.Add("보안", "사용자 계정 컨트롤(UAC)", Status.Danger, "꺼져 있음 (EnableLUA=0)",
                    "시작에서 \"사용자 계정 컨트롤 설정 변경\"을 검색해 기본값으로 올리고 재부팅하세요. 회사 정책으로 꺼 둔 경우 IT 담당자에게 확인하세요");
            else if (s.UacNeverNotify == true)
                r.Add("보안", "사용자 계정 컨트롤(UAC)", Status.Warn, "켜져 있으나 '알리지 않음' 단계",
                    "프로그램이 몰래 관리자 권한을 얻을 수 있습니다. \"사용자 계정 컨트롤 설정 변경\"에서 기본값(위에서 두 번째)으로 올리세요");
            else r.Add("보안", "사용자 계정 컨트롤(UAC)", Status.Ok, "켜져 있음");
        }

        if (s.LicenseStatus is { } lic)
        {
            // Only status 1 counts as activated. Any other code is shown in the text.
            if (lic == 1)
                r.Add("보안", "Windows 정품 인증", Status.Ok, "인증됨");
            else
                r.Add("보안", "Windows 정품 인증", Status.Warn, $"인증 안 됨 (상태 코드 {lic})",
                    "설정 > 시스템 > 정품 인증에서 확인하세요. 미인증 상태는 일부 기능이 제한됩니다");
        }

        if (s.SecureBoot is { } sb)
        {
            // Secure Boot off is Info only, and an unreadable state is Info too.
            if (sb) r.Add("보안", "보안 부팅(Secure Boot)", Status.Ok, "켜져 있음");
            else r.Add("보안", "보안 부팅(Secure Boot)", Status.Info, "꺼져 있음", "BIOS 설정에서 켤 수 있습니다. 익숙하지 않으면 그대로 두세요");
        }
        else
            r.Add("보안", "보안 부팅(Secure Boot)", Status.Info, "확인 불가 (구형 BIOS 방식일 수 있음)");
    }

    // ------------------------------------------------------------
    private static void Devices(SystemSnapshot s, DateTime now, ResultSet r)
    {
        if (s.OldDrivers is { } od)
        {
            if (od.Count > 0)
            {
                // 오래된 드라이버 관련 장애: 그 장치에 오류가 있거나, 그래픽이면 display TDR, 네트워크면 ping 실패·1G→100M 협상
                var bad = od.Where(d => DriverTrouble(s, d)).ToList();
                // Lists the drivers with trouble when there are any, otherwise the first of all
                // old drivers, at most five.
                var detail = string.Join(", ", (bad.Count > 0 ? bad : od).Take(5).Select(d => $"{d.DeviceName} ({d.Date:yyyy-MM})"));
                if (bad.Count > 0)
                    r.Add("장치", "3년 이상 된 드라이버", Status.Warn, detail + " — 관련 장애 있음",
                        "그 장치에 장애가 있습니다. Windows 업데이트 [선택적 업데이트 → 드라이버] 또는 PC 제조사 사이트에서 최신 드라이버를 받으세요");
                else
                    r.Add("장치", "3년 이상 된 드라이버", Status.Info, detail + " — 지금 관련 장애 없음 (날짜만 오래됨, 장애가 생기면 업데이트)");
            }
            else
                r.Add("장치", "3년 이상 된 드라이버", Status.Ok, "없음 (그래픽·네트워크·오디오 기준)");
        }

        // 장치 문제: 에러 코드가 있으면 코드 뜻과 다시 시작 가능 여부를 함께 표시한다
        if (s.DeviceProblems is { Count: > 0 } dp)
        {
            // The restart hint appears if any one code is restartable.
            var restart = dp.Any(p => DeviceCodes.Restartable(p.Code));
            // At most six devices are named; 8 problems show six names followed by "외 2개".
            var text = string.Join(", ", dp.Take(6).Select(p => $"{p.Name} (코드 {p.Code}: {DeviceCodes.Text(p.Code)})"))
                + (dp.Count > 6 ? $" 외 {dp.Count - 6}개" : "");
            if (restart) text += " · 다시 시작 가능";
            r.Add("장치", "오류 장치", Status.Warn, text,
                restart ? "'오류 장치 다시 시작'을 먼저 해 보고, 그래도 같으면 제조사 사이트의 최신 드라이버를 설치하세요"
                        : "장치 관리자에서 해당 장치의 드라이버를 제조사 사이트 최신판으로 설치하세요");
        }
        else if (s.ErrorDevices is { } ed)
        {
            // Reached only when DeviceProblems is null or empty. These are plain names with no
            // codes.
            if (ed.Count > 0)
                r.Add("장치", "오류 장치", Status.Warn, string.Join(", ", ed),
                    "장치 관리자에서 해당 장치의 드라이버를 제조사 사이트 최신판으로 설치하세요");
            else
                r.Add("장치", "오류 장치", Status.Ok, "없음");
        }

        if (s.PingOk is { } ping)
        {
            // A null DnsOk is treated like a failed DNS lookup.
            var hasDns = s.DnsOk == true;
            if (ping && hasDns) r.Add("네트워크", "인터넷 연결", Status.Ok, "연결·DNS 정상");
            else if (ping) r.Add("네트워크", "인터넷 연결", Status.Warn, "연결은 되나 DNS 응답 없음", "네트워크 초기화를 실행하세요");
            else r.Add("네트워크", "인터넷 연결", Status.Warn, "외부 연결 안 됨", "공유기·랜선을 먼저 확인하고, 계속되면 네트워크 초기화를 실행하세요");
        }

        // A restore point flagged as existing but with no date gets Info instead of the
        // missing-point warning.
        if (s.RestorePointExists && s.LastRestorePoint == null)
            r.Add("복원", "마지막 복원 지점", Status.Info, "복원 지점은 있으나 날짜를 읽지 못함");
        else if (s.LastRestorePoint is { } rp)
        {
            // The age is floored before the comparison, so 30.9 days reads as 30 and stays Ok
            // here. Recovery compares the unrounded TotalDays instead.
            var days = (int)Math.Floor((now - rp).TotalDays);
            var text = $"{rp:yyyy-MM-dd} ({days}일 전)";
            if (days > RestorePointWarnDays)
                r.Add("복원", "마지막 복원 지점", Status.Warn, text, "복원 지점을 만들어 두세요");
            else
                r.Add("복원", "마지막 복원 지점", Status.Ok, text);
        }
        else
            r.Add("복원", "마지막 복원 지점", Status.Warn, "없음 (시스템 보호가 꺼져 있을 수 있음)", "복원 지점을 만들어 두세요");
    }

    // 오래된 드라이버가 문제와 관련 있는지: 그 장치 오류, 그래픽 TDR, 네트워크 ping/속도 협상
    public static bool DriverTrouble(SystemSnapshot s, DriverInfo d)
    {
        var name = d.DeviceName.ToLowerInvariant();
        // A reported problem on a device with the same name counts as trouble, whatever kind of
        // device it is.
        if (s.DeviceProblems?.Any(p => string.Equals(p.Name, d.DeviceName, StringComparison.OrdinalIgnoreCase)) == true) return true;
        // Graphics keywords are tested before network ones, so a name matching both is judged by
        // display TDR only. The spaces in "arc " and " lan" require a space on that side of the
        // word. The keywords are lower-case to match the lowered name.
        if (new[] { "graphics", "display", "nvidia", "geforce", "radeon", "arc " }.Any(name.Contains)) return s.DisplayTdr30d is > 0;
        if (new[] { "ethernet", "wi-fi", "wifi", "wireless", "network", " lan", "gbe" }.Any(name.Contains))
            return s.PingOk == false || (s.NicLinks?.Any(l => l.GigabitCapable && l.SpeedMbps is > 0 and < 1000) == true);
        return false;
    }

    // ------------------------------------------------------------
    // 하드웨어·장치
    private static void Hardware2(SystemSnapshot s, ResultSet r)
    {
        if (s.WheaFatal30d is { } whf)
        {
            var wh = s.WheaCorrected30d;
            // Nothing is reported unless both the fatal and the corrected counts were read.
            if (wh != null)
            {
                var text = $"치명적 {whf}건 · Windows가 바로잡은 오류 {wh}건";
                if (whf > 0)
                    r.Add("하드웨어", "하드웨어 오류 기록 (30일)", Status.Danger, text,
                        "CPU·메모리·메인보드 오류입니다. 중요한 자료를 백업하고 제조사 진단을 받으세요. 계속되면 '교체 요청'을 만드세요");
                else if (wh >= WheaCorrectedWarn)
                    r.Add("하드웨어", "하드웨어 오류 기록 (30일)", Status.Warn, text,
                        "드라이버·BIOS 업데이트를 확인하세요. 계속 늘면 하드웨어 점검이 필요합니다");
                else r.Add("하드웨어", "하드웨어 오류 기록 (30일)", Status.Ok, text);
            }
        }
        if (s.ThermalThrottle30d is { } th)
        {
            if (th >= ThrottleWarn)
                r.Add("하드웨어", "과열·전원 제한 (30일)", Status.Warn, $"CPU 속도 제한 {th}회",
                    "통풍구 먼지를 청소하고, 노트북은 정품 충전기·평평한 곳에서 쓰세요. 계속되면 냉각팬 점검이 필요합니다");
            else r.Add("하드웨어", "과열·전원 제한 (30일)", Status.Ok, $"{th}회");
        }
        if (s.CpuTempC is { } temp)
        {
            var text = string.Format(CultureInfo.InvariantCulture, "{0:0}°C (ACPI 값, PC마다 정확도 다름)", temp);
            if (temp >= CpuTempDanger)
                r.Add("하드웨어", "CPU 온도", Status.Danger, text,
                    "즉시 작업을 저장하세요. 통풍구·냉각팬을 점검하고, 계속 높으면 서비스센터 점검이 필요합니다");
            else if (temp >= CpuTempWarn)
                r.Add("하드웨어", "CPU 온도", Status.Warn, text, "통풍구 먼지 청소, 무거운 프로그램 확인");
            else r.Add("하드웨어", "CPU 온도", Status.Ok, text);
        }
        else r.Add("하드웨어", "CPU 온도", Status.Info, "확인 불가 (이 PC가 온도 값을 제공하지 않음)");

        // 장치: 그래픽 TDR
        if (s.DisplayTdr30d is { } tdr)
        {
            if (tdr >= TdrWarn)
                r.Add("장치", "그래픽 드라이버 멈춤 (30일)", Status.Warn, $"{tdr}회",
                    "그래픽 드라이버를 제조사 최신판으로 바꾸고, 최근 드라이버를 바꾼 뒤 생겼으면 '변경 추적'에서 이전 드라이버로 롤백하세요");
            else r.Add("장치", "그래픽 드라이버 멈춤 (30일)", Status.Ok, $"{tdr}회");
        }
        // 장치: 유선 랜 연결 속도
        if (s.NicLinks is { } links && links.Count > 0)
        {
            // This uses the same slow-link rule as DriverTrouble, so the driver finding and the
            // link finding agree.
            var slow = links.Where(n => n.GigabitCapable && n.SpeedMbps is > 0 and < 1000).ToList();
            var text = string.Join(", ", links.Select(n => n.Name + " " + Speed(n.SpeedMbps)));
            if (slow.Count > 0)
                r.Add("장치", "유선 랜 연결 속도", Status.Warn, text,
                    "기가비트 랜인데 100Mbps 이하로 연결됐습니다. 랜선(Cat5e 이상)·공유기 포트·랜선 끝의 접촉을 확인하세요");
            else r.Add("장치", "유선 랜 연결 속도", Status.Ok, text);
        }
    }

    /// <summary>
    /// This class has a method named System, which hides the System namespace here, so the path
    /// type has to be reached through global::.
    /// </summary>
    private static string FileOf(string path) => global::System.IO.Path.GetFileName(path);
    /// <summary>
    /// 2500 gives "2.5Gbps", 1000 gives "1Gbps" and 100 gives "100Mbps". The decimal formatting
    /// follows the current culture.
    /// </summary>
    private static string Speed(long mbps) => mbps >= 1000 ? $"{mbps / 1000.0:0.#}Gbps" : $"{mbps}Mbps";

    // 앱 설정 문제: 프록시(응답 없는) · hosts 파일(의심 항목) · 시계 오차 · 인쇄 대기열 · 오프라인 프린터 · Office 강제 종료
    private static void AppSettings(SystemSnapshot s, ResultSet r)
    {
        if (s.ProxyEnabled is { } proxy)
        {
            if (proxy && s.ProxyReachable == false)
                r.Add("앱 설정", "프록시", Status.Danger, "사용 중이나 연결 안 됨: " + s.ProxyServer,
                    "프록시 서버에 연결되지 않아 인터넷·앱 접속이 안 될 수 있습니다. 회사에서 정한 프록시가 아니면 '응답 없는 프록시 끄기'를 실행하세요");
            else if (proxy)
                r.Add("앱 설정", "프록시", Status.Info, "사용 중: " + s.ProxyServer);
            else
                r.Add("앱 설정", "프록시", Status.Ok, "사용 안 함" + (string.IsNullOrEmpty(s.WinHttpProxy) ? "" : " (시스템 프록시 " + s.WinHttpProxy + ")"));
        }

        if (s.HostsEntries is { } hosts)
        {
            if (s.HostsSuspicious is { Count: > 0 } sus)
                r.Add("앱 설정", "hosts 파일", Status.Warn, $"의심 항목 {sus.Count}개: {string.Join(", ", sus.Take(4))}",
                    "업데이트·보안·포털 주소를 다른 곳으로 돌립니다. 일부러 넣은 것이 아니면 'hosts 파일 기본값으로'를 실행하세요");
            else if (hosts > 0)
                r.Add("앱 설정", "hosts 파일", Status.Info, $"사용자 항목 {hosts}개 (의심 항목 없음)");
            else
                r.Add("앱 설정", "hosts 파일", Status.Ok, "기본 상태");
        }

        if (s.ClockOffsetSeconds is { } off)
        {
            // Rounded to whole seconds with an explicit sign: +12, -305, 0. Both directions use
            // the absolute value, so -305 is Danger.
            var text = string.Format(CultureInfo.InvariantCulture, "시간 서버와 {0:+0;-0;0}초 차이", off);
            if (Math.Abs(off) >= ClockDangerSeconds)
                r.Add("앱 설정", "PC 시계", Status.Danger, text, "시계가 많이 틀리면 인증서 오류·로그인 실패가 납니다. 'PC 시계 다시 맞추기'를 실행하세요");
            else if (Math.Abs(off) >= ClockWarnSeconds)
                r.Add("앱 설정", "PC 시계", Status.Warn, text, "'PC 시계 다시 맞추기'를 실행하세요");
            else r.Add("앱 설정", "PC 시계", Status.Ok, text);
        }
        else
            r.Add("앱 설정", "PC 시계", Status.Info, "확인 불가 (시간 서버에 연결되지 않음)");

        if (s.StuckPrintJobs is { } stuck)
        {
            if (stuck > 0)
                r.Add("앱 설정", "인쇄 대기열", Status.Warn, $"30분 넘게 멈춘 문서 {stuck}건",
                    "'인쇄 대기열 비우기'를 실행한 뒤 다시 인쇄하세요");
            else r.Add("앱 설정", "인쇄 대기열", Status.Ok, "멈춘 문서 없음");
        }
        if (s.PrintersOffline is { Count: > 0 } off2)
            r.Add("앱 설정", "오프라인 프린터", Status.Info, string.Join(", ", off2.Take(5)),
                "프린터 전원·네트워크를 확인하세요 (설정 > 블루투스 및 장치 > 프린터)");

        if (s.OfficeC2RVersion is { } ov)
        {
            // Counts crash entries that equal an Office executable name, ignoring case. A null
            // crash list counts as zero.
            var oc = s.AppCrashes7d?.Count(a => OfficeExes.Contains(a, StringComparer.OrdinalIgnoreCase)) ?? 0;
            if (oc >= OfficeCrashWarn)
                r.Add("앱 설정", "Office", Status.Warn, $"버전 {ov} · 7일 동안 강제 종료 {oc}회",
                    "'Office 빠른 복구'를 실행하세요. 그래도 계속되면 설정 > 앱에서 Office '수정' → '온라인 복구'를 하세요");
            else r.Add("앱 설정", "Office", Status.Ok, "버전 " + ov + (oc > 0 ? $" · 강제 종료 {oc}회" : ""));
        }

        if (s.OutlookFiles.Count > 0)
        {
            // The warning depends only on files at or above 40 GiB, but the text lists the three
            // largest files whatever their size.
            var big = s.OutlookFiles.Where(f => f.Bytes >= OutlookWarnBytes).OrderByDescending(f => f.Bytes).Take(3).ToList();
            var txt = string.Join(", ", s.OutlookFiles.OrderByDescending(f => f.Bytes).Take(3)
                .Select(f => FileOf(f.Path) + " " + Units.FormatSize(f.Bytes)));
            if (big.Count > 0)
                r.Add("앱 설정", "Outlook 메일 파일", Status.Warn, txt,
                    "메일 파일이 기본 한계(50GB)에 가깝습니다. 오래된 메일을 보관(아카이브)하거나 큰 첨부를 정리하세요");
            else r.Add("앱 설정", "Outlook 메일 파일", Status.Info, txt);
        }

        if (s.Browsers.Count > 0)
        {
            var txt = string.Join(", ", s.Browsers.Select(b => $"{b.Name} 캐시 {Units.FormatSize(b.CacheBytes)} · 확장 {b.Extensions}개"));
            if (s.Browsers.Any(b => b.CacheBytes >= BrowserCacheWarnBytes))
                r.Add("앱 설정", "브라우저 캐시·확장", Status.Warn, txt,
                    "브라우저 설정 > 개인정보 > 인터넷 사용 기록 삭제에서 '캐시된 이미지 및 파일'만 지우세요. 모르는 확장은 끄세요");
            else r.Add("앱 설정", "브라우저 캐시·확장", Status.Info, txt);
        }
    }

    public static readonly string[] OfficeExes =
        { "WINWORD.EXE", "EXCEL.EXE", "POWERPNT.EXE", "OUTLOOK.EXE", "ONENOTE.EXE", "MSACCESS.EXE", "MSPUB.EXE", "lync.exe" };

    /// <summary>
    /// Only "disk" events with ID 7 or 51 count as read/write errors. Summ, the system-disk Danger
    /// and the per-drive Danger all use this one rule.
    /// </summary>
    private static bool IsReadWriteError(DiskEvent e) => e.Provider == "disk" && e.Id is 7 or 51;
    private static string Summ(List<DiskEvent> l)
    {
        var parts = new List<string>();
        // Every event lands in exactly one of three parts. Parts with no events are left out, and
        // an empty list gives an empty string.
        var o = l.Count(IsReadWriteError);
        var rest = l.Where(e => e.Provider == "disk" && !IsReadWriteError(e)).ToList();
        var other = l.Where(e => e.Provider != "disk").ToList();
        if (o > 0) parts.Add($"읽기·쓰기 오류 {o}건");
        if (rest.Count > 0) parts.Add($"디스크 경고 {rest.Count}건 ({Ids(rest)})");
        if (other.Count > 0) parts.Add($"파일 시스템 경고 {other.Count}건 ({Ids(other)})");
        return string.Join(", ", parts);
    }
}
