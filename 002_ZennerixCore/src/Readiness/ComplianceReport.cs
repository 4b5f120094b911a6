namespace Zennerix.Core.Readiness;

/// <summary>
/// 법령 조항을 다시 적지 않고 「일반적인 보안 원칙 + KISA 생활속 실천수칙 프레임」으로 점검합니다.
/// 눈에 보이는 설정만 판정하며, 적합·부적합을 판정하지 않습니다.
/// </summary>
public static class ComplianceReport
{
    public const string Disclaimer =
        "이 문서는 업무용 PC 의 설정과 Zennerix 기록을 정리한 참고 자료입니다. " +
        "법적 준수 여부를 판정하지 않으며, 조항 대응은 법률·개인정보 전문가 검토가 필요합니다. " +
        "조항 번호는 고시 개정(최근 2025-10-31 시행)에 따라 달라질 수 있으니 국가법령정보센터 원문으로 확인하세요.";

    public const int LockOkSeconds = 600;
    public const int LockPartSeconds = 1800;


    // ─────────────────────────────────────────────────────
    public static List<ComplianceItem> Evaluate(ComplianceInputs c)
    {
        var list = new List<ComplianceItem>();
        var b = c.Base;

        // The to-do is blanked for 충족 items so that the report and the action plan show nothing to
        // do for them.
        void Add(string clause, string title, ReadyLevel l, string ev, string todo) =>
            list.Add(new ComplianceItem(clause, title, l, ev, l == ReadyLevel.충족 ? "" : todo));

        // ② 접근통제 — 자동 잠금
        var lockLevel = c.ScreenLockSeconds switch
        {
            > 0 and <= LockOkSeconds => ReadyLevel.충족,
            > LockOkSeconds and <= LockPartSeconds => ReadyLevel.부분,
            null => ReadyLevel.확인필요,
            _ => ReadyLevel.미충족,
        };
        // A lock time of zero or below is 미충족 and 601–1800 s is 부분. The minutes shown use integer
        // division, so 90 s displays as "1분".
        var lockEv = c.ScreenLockSeconds is null ? "잠금 시간을 읽지 못함"
            : c.ScreenLockSeconds <= 0 ? "자동 잠금 꺼짐"
            : $"{c.ScreenLockSeconds / 60}분 미사용 시 잠금";
        Add("제6조 (접근통제)", "화면 자동 잠금", lockLevel, lockEv,
            "설정 › 계정 › 로그인 옵션에서 10분 이하로 잠금 설정");

        // ② 접근통제 — 원격 데스크톱
        ReadyLevel rdpLevel;
        if (b.RdpEnabled is null) rdpLevel = ReadyLevel.확인필요;
        else if (!b.RdpEnabled.Value) rdpLevel = ReadyLevel.충족;
        else rdpLevel = b.RdpNla == true ? ReadyLevel.부분 : ReadyLevel.미충족;
        var rdpEv = b.RdpEnabled is null ? "읽지 못함"
            : !b.RdpEnabled.Value ? "원격 데스크톱 꺼짐"
            : b.RdpNla == true ? "켜짐 (네트워크 수준 인증 사용)" : "켜짐 (네트워크 수준 인증 없음)";
        Add("제6조 (접근통제)", "원격 데스크톱 제한", rdpLevel, rdpEv,
            "쓰지 않으면 끄고, 써야 하면 네트워크 수준 인증 + 허용 IP 제한");

        // ② 접근통제 — 방화벽
        var fwLevel = b.FirewallAll switch { true => ReadyLevel.충족, false => ReadyLevel.미충족, null => ReadyLevel.확인필요 };
        Add("제6조 (접근통제)", "방화벽", fwLevel,
            b.FirewallAll is null ? "읽지 못함" : b.FirewallAll.Value ? "모든 프로필 켜짐" : "꺼진 프로필 있음",
            "Windows 보안 › 방화벽에서 모두 켜기");

        // ② 접근통제 — 로그인 실패 잠금
        var lkLevel = c.LockoutThreshold switch
        {
            0 => ReadyLevel.미충족,
            > 10 => ReadyLevel.부분,
            null => ReadyLevel.확인필요,
            _ => ReadyLevel.충족,
        };
        // A threshold of 1–10 is 충족 and above 10 is 부분. Zero means unlimited attempts and is 미충족.
        Add("제6조 (접근통제)", "로그인 실패 잠금", lkLevel,
            c.LockoutThreshold is null ? "읽지 못함"
            : c.LockoutThreshold == 0 ? "잠금 없음 (무제한 시도 가능)"
            : $"{c.LockoutThreshold}회 실패 시 잠금",
            "로컬 보안 정책 › 계정 잠금 임계값 5~10회");

        // ③ 암호화
        var encLevel = b.SystemDiskEncrypted switch { true => ReadyLevel.충족, false => ReadyLevel.미충족, null => ReadyLevel.확인필요 };
        Add("제7조 (암호화, PC 저장)", "시스템 디스크 암호화", encLevel,
            b.SystemDiskEncrypted is null ? "BitLocker 상태를 읽지 못함" : b.SystemDiskEncrypted.Value ? "BitLocker 보호 중" : "암호화 안 됨",
            "BitLocker(또는 장치 암호화) 켜기 — 복구 키는 따로 보관");
        // This item appears only when a file backup exists, so the list length, and the
        // denominator in Short, can vary between runs.
        if (b.LastFileBackup is not null)
        {
            // An unencrypted backup drive rates only 부분, not 미충족.
            var backEnc = b.BackupDriveEncrypted switch { true => ReadyLevel.충족, false => ReadyLevel.부분, null => ReadyLevel.확인필요 };
            Add("제7조 (암호화, 보조저장매체)", "백업 드라이브 암호화", backEnc,
                b.BackupDriveEncrypted is null ? "읽지 못함" : b.BackupDriveEncrypted.Value ? "BitLocker 보호 중" : "암호화 안 됨",
                "백업 드라이브에 BitLocker To Go 적용");
        }

        // ④ 접속기록 (로그인·관리자 작업=PC 쪽 자가 점검 참고자료. 개인정보처리시스템 본체 1년 보관은 고객사가 본체에서 증명 — 정직하게 표시)
        var pcLogGood = c.LogonAudit == true && b.Cmd4688 == true;
        // Arm order matters here. Both settings on must be checked before the single-true arm.
        // Then (null,false) falls through to 미충족, and only (null,null) gives 확인필요.
        var logLevel = (c.LogonAudit, b.Cmd4688) switch
        {
            _ when pcLogGood => ReadyLevel.충족,
            (true, _) or (_, true) => ReadyLevel.부분,
            (null, null) => ReadyLevel.확인필요,
            _ => ReadyLevel.미충족,
        };
        Add("제8조 (접속기록, PC 쪽 참고)", "로그인·실행 기록 남기기", logLevel,
            $"로그인 감사 {OnOff(c.LogonAudit)} · 프로그램 실행 기록 {OnOff(b.Cmd4688)} · PowerShell 기록 {OnOff(b.Ps4104)}" + (c.SecurityLogMB is { } mb ? $" · 보안 로그 크기 {mb}MB" : ""),
            "Zennerix › 보안 기록 켜기(동의 후). 개인정보처리시스템 자체의 접속기록 1년 이상 보관은 그 시스템에서 따로 관리");

        // ⑤ 백신·패치
        var avLevel = b.Realtime switch { true => ReadyLevel.충족, false => ReadyLevel.미충족, null => ReadyLevel.확인필요 };
        Add("제9조 ① (보안 프로그램)", "백신 실시간 감시", avLevel,
            b.Realtime is null ? "읽지 못함" : b.Realtime.Value ? "실시간 보호 켜짐 (Microsoft Defender 또는 켜져 있는 타사 백신)" : "실시간 보호 꺼짐",
            "Windows 보안 › 바이러스 및 위협 방지에서 켜기");
        // When Security Center reports a third-party antivirus, its up-to-date flag overrides
        // Defender's signature age. Otherwise an age of 0–1 days is 충족, 2–3 days is 부분, and over 3
        // days is 미충족.
        var avUpd = b.ThirdPartyUpToDate is { } tu ? tu ? ReadyLevel.충족 : ReadyLevel.미충족 :
            b.SignatureAgeDays switch { <= 1 => ReadyLevel.충족, <= 3 => ReadyLevel.부분, null => ReadyLevel.확인필요, _ => ReadyLevel.미충족 };
        Add("제9조 ① (갱신)", "백신 정의 갱신 (자동 또는 일 1회 이상)", avUpd,
            b.ThirdPartyUpToDate is { } u2 ? $"{b.ThirdPartyAvName} 정의 {(u2 ? "최신" : "오래됨")} (Windows 보안 센터 기준 · 마지막 업데이트 날짜는 그 제품에서 확인)"
            : b.SignatureAgeDays is { } age ? $"마지막 정의 업데이트 {age}일 전" : "읽지 못함",
            "인터넷 연결과 Windows 업데이트 상태 확인, 수동 업데이트");
        // 패치는 재시작 전까지가「부분」 — 확인 필요로 숨기지 않는다.
        var (osLevel, osT) = InsuranceReadiness.Os(b.OsBuild, b.OsEdition, b.NowLocal);
        // This can only lower 충족 to 부분. An unknown reboot state (null) does not lower it.
        if (osLevel == ReadyLevel.충족 && (b.RebootPendingClear == false || b.UpdateFailures30d > 0)) osLevel = ReadyLevel.부분;
        Add("제9조 ② (보안 업데이트)", "운영체제 보안 업데이트", osLevel,
            osT + (b.RebootPendingClear == false ? " · 재시작 대기 중인 업데이트 있음" : "") + (b.UpdateFailures30d > 0 ? $" · 30일 업데이트 실패 {b.UpdateFailures30d}건" : ""),
            "Windows 업데이트 설치·재시작, 지원 끝난 판은 업그레이드");

        // ⑤ 보조저장매체
        var usbLevel = (c.AutorunOff, c.UsbStorageBlocked) switch
        {
            (_, true) => ReadyLevel.충족,
            (true, _) => ReadyLevel.부분,
            (null, null) => ReadyLevel.확인필요,
            _ => ReadyLevel.미충족,
        };
        // Blocking USB storage alone is 충족 whatever the autorun state. A false paired with null is
        // 미충족.
        Add("제10조 ③ (보조저장매체)", "USB 자동 실행·반출입 통제", usbLevel,
            $"자동 실행 끔 {YesNo(c.AutorunOff)} · USB 저장장치 차단 {YesNo(c.UsbStorageBlocked)}",
            "자동 실행 끄기, 업무상 필요 없으면 USB 저장장치 차단 또는 반출입 대장 운영");

        // ⑥ 재해·재난
        double? backupAge = b.LastFileBackup is { } lb ? (b.NowLocal - lb).TotalDays : null;
        // A drill that exists but did not pass counts the same as no drill.
        var drillOk = b.LastDrill is { Passed: true };
        // Backup at most 7 days old plus a passed drill gives 충족. A recent backup alone, or any
        // older backup plus a passed drill, gives 부분. This item never yields 확인필요. For example, a
        // backup 10 days old with a passed drill is 부분, and no backup with a passed drill is 미충족.
        var dLevel = backupAge is <= 7 && drillOk ? ReadyLevel.충족 : backupAge is <= 7 || (backupAge is not null && drillOk) ? ReadyLevel.부분 : ReadyLevel.미충족;
        Add("제11조 (재해·재난 대비)", "백업과 복원 검증", dLevel,
            (backupAge is null ? "파일 백업 기록 없음" : $"마지막 파일 백업 {backupAge:0}일 전") + " · " + (b.LastDrill is null ? "복원 검증 기록 없음" : RestoreDrill.Summary(b.LastDrill)),
            "Zennerix › 백업 설정 후 매주 백업, 월 1회 복원 검증");

        return list;
    }

    /// <summary>
    /// A null reading shows as "?".
    /// </summary>
    private static string OnOff(bool? b) => b switch { true => "켜짐", false => "꺼짐", _ => "?" };
    private static string YesNo(bool? b) => b switch { true => "예", false => "아니오", _ => "?" };

    // ─────────────────────────────────────────────────────
    /// <summary>월간 보충자료: 충족·부분·미충족·확인필요 건수 한 줄.</summary>
    public static string Tally(IReadOnlyList<ComplianceItem> items) =>
        $"충족 {items.Count(i => i.Level == ReadyLevel.충족)} · 부분 {items.Count(i => i.Level == ReadyLevel.부분)} " +
        $"· 미충족 {items.Count(i => i.Level == ReadyLevel.미충족)} · 확인 필요 {items.Count(i => i.Level == ReadyLevel.확인필요)}";

    /// <summary>보안통장 한 줄: 월 + 미충족 건수.</summary>
    public static string Short(IReadOnlyList<ComplianceItem> items, string month) =>
        $"{month} 미충족 {items.Count(i => i.Level == ReadyLevel.미충족)}/{items.Count}";

    // ─────────────────────────────────────────────────────
    /// <summary>고객사 통보용 HTML. 조항 번호는 「참고」로, 검토 없이 효력을 주장하는 문구를 쓰지 않는다.</summary>
    public static string Html(IReadOnlyList<ComplianceItem> items, MonthEvidence m,
        string pc, string company, string version, DateTime nowLocal)
    {
        static string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var sb = new System.Text.StringBuilder();
        void Row(string k, string v) => sb.Append($"<tr><th style='width:40%'>{E(k)}</th><td>{E(v)}</td></tr>");

        sb.Append("<!doctype html><html lang=ko><meta charset=utf-8>");
        sb.Append($"<title>월간 보안 점검 증적 {E(m.Month)}</title>");
        sb.Append("<style>")
          .Append("body{font-family:'Malgun Gothic',sans-serif;max-width:960px;margin:24px auto;padding:0 16px;color:#222}")
          .Append("table{border-collapse:collapse;width:100%;margin:8px 0}")
          .Append("td,th{border:1px solid #ccc;padding:6px;vertical-align:top;font-size:14px}")
          .Append("th{background:#f3f3f3}.충족{color:#1a7f37}.부분{color:#b35900}.미충족{color:#c00}.확인필요{color:#555}")
          .Append(".note{background:#fff8e1;border:1px solid #f0c36d;padding:8px;font-size:13px}.sign td{height:48px}")
          .Append("@media print{.noprint{display:none}}</style>");

        sb.Append($"<h1>월간 보안 점검 증적 ({E(m.Month)})</h1>");
        sb.Append($"<p>PC: {E(pc)} · 회사: {E(company.Length > 0 ? company : "(미입력)")} · 작성: {nowLocal:yyyy-MM-dd HH:mm} · Zennerix {E(version)}</p>");
        sb.Append($"<p class=note><b>참고용 · 법률 검토 필요.</b> {E(ComplianceReport.Disclaimer)}</p>");

        sb.Append($"<h2>1. 설정 점검 ({E(ComplianceReport.Tally(items))})</h2>");
        sb.Append("<table><tr><th>고시 조항 (참고)</th><th>항목</th><th>결과</th><th>근거 (이 PC)</th><th>할 일</th></tr>");
        // The class attribute uses the enum member name, which must match the CSS class names in
        // the style block, or the result loses its colour.
        foreach (var i in items)
            sb.Append($"<tr><td>{E(i.Clause)}</td><td>{E(i.Title)}</td><td class={i.Level}>{E(InsuranceReadiness.Label(i.Level))}</td><td>{E(i.Evidence)}</td><td>{E(i.Todo)}</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>2. 한 달 기록 (Zennerix 로그 기준)</h2><table>");
        Row("정기 점검 횟수", $"{m.Checks}회" + (m.AvgScore is { } a ? $" · 평균 점수 {a:0.0} · 최저 {m.MinScore}" : ""));
        Row("승인 후 실제 변경", $"{m.Changes}건 (실패 {m.ChangesFailed}건) — Logs\\change_log.csv");
        Row("백업", $"{m.Backups}회");
        Row("복원 검증", $"{m.Drills}회 (통과 {m.DrillsPassed}회)");
        Row("보안 사건", $"{m.Incidents}건 (경고 이상 {m.IncidentsHigh}건) · 대응 묶음 작성 {m.Responses}건");
        sb.Append("</table><p style='font-size:12px;color:#555'>집계 기준: 해당 월(현지 시간) 1일 00:00 ~ 말일 24:00 에 기록된 항목 수. 기록 파일이 지워졌거나 읽지 못한 경우 빠질 수 있음.</p>");

        sb.Append("<h2>3. 협력사 보안 확인서 (서식 초안)</h2>");
        sb.Append($"<p>위 PC 에 대해 {E(m.Month)} 기간 위와 같이 보안 설정을 점검하고 기록을 보관하였음을 확인합니다. 미충족 항목은 아래 조치 계획에 따라 보완합니다.</p>");
        sb.Append("<table><tr><th>미충족·부분 항목 조치 계획</th><th>완료 예정일</th></tr>");
        // The plan lists only 미충족 and 부분 items. 확인필요 items are left out.
        foreach (var i in items.Where(i => i.Level is ReadyLevel.미충족 or ReadyLevel.부분))
            sb.Append($"<tr><td>{E(i.Title + " — " + i.Todo)}</td><td></td></tr>");
        sb.Append("</table>");
        sb.Append("<table class=sign><tr><th>확인자 (회사·직위·성명)</th><td></td><th>서명</th><td></td><th>일자</th><td></td></tr>");
        sb.Append("<tr><th>수령자 (원청·직위·성명)</th><td></td><th>서명</th><td></td><th>일자</th><td></td></tr></table>");
        sb.Append("<p class=noprint style='font-size:12px'>인쇄: Ctrl+P → PDF 로 저장 가능</p></html>");
        return sb.ToString();
    }

    // ─────────────────────────────────────────────────────
    /// <summary>「2025-07」'→ [월 1일, 다음 달 1일). 형식이 잘못되면 null.</summary>
    public static (DateTime From, DateTime To)? MonthRange(string month)
    {
        // "-01" is appended so that "yyyy-MM" parses as the first of the month. A single-digit
        // month such as "2025-7" fails and returns null. The range end is exclusive.
        if (!DateTime.TryParseExact(month + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var first))
            return null;
        return (first, first.AddMonths(1));
    }

    /// <summary>net accounts 출력에서 「잠금 임계값/Lockout threshold」 줄만 뽑는다.</summary>
    public static int? ParseLockout(string text)
    {
        // The first line that mentions the threshold decides the result. Null means no such line
        // was found and leads to 확인필요.
        foreach (var line in text.Split('\n'))
        {
            if (line.Contains("threshold", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("임계값", StringComparison.Ordinal))
            {
                // Digits are searched only after the first colon, when there is one. A matching
                // line with no digits at all, such as "Never", yields 0, which Evaluate rates as
                // no lockout.
                var after = line.IndexOf(':') is var i and >= 0 ? line[(i + 1)..] : line;
                var m = System.Text.RegularExpressions.Regex.Match(after, @"\d+");
                return m.Success
                    ? int.Parse(m.Value, System.Globalization.CultureInfo.InvariantCulture)
                    : 0; // never: 잠금 없음
            }
        }
        return null;
    }

    /// <summary>auditpol 출력에서 「Logon/로그온」 줄에 Success가 있는지 본다.</summary>
    public static bool? ParseAudit(string text)
    {
        // Null only when no line mentions logon. Otherwise a single logon line containing Success
        // is enough, and "Success and Failure" also matches.
        var lines = text.Split('\n').Where(l =>
            l.Contains("Logon", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("로그온", StringComparison.Ordinal)).ToList();
        if (lines.Count == 0) return null;
        return lines.Any(l =>
            l.Contains("Success", StringComparison.OrdinalIgnoreCase) ||
            l.Contains("성공", StringComparison.Ordinal));
    }

    /// <summary>CSV(“일시","조작","대상","결과") → 월 안의 (건수, 실패건수, 백업건수).
    /// 실패는 결과에 실패/오류 가 들어간 줄, 백업은 조작에 「백업」이 있고 「복원 검증」이 아닌 줄.</summary>
    public static (int Total, int Failed, int Backups) CountChanges(string file, Func<DateTime, bool> inMonth)
    {
        var total = 0; var failed = 0; var backups = 0;
        // A read error partway through the file keeps the counts gathered so far instead of
        // resetting them to zero.
        try
        {
            if (!File.Exists(file)) return (0, 0, 0);
            foreach (var line in File.ReadLines(file).Skip(1))
            {
                var fields = System.Text.RegularExpressions.Regex.Matches(line, "\"([^\"]*)\"")
                    .Select(m => m.Groups[1].Value).ToList();
                // Only rows whose second field is exactly "실제" are counted. Fields are taken from
                // double-quoted segments, so a row needs at least four quoted values or it is
                // skipped.
                if (fields.Count < 4 || fields[1] != "실제") continue;
                if (!DateTime.TryParseExact(fields[0], "yyyy-MM-dd HH:mm:ss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var when) || !inMonth(when)) continue;
                total++;
                // A failure takes precedence: a failed backup row counts toward Failed, not
                // Backups. Rows that mention "복원 검증" are never counted as backups.
                if (fields[3].Contains("실패", StringComparison.Ordinal) ||
                    fields[3].Contains("오류", StringComparison.Ordinal)) failed++;
                else if (fields[2].Contains("백업", StringComparison.Ordinal) &&
                         !fields[2].Contains("복원 검증", StringComparison.Ordinal)) backups++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return (total, failed, backups);
    }
}
