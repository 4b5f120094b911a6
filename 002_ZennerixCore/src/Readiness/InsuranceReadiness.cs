namespace Zennerix.Core.Readiness;

/// <summary>
/// 보험회사가 가입 심사에 보는 보안 요건과 이 PC 의 현재 상태를 대조한 <b>참고</b> 판정입니다.
///
/// 한국 보험사·상품에 따라 보안 요건·심사 기준이 다르므로 (일부는 보안 수준을 보고 보험료를
/// 달리 매기기도 합니다), 이 점수는 보험사의 승인·거절·보험료와 무관합니다. 항목별 판정 근거를 함께
/// 보여 주어 스스로 확인하게 합니다. 이 보고서도 Zennerix 서버로 보내지 않습니다 — 고객이 직접
/// 보험사에 제출합니다.
/// </summary>
public static class InsuranceReadiness
{
    public const string Disclaimer =
        "이 보고서는 이 PC 의 설정을 스스로 점검한 참고 자료입니다. 보험사·상품마다 심사 기준이 다르며, 가입 승인이나 보험료를 보장하지 않습니다.";

    // 빌드 번호 → (보안 업데이트 종료일, Enterprise·Education 종료일, 판 이름)
    public static readonly IReadOnlyDictionary<int, (DateTime Home, DateTime Enterprise, string Name)> Lifecycle =
        new Dictionary<int, (DateTime, DateTime, string)>
        {
            // The Home column also applies to Pro and any edition that Enterprise() does not
            // match.
            [19044] = (new(2023, 6, 13), new(2024, 6, 11), "Windows 10 21H2"),
            [19045] = (new(2025, 10, 14), new(2025, 10, 14), "Windows 10 22H2"),
            [22000] = (new(2023, 10, 10), new(2024, 10, 8), "Windows 11 21H2"),
            [22621] = (new(2024, 10, 8), new(2025, 10, 14), "Windows 11 22H2"),
            [22631] = (new(2025, 11, 11), new(2026, 11, 10), "Windows 11 23H2"),
            [26100] = (new(2026, 10, 13), new(2027, 10, 12), "Windows 11 24H2"),
            [26200] = (new(2027, 10, 12), new(2028, 10, 10), "Windows 11 25H2"),
            [26300] = (new(2028, 10, 10), new(2029, 10, 9), "Windows 11 26H2"),
            [28000] = (new(2028, 3, 14), new(2029, 3, 13), "Windows 11 26H1"),
        };

    /// <summary>
    /// This is a case-insensitive substring match on the edition string.
    /// </summary>
    public static bool Enterprise(string edition) =>
        edition.Contains("Enterprise", StringComparison.OrdinalIgnoreCase) ||
        edition.Contains("Education", StringComparison.OrdinalIgnoreCase);

    public static (ReadyLevel Level, string Text) Os(int build, string edition, DateTime nowLocal)
    {
        // 19044 is the lowest build in the table. Unknown builds at or above it are left for the
        // user to check, and builds below it fail.
        if (!Lifecycle.TryGetValue(build, out var v))
        {
            // 이 프로그램이 판별하지 못한 판 — 목록에 없다고 의심하기보다 직접 확인하게 합니다.
            return build >= 19044
                ? (ReadyLevel.확인필요, $"빌드 {build}: 지원 종료일 표에 없음 (최신 판이거나 시험판일 수 있음 — 설정 › Windows 업데이트에서 확인)")
                : (ReadyLevel.미충족, $"빌드 {build}: 지원이 끝난 지 오래된 판");
        }
        var ent = Enterprise(edition);
        // Editions containing Enterprise or Education use the later date. Build 22631 Pro ends
        // 2025-11-11, Enterprise 2026-11-10.
        var end = ent ? v.Enterprise : v.Home;
        // Only dates are compared, so the end date itself gives 0 days, which is still 부분. At 90
        // days it is 부분, at 91 it is 충족.
        var days = (end.Date - nowLocal.Date).TotalDays;
        var editions = ent ? "Enterprise·Education" : "Home·Pro";
        // Builds below 22000 are Windows 10, which gets the extra ESU hint.
        if (days < 0)
            return (ReadyLevel.미충족, $"{v.Name} ({editions}): 보안 업데이트 {end:yyyy-MM-dd} 에 종료" +
                (build < 22000 ? " (Windows 10 은 유료 연장 보안 업데이트 ESU 가입 여부 확인)" : ""));
        if (days <= 90)
            return (ReadyLevel.부분, $"{v.Name} ({editions}): 보안 업데이트 {end:yyyy-MM-dd} 종료까지 {days:0}일");
        return (ReadyLevel.충족, $"{v.Name} ({editions}): 보안 업데이트 {end:yyyy-MM-dd} 까지");
    }

    /// <remarks>
    /// 매기는 기준(결정한 규칙):
    ///  - 충족한 항목 가중치 ÷ 전체 가중치 × 100. <b>부분은 절반으로 센다</b> (0.5).
    ///  - <b>확인필요는 분모에서 빼고</b> 표시합니다 — "모른다"를 실패로 치지도, 성공으로 치지도 않음.
    ///    대신 확인필요 항목이 있으면 점수 옆에 개수를 보여 줍니다.
    ///  - 다른 보안 백신의 실시간 보호가 켜져 있으면 Defender 항목은 충족 취급입니다(다른 항목자리).
    /// </remarks>
    public static List<ReadyItem> Evaluate(ReadinessInputs x)
    {
        var list = new List<ReadyItem>();
        // A 충족 item's to-do is blanked, so passing rows show no action.
        void Add(string id, string title, int w, ReadyLevel lv, string ev, string todo) =>
            list.Add(new ReadyItem(id, title, w, lv, ev, lv == ReadyLevel.충족 ? "" : todo));

        // 1) 랜섬웨어 대비 — 실시간 보호 + 정의 최신. (다른 백신이 보호 중이면 충족 — 이 PC 에 보호가 있다는 사실이 중요)
        ReadyLevel avLevel;
        // When real-time protection is on, a third-party up-to-date flag wins over Defender's
        // signature age. Without that flag, an unknown age or one over 7 days is 부분. Realtime null
        // gives 확인필요.
        if (x.Realtime is true)
            avLevel = x.ThirdPartyUpToDate is true ? ReadyLevel.충족
                : x.ThirdPartyUpToDate is false ? ReadyLevel.부분
                : x.SignatureAgeDays is null or > 7 ? ReadyLevel.부분
                : ReadyLevel.충족;
        else avLevel = x.Realtime is false ? ReadyLevel.미충족 : ReadyLevel.확인필요;
        Add("av", "백신 · 실시간 보호", 15, avLevel,
            x.Realtime is not null
                ? x.ThirdPartyUpToDate is not null
                    ? $"{x.ThirdPartyAvName} 실시간 보호 {(x.Realtime == true ? "켜짐" : "꺼짐")} · 정의 {(x.ThirdPartyUpToDate == true ? "최신" : "오래됨")} (Windows 보안 센터 기준)"
                    : "실시간 보호 " + (x.Realtime == true ? "켜짐" : "꺼짐") + " · 정의 업데이트 " + (x.SignatureAgeDays is { } age ? age + "일 전" : "기록 없음")
                : "백신 상태를 읽지 못함 (타사 백신이면 그 제품에서 확인)",
            "실시간 보호를 켜고 정의를 업데이트하세요 (보안 › 예방 강화)");

        // 2) 보안 패치 — OS 와 프로그램.
        Add("patch", "보안 업데이트 적용", 15,
            x.RebootPendingClear is null && x.UpdateFailures30d is null
                ? ReadyLevel.확인필요
                : x.UpdateFailures30d > 0 || x.RebootPendingClear == false
                    ? ReadyLevel.부분
                    : ReadyLevel.충족,
            $"업데이트 실패(30일) {x.UpdateFailures30d?.ToString() ?? "?"}건 · 재시작 대기 {(x.RebootPendingClear == null ? "?" : x.RebootPendingClear == true ? "없음" : "있음")}",
            "Windows 업데이트를 마치고 재시작하세요 (실패가 반복되면 [오류별 조치 안내])");

        // 3) 지원 중인 OS.
        var (eLevel, eText) = Os(x.OsBuild, x.OsEdition, x.NowLocal);
        Add("eol", "지원 종료 운영체제 아님", 10, eLevel, eText,
            "보안 업데이트가 나오는 Windows 판으로 올리세요 (설정 › Windows 업데이트)");

        // 4) 불필요한 노출 줄이기 — RDP.
        ReadyLevel rdpLevel;
        // RDP with NLA on is at best 부분. NLA false or unknown is treated as off.
        if (x.RdpEnabled is null) rdpLevel = ReadyLevel.확인필요;
        else if (x.RdpEnabled == false) rdpLevel = ReadyLevel.충족;
        else rdpLevel = x.RdpNla == true ? ReadyLevel.부분 : ReadyLevel.미충족;
        Add("rdp", "원격 데스크톱(RDP) 노출 줄이기", 10, rdpLevel,
            x.RdpEnabled is null ? "원격 데스크톱 설정을 읽지 못함"
            : x.RdpEnabled == false ? "원격 데스크톱 꺼짐"
            : "원격 데스크톱 켜짐 · 네트워크 인증(NLA) " + (x.RdpNla == true ? "켜짐" : "꺼짐"),
            "쓰지 않으면 끄고, 쓰면 NLA 를 켜고 인터넷에 직접 열지 마세요 (VPN·다중 인증 뒤로)");

        // 5) 방화벽 — 3개 프로필 전부.
        Add("fw", "방화벽", 5,
            x.FirewallAll is null ? ReadyLevel.확인필요 : x.FirewallAll == true ? ReadyLevel.충족 : ReadyLevel.미충족,
            x.FirewallAll is null ? "방화벽 상태를 읽지 못함" : x.FirewallAll == true ? "3개 프로필 모두 켜짐" : "꺼진 프로필 있음",
            "방화벽 3개 프로필을 모두 켜세요 (보안 › 예방 강화)");

        // 6) 복구 가능 상태 — 정기 백업.
        double? backAge = x.LastFileBackup is { } b ? (x.NowLocal - b).TotalDays : null;
        // Having no backup record is 미충족 rather than 확인필요. Ages up to 7 days are 충족, up to 30 are
        // 부분, so a 10-day-old backup is 부분.
        Add("backup", "정기 백업 (7일 이내)", 10,
            backAge is null ? ReadyLevel.미충족 : backAge <= 7 ? ReadyLevel.충족 : backAge <= 30 ? ReadyLevel.부분 : ReadyLevel.미충족,
            backAge is null ? "파일 백업 기록 없음" : $"마지막 파일 백업 {x.LastFileBackup:yyyy-MM-dd} ({backAge:0}일 전)",
            "백업 드라이브를 등록하고 자동 백업을 켜세요");

        // 6-2) 복구 검증 — 35일 이내에 복원 검증을 통과했는가 (복구 가능 상태는 복원해 봐야 안다).
        var drill = x.LastDrill;
        // NowLocal is converted to UTC before subtracting, so both sides are on the same clock as
        // drill.TimeUtc.
        double? drillAge = drill is null ? null : (x.NowLocal.ToUniversalTime() - drill.TimeUtc).TotalDays;
        // A pass older than 35 days, say 35.5, drops to 부분. A failed drill or no drill is 미충족,
        // never 확인필요, so it always counts against the score.
        var drillLevel = drill is { Passed: true } && drillAge <= 35 ? ReadyLevel.충족
            : drill is { Passed: true } ? ReadyLevel.부분          // 35일이 지났다
            : ReadyLevel.미충족;                                    // 통과한 기록이 없다
        Add("tested", "복원까지 검증된 백업", 15, drillLevel,
            drill is null ? "복원 검증 기록 없음"
            : $"{drill.TimeUtc.ToLocalTime():yyyy-MM-dd} {RestoreDrill.Summary(drill)}",
            "백업 › [복원 검증]을 실행하세요 (서비스가 매달 자동으로 합니다)");

        // 암호화.
        Add("backup-enc", "백업 드라이브 암호화", 5,
            x.BackupDriveEncrypted is null ? ReadyLevel.확인필요 : x.BackupDriveEncrypted == true ? ReadyLevel.충족 : ReadyLevel.부분,
            x.BackupDriveEncrypted is null ? "백업 드라이브가 연결돼 있지 않아 확인 못 함" : x.BackupDriveEncrypted == true ? "BitLocker 로 암호화됨" : "암호화 안 됨",
            "백업 드라이브에 BitLocker To Go 를 켜세요 (복구 키는 따로 보관)");
        // An unencrypted system disk is 미충족, while an unencrypted backup drive above is only 부분.
        Add("disk-enc", "PC 디스크 암호화", 5,
            x.SystemDiskEncrypted is null ? ReadyLevel.확인필요 : x.SystemDiskEncrypted == true ? ReadyLevel.충족 : ReadyLevel.미충족,
            x.SystemDiskEncrypted is null ? "암호화 상태를 읽지 못함" : x.SystemDiskEncrypted == true ? "Windows 드라이브 암호화됨" : "Windows 드라이브 암호화 안 됨",
            "BitLocker(또는 장치 암호화)를 켜고 복구 키를 안전하게 보관하세요");

        // 7) 관리자 권한 제한 — UAC + 일상 작업을 일반 계정으로 하는지는 PC 가 확실히 알 수 없음.
        Add("priv", "관리자 권한 통제 (UAC)", 5,
            x.UacOn is null ? ReadyLevel.확인필요 : x.UacOn == true ? ReadyLevel.부분 : ReadyLevel.미충족,
            x.UacOn is null ? "UAC 상태를 읽지 못함" : x.UacOn == true ? "UAC 켜짐 (관리자 계정 수·전용 관리자 계정 운영은 직접 확인)" : "UAC 꺼짐",
            "UAC 를 켜고, 평소에는 일반 사용자 계정으로 쓰세요");

        // 8) 보안 기록(로깅).
        ReadyLevel logLevel;
        // Full marks need both logging settings plus the monitor running and central management.
        // If only one setting is known, the best result is 부분. If both are unknown, the item is
        // 확인필요 whatever the monitor state.
        if (x.Cmd4688 is true && x.Ps4104 is true) logLevel = x.MonitorRunning && x.ServerManaged ? ReadyLevel.충족 : x.MonitorRunning ? ReadyLevel.부분 : ReadyLevel.미충족;
        else if (x.Cmd4688 is not null || x.Ps4104 is not null) logLevel = x.MonitorRunning ? ReadyLevel.부분 : ReadyLevel.미충족;
        else logLevel = ReadyLevel.확인필요;
        Add("logging", "보안 기록 · 감시", 5, logLevel,
            $"프로세스·명령줄 기록 {Yn(x.Cmd4688)} · PowerShell 기록 {Yn(x.Ps4104)} · Zennerix 감시 {(x.MonitorRunning ? "실행 중" : "멈춤")} · 중앙 관리 {(x.ServerManaged ? "연결됨" : "없음")}",
            "보안 › 예방 강화에서 기록을 켜고, 회사 서버(관리형)에 연결하면 기록을 한곳에서 봅니다");

        // 9) 운영 체계 — 교육 이수 / 사고 대응 계획 / 메일·웹 보안 / 다중 인증(MFA).
        //    여기는 Zennerix 가 PC 에서 확실하게 알 수 없는 항목 — 가중치 0 (점수는 영향 없음).
        //    "확인하지 못했다"를 실패로 치지 않고, 무엇을 확인해야 하는지 문서를 보며 직접 답하게 합니다.
        Add("edr", "EDR(탐지·대응) 제품", 0, ReadyLevel.확인필요,
            "Zennerix 는 Defender 를 보완하는 감시·대응 도구입니다. 보험사가 말하는 EDR 제품에 해당하는지는 보험사 기준을 확인하세요",
            "보험사에 인정 제품 목록을 문의하세요");
        Add("mfa", "다중 인증(MFA): 메일·원격 접속·관리자", 0, ReadyLevel.확인필요,
            "메일·VPN·클라우드 계정 설정이라 PC 에서는 알 수 없음 (Zennerix 콘솔은 OTP 사용)",
            "메일·원격 접속·관리자 계정에 다중 인증을 켜세요");
        Add("ir", "사고 대응 계획 (연습함)", 0, ReadyLevel.확인필요,
            "문서·연습 여부는 PC 에서 알 수 없음",
            "사고 시 연락처·순서를 문서로 정하고 1년에 한 번 연습하세요");
        Add("training", "보안 인식 교육", 0, ReadyLevel.확인필요,
            "교육 이수 여부는 PC 에서 알 수 없음",
            "직원 피싱 대응 교육을 하고 기록을 남기세요");
        Add("mail", "메일·웹 보안", 0, ReadyLevel.확인필요,
            "메일 서비스 설정이라 PC 에서는 알 수 없음",
            "메일 서비스의 스팸·악성 첨부 차단을 켜세요");
        return list;
    }

    private static string Yn(bool? b) => b is null ? "?" : b == true ? "켜짐" : "꺼짐";

    /// <summary>
    /// 확인필요 maps to 0 here, but Score filters it out first, so it is never scored as a failure.
    /// </summary>
    public static double Value(ReadyLevel l) => l switch { ReadyLevel.충족 => 1, ReadyLevel.부분 => 0.5, _ => 0 };

    public static (double? Score, string Basis) Score(IReadOnlyList<ReadyItem> items)
    {
        // Items marked 확인필요 and items with weight 0 are dropped from both numerator and
        // denominator, so an unknown never raises or lowers the score. For example, av 15 충족,
        // patch 15 부분, eol 10 미충족 and fw 5 충족 give 27.5 ÷ 45 × 100 = 61.1.
        var judged = items.Where(i => i.Level != ReadyLevel.확인필요 && i.Weight > 0).ToList();
        // A null score means nothing could be judged. The HTML then prints "-" instead of a
        // number.
        if (judged.Count == 0) return (null, "판정한 항목 없음");
        var total = judged.Sum(i => i.Weight);
        var got = judged.Sum(i => i.Weight * Value(i.Level));
        // The score is rounded to one decimal here and shown that way in the basis text. The big
        // HTML number reformats it with "0", so it shows 61 for 61.1.
        var pct = Math.Round(100.0 * got / total, 1);
        // The excluded count covers every 확인필요 item, including the weight-0 items that never enter
        // the denominator.
        return (pct, $"점수 = {got:0.#} ÷ {total:0} × 100 = {pct:0.0} (충족 1 · 부분 0.5 · 미충족 0, 판정 {judged.Count}개 항목, 직접 확인 {items.Count(i => i.Level == ReadyLevel.확인필요)}개 제외)");
    }

    /// <summary>보험사 제출용 단일 HTML. 고객이 인쇄해서 제출합니다.</summary>
    public static string Html(IReadOnlyList<ReadyItem> items, string pc, string version, DateTime nowLocal)
    {
        // Every text from items, PC name and version goes through HtmlEncode. Labels and enum
        // class names are fixed strings.
        string E(string s) => System.Net.WebUtility.HtmlEncode(s);
        var (score, basis) = Score(items);
        var sb = new System.Text.StringBuilder();
        sb.Append("<!doctype html><html lang=ko><head><meta charset=utf-8><title>사이버보험 준비도 — ").Append(E(pc)).Append("</title>")
          .Append("<style>")
          .Append("body{font-family:'Malgun Gothic',sans-serif;margin:28px;color:#16212c}h1{font-size:22px;margin:0 0 4px}.sub{color:#7a8796}")
          .Append(".score{font-size:40px;font-weight:700;margin:16px 0 4px}.basis{color:#4a5868;font-size:13px}")
          .Append("table{border-collapse:collapse;width:100%;margin-top:16px;font-size:13px}th,td{border-bottom:1px solid #e3e8ee;padding:8px;text-align:left;vertical-align:top}th{background:#f7f9fb}")
          .Append(".충족{color:#16935a;font-weight:700}.부분{color:#b86e00;font-weight:700}.미충족{color:#c62f26;font-weight:700}.확인필요{color:#7a8796;font-weight:700}")
          .Append(".note{background:#fff3df;padding:10px 14px;border-radius:8px;margin-top:18px;font-size:13px}</style></head><body>")
          .Append("<h1>사이버보험 준비도 (자기 점검)</h1>")
          .Append($"<div class=sub>PC {E(pc)} · {nowLocal:yyyy-MM-dd HH:mm} · Zennerix {E(version)}</div>")
          .Append($"<div class=score>{(score is { } s ? s.ToString("0") : "-")}<span style=font-size:18px> / 100</span></div><div class=basis>{E(basis)}</div>");
        sb.Append("<table><tr><th>항목</th><th>판정</th><th>이 PC 에서 본 근거</th><th>할 일</th></tr>");
        // Rows are ordered by the numeric order of ReadyLevel members. The enum name is also
        // written as the cell's CSS class, so renaming a member breaks the colour rules in the
        // stylesheet.
        foreach (var it in items.Where(i => i.Weight > 0).OrderBy(i => i.Level))
            sb.Append("<tr>").Append($"<td>{E(it.Title)}<br><span class=sub>가중치 {it.Weight}</span></td>")
              .Append($"<td class={it.Level}>{Label(it.Level)}</td>")
              .Append($"<td>{E(it.Evidence)}</td><td>{E(it.Todo)}</td>").Append("</tr>");
        sb.Append("</table><h2 style=font-size:16px;margin-top:22px>직접 확인할 항목 (PC 에서 알 수 없음)</h2><table><tr><th>항목</th><th>설명</th><th>할 일</th></tr>");
        // Weight-0 items are listed without a verdict in their own table.
        foreach (var it in items.Where(i => i.Weight == 0))
            sb.Append("<tr>").Append($"<td>{E(it.Title)}</td><td>{E(it.Evidence)}</td><td>{E(it.Todo)}</td>").Append("</tr>");
        sb.Append("</table>").Append($"<div class=note>{E(Disclaimer)} 가중치는 가정입니다.</div></body></html>");
        return sb.ToString();
    }

    public static string Label(ReadyLevel l) => l switch { ReadyLevel.충족 => "충족", ReadyLevel.부분 => "부분", ReadyLevel.미충족 => "미충족", _ => "확인 필요" };
}
