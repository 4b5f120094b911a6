using System.Text;
using DravoRia.Platform;
using static DravoRia.Platform.Native;
using Zennerix.Core.AI;
using Zennerix.Core.Readiness;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Microsoft.Win32;

namespace DravoRia;

/// <summary>
/// 월간 보안 점검 증적. 준비 상태 점검의 레지스트리·명령 수집에 정책 값을 더해
/// 핵심 프로젝트 규칙형에 넘기고, 이 파일은 윈도우 수집과 파일 저장·출력만 맡는다.
/// </summary>
public static class ComplianceCenter
{
    /// <summary>준비 상태 입력 + 정책 값(화면 잠금/계정 잠금/USB/감사/로그 보관).</summary>
    public static async Task<ComplianceInputs> CollectAsync(AgentPaths paths, DateTime nowLocal,
        string month, CancellationToken ct)
    {
        ReadinessInputs ready = ReadinessCenter.Collect(paths, nowLocal);
        int? lockout = null;
        bool? logon = null;

        try
        {
            Output a = await Native.RunReadOnlyAsync("net.exe", "accounts", ct).ConfigureAwait(false);
            // On a nonzero exit or a caught exception the value stays null, meaning unknown rather
            // than failing.
            if (a.ExitCode == 0) lockout = ComplianceReport.ParseLockout(a.Text);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }

        try
        {
            // Selecting the subcategory by GUID keeps the query independent of localized
            // subcategory names.
            Output a = await Native.RunReadOnlyAsync("auditpol.exe",
                "/get /subcategory:{0CCE9215-69AE-11D9-BED3-505054503030}", ct).ConfigureAwait(false);
            if (a.ExitCode == 0) logon = ComplianceReport.ParseAudit(a.Text);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or System.ComponentModel.Win32Exception) { }

        int? maxMb = null;
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\EventLog\Security");
            // MaxSize is a DWORD in bytes. The uint cast keeps sizes of 2 GB and up from reading
            // as negative. For example, 20971520 gives 20 MB; the division truncates.
            if (k?.GetValue("MaxSize") is int v) maxMb = (int)((uint)v / 1048576);
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }

        return new ComplianceInputs
        {
            Base = ready,
            ScreenLockSeconds = ScreenLock(),
            LockoutThreshold = lockout,
            AutorunOff = AutorunOff(),
            UsbStorageBlocked = UsbBlocked(),
            LogonAudit = logon,
            SecurityLogMB = maxMb,
            Month = Evidence(paths, month),
        };
    }

    private static int? ScreenLock()
    {
        try
        {
            // A machine-wide policy timeout overrides the user's screensaver settings. Only
            // positive values count.
            using (RegistryKey? policy = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                if (policy?.GetValue("InactivityTimeoutSecs") is int p && p > 0) return p;
            using RegistryKey? user = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            if (user == null || Environment.UserName.EndsWith('$')) return null;   // 서비스·시스템은 생략
            // The timeout counts only when the screensaver is both active and password-protected.
            // These values are read as strings.
            if (user.GetValue("ScreenSaveActive") is "1" && user.GetValue("ScreenSaverIsSecure") is "1"
                && int.TryParse(user.GetValue("ScreenSaveTimeOut") as string, out int t)) return t;
            return null;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private static bool? AutorunOff()
    {
        try
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer");
            // This is true when all low 8 bits are set or the 4 bit is set. For example, 0x91
            // gives false and 0xFF gives true. A missing value counts as autorun on, not unknown.
            if (k?.GetValue("NoDriveTypeAutoRun") is int v) return (v & 0xFF) == 0xFF || (v & 4) != 0;
            return false;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    private static bool? UsbBlocked()
    {
        try
        {
            using (RegistryKey? usb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\USBSTOR"))
                if (usb?.GetValue("Start") is int s && s == 4) return true;        // 저장장치 드라이버 사용 안 함
            using RegistryKey? pol = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices");
            // When neither the driver nor the policy blocks storage, the result is false,
            // including when the key is missing.
            return pol?.GetValue("Deny_All") is int d && d == 1;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { return null; }
    }

    public static MonthEvidence Evidence(AgentPaths paths, string month)
    {
        (var from, var to) = ComplianceReport.MonthRange(month).Value;
        // The range is half-open, so an instant exactly at the next month's start falls outside
        // this month.
        bool InMonth(DateTime t) => t >= from && t < to;

        var scores = new List<int>();
        try
        {
            // Entries whose time is not exactly "yyyy-MM-dd HH:mm" are skipped rather than failing
            // the month.
            foreach (HistoryEntry e in new HistoryStore(paths.HistoryDir).LoadAll())
                if (DateTime.TryParseExact(e.Time, "yyyy-MM-dd HH:mm",
                        System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime t) && InMonth(t))
                    scores.Add(e.Score);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        (int changes, int failed, int backups) = ComplianceReport.CountChanges(paths.ChangeLogFile, InMonth);

        var drills = new List<DrillResult>();
        // Drill times are stored in UTC and converted so they compare against the local month
        // range.
        try { drills = RestoreDrill.Load(Path.Combine(paths.LogDir, "복원검증.json")).Where(d => InMonth(d.TimeUtc.ToLocalTime())).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }

        (int incidents, int high, int responded) = (0, 0, 0);
        try
        {
            AiState st = AiStore.Load(Path.Combine(paths.LogDir, "ai_state.json"));
            // An incident belongs to the month of its earliest signal. Incidents with no signals
            // are skipped, since Min would throw on an empty list.
            foreach (SecurityIncident i in st.Incidents.Where(i => i.Signals.Count > 0 && InMonth(i.Signals.Min(x => x.Utc).ToLocalTime())))
            {
                incidents++;
                if (i.Level >= SecLevel.경고) high++;
                // An incident counts as responded only if its evidence hash list exists in its
                // report folder.
                if (File.Exists(Path.Combine(IncidentOrigin.Folder(paths.ReportDir, i.Id), "증거목록_SHA256.txt"))) responded++;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }

        // Average and minimum stay null when there were no checks, so an empty month does not read
        // as a score of zero.
        return new MonthEvidence
        {
            Month = month,
            Checks = scores.Count,
            AvgScore = scores.Count > 0 ? scores.Average() : null,
            MinScore = scores.Count > 0 ? scores.Min() : null,
            Changes = changes,
            ChangesFailed = failed,
            Backups = backups,
            Drills = drills.Count,
            DrillsPassed = drills.Count(d => d.Passed),
            Incidents = incidents,
            IncidentsHigh = high,
            Responses = responded,
        };
    }

    public static string ReportFile(AgentPaths paths, string month)
        => Path.Combine(paths.ReportDir, $"월간보안증적_{month}.html");

    public static async Task<(List<ComplianceItem> Items, MonthEvidence Evidence, string File)>
        ReportAsync(AgentPaths paths, DateTime nowLocal, string month, string? company, CancellationToken ct)
    {
        ComplianceInputs input = await CollectAsync(paths, nowLocal, month, ct).ConfigureAwait(false);
        List<ComplianceItem> items = ComplianceReport.Evaluate(input);
        string file = ReportFile(paths, month);
        paths.Ensure();
        // The HTML is written with a BOM and a failure here propagates. The summary below is
        // best-effort and has no BOM.
        File.WriteAllText(file,
            ComplianceReport.Html(items, input.Month, Environment.MachineName, company, AgentPaths.AppVersion, nowLocal),
            new UTF8Encoding(true));
        try
        {
            File.WriteAllText(Path.Combine(paths.LogDir, "월간증적_요약.txt"),
                ComplianceReport.Short(items, month), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return (items, input.Month, file);
    }

    public static string? LastShort(AgentPaths paths)
    {
        try
        {
            string f = Path.Combine(paths.LogDir, "월간증적_요약.txt");
            return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Print(IReadOnlyList<ComplianceItem> items, MonthEvidence m, string file, Action<string> w)
    {
        w($"월간 보안 점검 증적 {m.Month}: {ComplianceReport.Tally(items)}");
        // Items are listed in ascending Level order.
        foreach (ComplianceItem i in items.OrderBy(i => i.Level))
            w($"  [{InsuranceReadiness.Label(i.Level),-4}] {i.Clause} {i.Title} — {i.Evidence}{(i.Todo.Length > 0 ? " → " + i.Todo : "")}");
        w($"  한 달 기록: 점검 {m.Checks}회 · 변경 {m.Changes}건 · 백업 {m.Backups}회 · 복원 검증 {m.Drills}회(통과 {m.DrillsPassed}) · 보안 사건 {m.Incidents}건");
        w($"보고서: {file}");
        w("※ 이 문서는 업무용 PC 의 설정과 Zennerix 기록을 정리한 참고 자료입니다. 법적 준수 여부를 판정하지 않으며, 조항 대응은 법률·개인정보 전문가 검토가 필요합니다. 조항 번호는 고시 개정(최근 2025-10-31 시행)에 따라 달라질 수 있으니 국가법령정보센터 원문으로 확인하세요.");
    }
}
