using Zennerix.Core.Planning;
using Zennerix.Core.Results;

namespace Zennerix.Core.Knowledge;

/// <summary>
///     Troubleshooting knowledge base.
///     Where an entry is based on Microsoft's published guidance, its sources are listed in
///     <c>Sources</c>. Where an entry follows Zennerix rule logic (ordering, thresholds,
///     "benign" classifications), this is marked in <c>Basis</c>.
/// </summary>
public static class KnowledgeBase
{
    /// <summary>
    /// This is the basis text for entries not backed by an official document, and Render prints it
    /// after "근거:". Entries that cite sources, and the autofix and server-rule entries, pass their
    /// own basis string instead.
    /// </summary>
    private const string ZennerixBasis = "Zennerix 일반 조치 (이 항목에 맞는 Microsoft 공식 문서를 찾지 못해 일반적인 순서로 정리함)";

    /// <summary>
    /// The id match is case-insensitive and the result is null for an unknown id. Each call scans
    /// All linearly.
    /// </summary>
    public static KbEntry? Get(string id) =>
        All.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));

    // ---------------- lookup (detection key -> entry) ----------------

    /// <summary>Entries attached to an alert title (prefix-matched, alert text may carry counts and paths).</summary>
    public static IEnumerable<KbEntry> ForAlert(string title)
    {
        var t = title.Trim();
        // Only the incoming title is trimmed. Alert keys are compared as ordinal, case-sensitive
        // prefixes, so a title that continues after a key still matches, but one with different
        // leading wording does not. One title can return several entries, and a null title throws
        // on Trim.
        return All.Where(e => e.Alerts.Any(a => t.StartsWith(a, StringComparison.Ordinal)));
    }

    /// <summary>Entries attached to a check item (detection uses the same Area/Item strings).</summary>
    public static IEnumerable<KbEntry> ForCheck(string area, string item)
    {
        var key = area + "|" + item;
        // Any stops at an entry's first matching pattern, so each entry is returned at most once
        // per key. A key can still return several entries, as disk status items reach both
        // disk-errors and disk-wear.
        return All.Where(e => e.Checks.Any(p => Wildcard(p, key)));
    }

    /// <summary>Entries attached to an event-log key ("Provider:Id").</summary>
    public static IEnumerable<KbEntry> ForEvent(string provider, int id)
    {
        var key = $"{provider}:{id}";
        // Event keys compare case-insensitively, unlike alerts and checks. Several entries can
        // list the same key. Kernel-Power:41 returns both unexpected-shutdown and bsod, and disk:7
        // or disk:153 return both disk-errors and backup-drive.
        return All.Where(e => e.Events.Any(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    ///     Distinct entries for a latest-report result set, each with the results it explains:
    ///     "지금 보고서에 나온 항목" 에 대한 정답.
    ///     Benign catchall entries (평가·관측 항목) are included — those are findings a non-expert
    ///     reads, and they always carry their own wording.
    /// </summary>
    public static IReadOnlyList<(KbEntry Entry, List<CheckResult> Results)> ForResults(
        IEnumerable<CheckResult> results)
    {
        var map = new List<(KbEntry Entry, List<CheckResult> Results)>();
        // Only results that StatusText.IsIssue accepts are mapped. OrderBy is stable and ascending
        // on Status, so the lowest Status value decides which entries come first, and equal
        // statuses keep their input order. A result matching several entries is added to each of
        // them. A "디스크|디스크 상태 (...)" item, for example, lands under both disk-errors and
        // disk-wear.
        foreach (var r in results.Where(r => StatusText.IsIssue(r.Status)).OrderBy(r => r.Status))
            foreach (var e in ForCheck(r.Area, r.Item))
            {
                // A list searched with FindIndex keeps entries in the order their first result was
                // seen, which a dictionary would not promise. The lookup is linear per match. Ids
                // are compared ordinally here, unlike the case-insensitive Get.
                var i = map.FindIndex(m => m.Entry.Id == e.Id);
                if (i < 0)
                    map.Add((e, [r]));
                else
                    map[i].Results.Add(r);
            }

        // Empty input, or input with no issues, yields an empty list.
        return map;
    }

    // ---------------- free-text search ----------------

    /// <summary>Case-insensitive search: every word must occur in the id, title, summary, alerts, checks, events or causes of an entry.</summary>
    public static IEnumerable<KbEntry> Search(string text)
    {
        // Words are split only on the space character, so text separated by tabs or other
        // whitespace stays one word. A blank or all-space query returns every entry unfiltered.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0) return All;
        return All.Where(e =>
        {
            // Joining with a space keeps a word from matching across two fields, since no word
            // contains a space. Steps, Escalate, Basis and Sources are left out, so a word that
            // appears only there finds nothing. The text is rebuilt for every entry on each call.
            var hay = string.Join(" ", new[] { e.Id, e.Title, e.Summary }
                .Concat(e.Alerts).Concat(e.Checks).Concat(e.Events).Concat(e.Causes));
            // Every word must match, each as a plain substring in any order. "디스크 오류" therefore
            // also finds entries where the two words sit in different fields.
            return words.All(w => hay.Contains(w, StringComparison.OrdinalIgnoreCase));
        });
    }

    // ---------------- rendering ----------------

    /// <summary>The Korean entry rendered as report lines (shared by Explain mode and the report view).</summary>
    public static IEnumerable<string> Render(KbEntry e)
    {
        // Benign entries get a "mostly ignorable" marker after the title. The bracketed id is the
        // same string Get accepts.
        yield return $"■ {e.Title}{(e.Benign ? "  (대부분 무시해도 됨)" : "")}   [{e.Id}]";
        yield return "  " + e.Summary;
        // An entry with no causes still prints the label with nothing after it.
        yield return "  흔한 원인: " + string.Join(" · ", e.Causes);
        yield return "  조치 순서:";
        for (var i = 0; i < e.Steps.Length; i++)
        {
            var s = e.Steps[i];
            // 초보도 바로 실행할 수 있도록, 해당 단계가 Zennerix 수정과 연결돼 있으면 한 줄로 표시.
            var fix = s.Fix is { } k && FixCatalog.All.TryGetValue(k, out var act) ? $"  → Zennerix 수정 '{act.Title}' (fix {k})" : "";
            // Steps are numbered from 1 in array order, which is the order the user should try
            // them. A step whose fix key is missing from FixCatalog prints without the fix suffix
            // rather than failing.
            yield return $"   {i + 1}. {s.Text}{fix}";
        }
        // Escalate and Basis are always printed. An entry with no sources prints nothing below the
        // 근거 line.
        yield return "  더 할 일: " + e.Escalate;
        yield return "  근거: " + e.Basis;
        foreach (var s in e.Sources)
            yield return "   - " + s.Title + ": " + s.Url;
    }

    // ---------------- helpers ----------------

    /// <summary>New-style patterns use '*' as the value placeholder: "디스크|디스크 * 오류 기록 (30일)" matches "디스크|디스크 1 오류 기록 (30일)".</summary>
    public static bool Wildcard(string pattern, string text)
    {
        // Only the first '*' is a placeholder. Any later '*' ends up in post and must appear
        // literally at the end of the text. All matching is ordinal, so case must agree exactly.
        var star = pattern.IndexOf('*', StringComparison.Ordinal);
        // Without a star the pattern must equal the whole key, so a plain pattern never matches an
        // item that carries extra text.
        if (star < 0) return string.Equals(pattern, text, StringComparison.Ordinal);
        var pre = pattern[..star];
        var post = pattern[(star + 1)..];
        // The length check stops the prefix and suffix from sharing characters. "ab*ba" against
        // "aba" passes both StartsWith and EndsWith but fails here, because 3 < 2 + 2. The star
        // may also match nothing, yet "디스크|디스크 * 오류 기록 (30일)" does not match "디스크|디스크 오류 기록
        // (30일)". The pattern needs a space on each side of the star, one character more than that
        // text has. That is why the starless form is listed as its own pattern.
        return text.Length >= pre.Length + post.Length &&
               text.StartsWith(pre, StringComparison.Ordinal) &&
               text.EndsWith(post, StringComparison.Ordinal);
    }

    // ---------------- sources ----------------

    private static readonly KbSource Ev41 = new("Event ID 41 고급 문제 해결 (Microsoft)",
        "https://learn.microsoft.com/troubleshoot/windows-client/performance/event-id-41-restart");

    private static readonly KbSource StopErr = new("Stop 오류(블루스크린) 문제 해결 지침 (Microsoft)",
        "https://learn.microsoft.com/troubleshoot/windows-server/performance/troubleshoot-stop-errors-guidance");

    private static readonly KbSource StopBasic = new("Windows 예기치 않은 재시작·중지 코드 문제 해결 (Microsoft 지원)",
        "https://support.microsoft.com/help/17075");

    /// <summary>
    /// Source objects are shared between entries. DiskErr is cited by both disk-errors and
    /// backup-drive, and Sfc by both update-fail and system-files, so editing one changes every
    /// entry that lists it.
    /// </summary>
    private static readonly KbSource DiskErr = new("데이터 손상·디스크 오류 문제 해결 (Microsoft)",
        "https://learn.microsoft.com/troubleshoot/windows-server/backup-and-storage/troubleshoot-data-corruption-and-disk-errors");

    private static readonly KbSource Ev153 = new("Event 153 해석 (Microsoft ntdebugging)",
        "https://learn.microsoft.com/archive/blogs/ntdebugging/interpreting-event-153-errors");

    private static readonly KbSource Chkdsk = new("chkdsk 명령 (Microsoft)",
        "https://learn.microsoft.com/windows-server/administration/windows-commands/chkdsk");

    private static readonly KbSource Sfc = new("시스템 파일 검사기(SFC)·DISM으로 시스템 파일 복구 (Microsoft 지원)",
        "https://support.microsoft.com/help/929833");

    private static readonly KbSource WuTrouble = new("Windows 업데이트 문제 해결 (Microsoft 지원)",
        "https://support.microsoft.com/kb/883825");

    private static readonly KbSource WuReset = new("Windows Update 구성요소 초기화 (Microsoft)",
        "https://learn.microsoft.com/windows/deployment/update/windows-update-resources");

    private static readonly KbSource Whea = new("WHEA 하드웨어 오류 이벤트 (Microsoft)",
        "https://learn.microsoft.com/windows-hardware/drivers/whea/whea-hardware-error-events");

    private static readonly KbSource Tdr = new("Event 4101 디스플레이 드라이버 시간 초과 감지·복구 (Microsoft)",
        "https://technet.microsoft.com/cc756372(v=ws.10)");

    /// <summary>
    /// Every source must stay declared above All. Static field initializers run in textual order,
    /// so a source declared below All would still be null when the entries are built, and Render
    /// would then throw on s.Title. ZennerixBasis is a const, so it has no such constraint.
    /// </summary>
    private static readonly KbSource Dcom = new("DCOM 접근 시 이벤트 10016 기록 (Microsoft)",
        "https://learn.microsoft.com/ko-kr/troubleshoot/windows-client/application-management/event-10016-logged-when-accessing-dcom");

    /// <summary>Known entries. Order within an entry is the order a user should try causes/steps in.</summary>
    public static readonly IReadOnlyList<KbEntry> All =
    [
        // ---------------- 알림 (Red 원인) ----------------
        new("unexpected-shutdown",
            "비정상 종료 (Kernel-Power 41)",
            "Windows가 정상 종료 절차 없이 다시 켜졌다는 기록입니다. 그 자체로는 원인을 알려 주지 않습니다.",
            ["비정상 종료"],
            ["오류|비정상 종료 (30일)"],
            ["Microsoft-Windows-Kernel-Power:41", "EventLog:6008"],
            [
                "전원 끊김(정전·멀티탭·배터리 방전)",
                "전원 버튼을 길게 눌러 강제로 끔",
                "PC가 멈춰서(응답 없음) 껐음",
                "블루스크린 뒤 자동 재시작"
            ],
            [
                new("이벤트 41의 BugcheckCode를 봅니다. 0이 아니면 블루스크린이 원인이므로 '블루스크린' 항목을 따릅니다."),
                new("PowerButtonTimestamp가 0이 아니면 전원 버튼으로 강제로 끈 것입니다. 사용자가 끈 이유(멈춤 등)를 확인합니다."),
                new("둘 다 0이면 전원 문제부터 봅니다: 전원선·멀티탭·UPS, 노트북은 배터리·충전기."),
                new("반복되면 '자동으로 다시 시작' 옵션을 꺼서 다음에 중지 코드가 화면에 남게 합니다 (시스템 속성 > 고급 > 시작 및 복구)."),
                new("드라이버·BIOS를 최신으로 하고, 메모리 진단을 합니다 (복구 > 메모리 진단)."),
                new("시스템 파일을 복구합니다.", FixKey.SystemRepair)
            ],
            "일주일에 2번 이상 반복되거나 전원·드라이버 조치 후에도 계속되면 하드웨어(전원 공급 장치·메인보드) 점검을 맡깁니다.",
            [Ev41],
            "Microsoft Event ID 41 문서"),

        new("bsod",
            "블루스크린 (중지 오류)",
            "Windows가 안전하게 계속할 수 없어 멈추고 다시 시작한 것입니다. 하드웨어·드라이버·소프트웨어가 원인일 수 있습니다.",
            ["블루스크린 발생"],
            ["오류|블루스크린 (30일)"],
            ["Microsoft-Windows-WER-SystemErrorReporting:1001", "Microsoft-Windows-Kernel-Power:41"],
            ["새로 설치·업데이트한 드라이버", "새로 단 하드웨어", "메모리·디스크 불량", "호환되지 않는 보안·시스템 프로그램"],
            [
                new("중지 코드(예: 0x0000001E)와 화면에 나온 드라이버 이름을 기록합니다. 같은 코드가 반복되는지 봅니다."),
                new("블루스크린 직전에 새로 단 하드웨어나 설치한 드라이버·프로그램이 있으면 빼거나 제거하고 다시 시작합니다."),
                new("Windows 업데이트와 장치 드라이버를 최신으로 합니다."),
                new("시스템 파일을 복구합니다 (DISM 다음 SFC).", FixKey.SystemRepair),
                new("메모리 진단과 디스크 검사를 합니다.", FixKey.DiskScan),
                new("악성코드 검사를 합니다.", FixKey.DefenderScan)
            ],
            "같은 중지 코드가 계속되거나 메모리 진단에서 오류가 나오면 덤프 파일(C:\\Windows\\Minidump)을 가지고 전문 지원을 받습니다.",
            [StopErr, StopBasic],
            "Microsoft 중지 오류 문서"),

        new("disk-errors",
            "디스크 오류 (읽기·쓰기 실패, 재시도)",
            "저장 장치가 요청에 응답하지 못했거나 오류를 냈다는 기록입니다. 데이터 손실로 이어질 수 있어 백업이 먼저입니다.",
            ["디스크 오류", "디스크 상태 이상", "디스크 읽기 오류 증가"],
            ["디스크|디스크 오류 기록 (30일)", "디스크|디스크 * 오류 기록 (30일)", "디스크|*: 오류 기록 (30일)", "디스크|디스크 상태 (*)"],
            ["disk:7", "disk:51", "disk:153", "disk:129", "Ntfs:55", "Ntfs:140"],
            ["디스크 표면·플래시 셀 손상", "케이블·포트·전원 접촉 불량", "저장 장치 과부하로 시간 초과 (153)", "파일 시스템 구조 손상 (Ntfs 55)"],
            [
                new("지금 바로 중요한 파일을 백업합니다 (백업 > 지금 백업). 디스크가 더 나빠지기 전에 하는 것이 가장 중요합니다."),
                new("외장·보조 디스크라면 케이블과 USB 포트를 바꿔 꽂아 봅니다."),
                new("디스크 온라인 검사를 합니다 (chkdsk /scan, PC를 끄지 않고 검사).", FixKey.DiskScan),
                new("검사에서 오류가 고쳐지지 않으면 재부팅 때 검사(chkdsk /f)를 예약합니다."),
                new("디스크 상태(SMART)가 '이상'이거나 오류가 계속 늘면 디스크 교체를 준비합니다.")
            ],
            "같은 디스크에서 오류가 1주일 넘게 계속 늘거나 디스크 상태가 '이상'이면 교체합니다. 교체 전까지 백업을 매일 합니다.",
            [DiskErr, Ev153, Chkdsk],
            "Microsoft 디스크 오류·chkdsk 문서"),

        new("backup-drive",
            "백업 드라이브 오류·연결 문제",
            "백업용 외장 드라이브에서 오류가 났거나 갑자기 분리됐다는 기록입니다. PC 본체 디스크 문제는 아닙니다.",
            ["백업 드라이브 연결 문제"],
            ["디스크|백업 드라이브 오류 기록 (30일)"],
            ["disk:157", "disk:7", "disk:153"],
            ["백업 중 케이블을 뽑음", "USB 허브·포트 전원 부족", "외장 드라이브 노후"],
            [
                new("백업 중에는 드라이브를 뽑지 않습니다. 뽑을 때는 '하드웨어 안전하게 제거'를 씁니다."),
                new("USB 허브 대신 PC 본체 포트에 직접 꽂고, 다른 케이블로 바꿔 봅니다."),
                new("백업 상태를 확인하고 백업을 다시 해 봅니다 (백업 > 백업 상태)."),
                new("다시 해도 오류가 나면 백업 드라이브를 새것으로 바꿉니다.")
            ],
            "새 케이블·포트로도 오류가 반복되면 그 드라이브를 백업에 더 쓰지 않습니다.",
            [DiskErr],
            "Microsoft 디스크 오류 문서 (Event 157 = 디스크가 갑자기 제거됨)"),

        new("gone-disk",
            "지금은 없는 디스크의 기록",
            "예전에 연결했다가 지금은 없는 디스크(USB 메모리·임시 디스크)의 오류 기록입니다.",
            ["디스크 기록 (지금은 없는 디스크)"],
            ["디스크|지금 없는 디스크의 기록 (30일)"],
            [],
            ["뽑아 둔 USB 메모리·외장 디스크", "읽기 실패한 메모리 카드"],
            [
                new("일부러 뺀 디스크라면 조치가 필요 없습니다. 기록은 30일이 지나면 점검에서 빠집니다."),
                new("그 디스크를 다시 쓸 계획이면 연결한 뒤 '지금 점검'으로 오류가 또 생기는지 봅니다.")
            ],
            "없음 (현재 PC 디스크에는 영향이 없습니다).",
            [],
            ZennerixBasis, true),

        new("disk-wear",
            "디스크 과열·수명 소모",
            "디스크 온도가 높거나 SSD 수명 지표가 많이 소모됐습니다.",
            ["디스크 과열", "디스크 수명 소모"],
            ["디스크|디스크 상태 (*)"],
            [],
            ["통풍구 막힘·먼지", "오래 사용한 SSD", "큰 파일을 계속 쓰는 프로그램"],
            [
                new("중요한 파일을 백업합니다."),
                new("PC 통풍구 먼지를 청소하고 벽에서 띄워 둡니다."),
                new("수명이 80% 넘게 소모됐으면 교체 일정을 잡습니다 (Zennerix 판정 기준 80%).")
            ],
            "과열이 계속되면 냉각 점검, 수명 소모가 90% 이상이면 교체합니다.",
            [],
            ZennerixBasis),

        new("low-space",
            "저장 공간 부족",
            "Windows 디스크의 남은 공간이 적습니다 (Zennerix 기준: 20% 미만 주의, 10% 미만 위험). 업데이트 실패·느려짐의 흔한 원인입니다.",
            ["저장 공간 부족"],
            ["디스크|정리 가능한 파일", "디스크|사용자 폴더 용량", "디스크|* 드라이브 용량"],
            [],
            ["임시 파일·업데이트 캐시", "다운로드·바탕화면 폴더에 쌓인 파일", "큰 프로그램·게임"],
            [
                new("빠른 정리를 합니다 (임시 파일·업데이트 캐시).", FixKey.Cleanup),
                new("다운로드·바탕화면의 큰 파일을 외장 드라이브로 옮기거나 지웁니다."),
                new("설정 > 시스템 > 저장소에서 '저장 공간 센스'를 켭니다."),
                new("쓰지 않는 프로그램을 제거합니다.")
            ],
            "정리 후에도 10% 미만이면 디스크 증설·교체를 검토합니다.",
            [],
            ZennerixBasis),

        new("high-load",
            "CPU·메모리·디스크 과부하",
            "CPU·메모리·디스크 사용률이 오래 높게 유지됐습니다 (Zennerix 기준: CPU·디스크 80%, 메모리 80/90%).",
            ["CPU 과부하", "디스크 과부하", "메모리 부족"],
            ["성능|메모리 사용률", "성능|CPU 사용률 (현재)", "성능|디스크 사용률 (현재)", "성능|설치된 메모리"],
            [],
            ["특정 프로그램이 자원을 많이 씀", "시작 프로그램이 많음", "설치 메모리가 적음 (8GB 미만)", "악성코드"],
            [
                new("점검 보고서의 'CPU·메모리 상위 5개'에서 원인 프로그램을 확인하고, 필요 없으면 닫습니다."),
                new("오래 켜 두었으면 재부팅합니다.", FixKey.Restart),
                new("시작 프로그램을 줄입니다 (작업 관리자 > 시작 앱)."),
                new("악성코드 검사를 합니다.", FixKey.DefenderScan)
            ],
            "업무 프로그램만으로도 계속 높으면 메모리 증설이나 PC 교체를 검토합니다.",
            [],
            ZennerixBasis),

        // ---------------- 보안 ----------------
        new("antivirus-many",
            "백신 여러 개 동시 켜짐",
            "알약·V3 같은 백신 두 개 이상이 동시에 실시간 감시를 하고 있습니다. 서로 검사하며 느려지거나 충돌할 수 있습니다.",
            ["백신 여러 개"],
            ["보안|백신 여러 개"],
            [],
            ["새 백신을 설치하면서 예전 백신을 지우지 않음", "은행·관공서 사이트가 백신을 함께 설치함"],
            [
                new("쓸 백신 하나를 정합니다 (회사 지정 백신이 있으면 그것)."),
                new("나머지는 설정 > 앱 > 설치된 앱에서 제거하거나, 그 프로그램에서 실시간 감시를 끕니다."),
                new("Zennerix 로 다시 점검해 '백신 여러 개' 경고가 없어졌는지 확인합니다.")
            ],
            "제거가 안 되면 그 백신 제조사의 제거 도구를 받아 씁니다.",
            [],
            ZennerixBasis),

        new("antivirus-off",
            "백신 꺼짐·정의 오래됨",
            "Microsoft Defender 실시간 보호가 꺼졌거나 백신 정의가 오래됐습니다.",
            ["백신 꺼짐"],
            ["보안|Defender 실시간 보호", "보안|백신", "보안|백신 정의 업데이트", "보안|마지막 빠른 검사"],
            [],
            ["다른 백신 설치 후 제거", "사용자가 임시로 끔", "업데이트 실패", "악성코드가 끔"],
            [
                new("알약·V3 같은 백신을 쓰면 그 프로그램을 열어 실시간 감시를 켜고 업데이트를 실행합니다 (0.31.5: Zennerix 가 Windows 보안 센터 기준으로 판정)."),
                new("Windows 보안 > 바이러스 및 위협 방지에서 실시간 보호를 켭니다."),
                new("Defender 정의를 업데이트하고 빠른 검사를 합니다.", FixKey.DefenderScan),
                new("누가 왜 껐는지 확인합니다. 아무도 끄지 않았다면 악성코드 탐지 항목을 따릅니다.")
            ],
            "켜도 다시 꺼지면 악성코드 감염을 의심하고 전문 지원을 받습니다.",
            [],
            ZennerixBasis),

        new("malware",
            "악성코드 탐지",
            "Microsoft Defender가 위협을 찾았습니다. 대부분 자동으로 격리됩니다.",
            ["악성코드 탐지"],
            [],
            ["Microsoft-Windows-Windows Defender:1116", "Microsoft-Windows-Windows Defender:1117"],
            ["메일 첨부·다운로드 파일", "USB 메모리", "불법 프로그램"],
            [
                new("Windows 보안 > 보호 기록에서 격리됐는지 확인합니다."),
                new("정의를 업데이트하고 다시 검사합니다.", FixKey.DefenderScan),
                new("어디서 받은 파일인지 확인하고, 같은 경로로 다른 PC에 퍼지지 않게 알립니다."),
                new("계정 정보가 노출됐을 수 있으면 다른 PC에서 비밀번호를 바꿉니다.")
            ],
            "격리에 실패했거나 같은 위협이 반복되면 PC를 네트워크에서 분리하고 전문 지원을 받습니다.",
            [],
            ZennerixBasis),

        new("firewall-off",
            "Windows 방화벽 꺼짐",
            "Windows 방화벽이 하나 이상의 네트워크 프로필에서 꺼져 있습니다.",
            [],
            ["보안|Windows 방화벽"],
            [],
            ["프로그램 설치 때 끔", "다른 보안 프로그램이 대신함"],
            [
                new("다른 방화벽 제품을 쓰는지 확인합니다. 아니면 Windows 방화벽을 켭니다.", FixKey.FirewallOn),
                new("특정 프로그램 때문에 껐다면 방화벽을 켠 채 그 프로그램만 허용합니다.")
            ],
            "업무 프로그램이 방화벽 때문에 안 되면 IT 담당자와 허용 규칙을 정합니다.",
            [],
            ZennerixBasis),

        // ---------------- 업데이트 ----------------
        new("update-fail",
            "Windows 업데이트 설치 실패",
            "Windows 업데이트가 반복해서 설치되지 않았습니다.",
            ["업데이트 설치 실패"],
            ["업데이트|업데이트 실패 (30일)"],
            ["Microsoft-Windows-WindowsUpdateClient:20"],
            ["디스크 공간 부족 (예: 0x800f0922)", "업데이트 캐시 손상 (예: 0x8007000d)", "시스템 파일 손상", "재부팅 대기 중"],
            [
                new("재부팅한 뒤 다시 업데이트합니다.", FixKey.Restart),
                new("저장 공간을 확보합니다.", FixKey.Cleanup),
                new("설정 > 시스템 > 문제 해결 > 기타 문제 해결사에서 Windows 업데이트 문제 해결사를 실행합니다."),
                new("Windows 업데이트 구성요소를 초기화합니다.", FixKey.ResetWU),
                new("시스템 파일을 복구합니다 (DISM 다음 SFC).", FixKey.SystemRepair)
            ],
            "위 순서 후에도 같은 오류 코드가 나오면 오류 코드를 기록해 Microsoft 지원 문서에서 찾거나 전문 지원을 받습니다.",
            [WuTrouble, WuReset, Sfc],
            "Microsoft Windows 업데이트 문제 해결 문서"),

        new("reboot-pending",
            "재부팅 대기·오래 켜 둠",
            "업데이트 적용을 위해 재부팅이 필요하거나 PC를 오래 다시 시작하지 않았습니다 (Zennerix 기준 7일).",
            [],
            ["업데이트|재부팅 대기", "시스템|재부팅 후 경과 시간"],
            [],
            ["업데이트 후 재부팅을 미룸", "절전·최대 절전만 사용"],
            [new("작업을 저장하고 재부팅합니다.", FixKey.Restart)],
            "없음.",
            [],
            ZennerixBasis),

        // ---------------- 시스템 ----------------
        new("system-files",
            "시스템 파일·구성요소 손상",
            "Windows 구성요소 저장소나 시스템 파일에 문제가 있거나, 시스템 오류가 많이 쌓였습니다.",
            [],
            ["시스템|Windows 구성요소", "오류|안정성 지수"],
            [],
            ["업데이트 중 전원 끊김", "디스크 오류", "강제 종료"],
            [
                new("복원 지점을 만듭니다.", FixKey.RestorePoint),
                new("DISM으로 구성요소를 복구한 다음 SFC로 시스템 파일을 검사합니다 (Microsoft 권장 순서).", FixKey.SystemRepair),
                new("SFC가 '일부를 고치지 못함'이라고 하면 CBS.log를 확인합니다."),
                new("디스크 오류 기록도 있으면 '디스크 오류' 항목을 먼저 따릅니다.")
            ],
            "복구 후에도 오류가 계속되면 '이 PC 초기화(파일 유지)' 또는 Windows 재설치를 검토합니다 (백업 먼저).",
            [Sfc],
            "Microsoft SFC·DISM 문서"),

        new("hardware-error",
            "치명적 하드웨어 오류 (WHEA)",
            "CPU·메모리·PCIe 장치 등이 하드웨어 오류를 보고했습니다. 소프트웨어로 고치기 어려운 경우가 많습니다.",
            ["치명적 하드웨어 오류", "하드웨어 오류 반복"],
            ["하드웨어|하드웨어 오류 기록 (30일)"],
            [
                "Microsoft-Windows-WHEA-Logger:1", "Microsoft-Windows-WHEA-Logger:18",
                "Microsoft-Windows-WHEA-Logger:19", "Microsoft-Windows-WHEA-Logger:17"
            ],
            ["CPU·메모리 오버클럭(XMP 포함)", "과열", "메모리·메인보드·장치 불량", "오래된 BIOS"],
            [
                new("이벤트 내용의 '보고한 구성요소'(Processor Core, Memory, PCI Express 등)를 기록합니다."),
                new("오버클럭·XMP를 썼다면 BIOS에서 기본값으로 되돌립니다."),
                new("통풍·온도를 확인하고 BIOS·칩셋 드라이버를 제조사 최신으로 합니다."),
                new("메모리 진단을 합니다 (복구 > 메모리 진단)."),
                new("중요한 파일을 백업합니다.")
            ],
            "치명적(fatal) 오류가 반복되면 제조사 A/S로 부품 점검을 받습니다.",
            [Whea],
            "Microsoft WHEA 문서 (이벤트가 시스템 로그에 기록되는 방식) + Zennerix 일반 조치"),

        new("display-tdr",
            "그래픽 드라이버 응답 없음 후 복구 (Display 4101)",
            "그래픽 장치가 정해진 시간(기본 2초) 안에 응답하지 않아 Windows가 드라이버를 다시 시작했습니다. 화면이 잠깐 깜박입니다.",
            [],
            ["장치|그래픽 드라이버 멈춤 (30일)"],
            ["Display:4101"],
            ["그래픽 드라이버 문제", "무거운 그래픽 작업", "그래픽 카드 과열·불량"],
            [
                new("가끔이면 조치가 필요 없습니다 (Microsoft: 정보 목적 이벤트)."),
                new("자주 생기면 Windows 업데이트나 제조사에서 새 그래픽 드라이버를 설치합니다.")
            ],
            "드라이버를 바꿔도 자주 생기거나 블루스크린(0x116)까지 가면 그래픽 장치 점검을 받습니다.",
            [Tdr],
            "Microsoft Event 4101 문서",
            true),

        new("dcom-10016",
            "DCOM 10016 오류",
            "Windows 구성요소가 권한 없이 DCOM에 접근할 때 기록되며, Microsoft는 의도된 동작이라고 설명합니다.",
            [],
            [],
            ["Microsoft-Windows-DistributedCOM:10016"],
            ["Windows 구성요소의 의도된 동작"],
            [
                new("조치하지 않습니다. 레지스트리 권한을 바꾸면 오히려 문제가 생길 수 있습니다.")
            ],
            "없음.",
            [Dcom],
            "Microsoft 이벤트 10016 문서", true),

        new("app-crash",
            "프로그램 반복 충돌",
            "같은 프로그램이 짧은 기간에 여러 번 비정상 종료했습니다.",
            ["프로그램 반복 충돌"],
            [],
            ["Application Error:1000", "Windows Error Reporting:1001"],
            ["프로그램 버그·오래된 버전", "추가 기능(플러그인) 충돌", "시스템 파일 손상"],
            [
                new("그 프로그램을 최신 버전으로 업데이트합니다 (자산·업데이트 > 앱 업데이트)."),
                new("추가 기능을 끄고 실행해 봅니다. 안 되면 다시 설치합니다."),
                new("여러 프로그램이 함께 충돌하면 시스템 파일을 복구합니다.", FixKey.SystemRepair)
            ],
            "업무 프로그램이면 제조사 지원에 충돌 시각과 오류 내용을 보냅니다.",
            [],
            ZennerixBasis),

        new("network-down",
            "인터넷 연결 끊김",
            "인터넷 연결 확인이 연속으로 실패했습니다.",
            ["인터넷 연결 끊김"],
            ["네트워크|인터넷 연결"],
            [],
            ["공유기·모뎀 문제", "랜선·Wi-Fi 신호", "네트워크 설정 꼬임", "통신사 장애"],
            [
                new("다른 PC·휴대폰도 안 되면 공유기·모뎀 전원을 껐다 켭니다 (PC 문제 아님)."),
                new("이 PC만 안 되면 랜선을 다시 꽂거나 Wi-Fi를 다시 연결합니다."),
                new("설정 > 네트워크 > 고급 네트워크 설정 > 네트워크 문제 해결사를 실행합니다."),
                new("그래도 안 되면 네트워크를 초기화합니다 (Wi-Fi 비밀번호 다시 입력 필요).", FixKey.ResetNetwork)
            ],
            "여러 PC가 함께 끊기면 통신사·공유기 관리자에게 연락합니다.",
            [],
            ZennerixBasis),

        new("service-stopped",
            "핵심 서비스 멈춤",
            "Windows 핵심 서비스(업데이트·보안·이벤트 로그 등)가 예기치 않게 멈췄습니다.",
            ["핵심 서비스 멈춤"],
            [],
            ["Service Control Manager:7031", "Service Control Manager:7034"],
            ["서비스 충돌", "시스템 파일 손상", "보안 프로그램 간섭"],
            [
                new("재부팅해서 서비스가 다시 시작되는지 봅니다.", FixKey.Restart),
                new("반복되면 시스템 파일을 복구합니다.", FixKey.SystemRepair),
                new("보안 서비스가 멈췄다면 악성코드 검사를 합니다.", FixKey.DefenderScan)
            ],
            "같은 서비스가 계속 멈추면 전문 지원을 받습니다.",
            [],
            ZennerixBasis),

        new("security-change",
            "보안 변화 (로그온 실패·원격 로그온·새 서비스·관리자 추가·새 시작 프로그램)",
            "보안에 영향을 주는 변화가 기록됐습니다. 본인·관리자가 한 일인지 확인이 먼저입니다.",
            ["로그온 실패 급증", "원격 데스크톱 로그온", "새 서비스 설치", "관리자 계정 추가", "새 시작 프로그램"],
            [],
            ["Security:4625", "Security:4624", "System:7045", "Security:4732"],
            ["본인·IT 담당자의 정상 작업", "비밀번호 대입 공격", "악성 프로그램 설치"],
            [
                new("알림 시각에 본인이나 IT 담당자가 한 작업인지 확인합니다. 맞으면 조치가 필요 없습니다."),
                new("모르는 작업이면 악성코드 검사를 합니다.", FixKey.DefenderScan),
                new("모르는 관리자 계정·서비스·시작 프로그램은 지우기 전에 이름과 경로를 기록합니다 (증거)."),
                new("로그온 실패가 급증했으면 비밀번호를 바꾸고, 원격 데스크톱이 필요 없으면 끕니다.")
            ],
            "본인이 하지 않은 관리자 추가·원격 로그온이면 PC를 네트워크에서 분리하고 즉시 보안 담당자에게 알립니다.",
            [],
            ZennerixBasis),

        new("recovery-ready",
            "복구 준비 부족 (백업·복원 지점·WinRE)",
            "문제가 생겼을 때 되돌릴 수단(백업·복원 지점·복구 환경)이 부족합니다.",
            [],
            ["복구|*", "복원|마지막 복원 지점"],
            [],
            ["백업 드라이브 미등록", "복원 지점 꺼짐", "복구 파티션 손상"],
            [
                new("복원 지점을 만듭니다.", FixKey.RestorePoint),
                new("백업 드라이브를 등록하고 백업합니다 (백업·복구 > 백업 마법사)."),
                new("WinRE가 꺼져 있으면 관리자 명령 프롬프트에서 reagentc /info 로 상태를 확인합니다.")
            ],
            "WinRE를 켤 수 없으면 Windows 설치 USB를 미리 만들어 둡니다.",
            [],
            ZennerixBasis),

        new("drivers",
            "오래된 드라이버·오류 장치",
            "장치 관리자에 오류가 있는 장치가 있거나 3년 넘은 드라이버가 있습니다.",
            [],
            ["장치|오류 장치", "장치|3년 이상 된 드라이버"],
            [],
            ["드라이버 미설치·손상", "장치 분리·고장"],
            [
                new("설정 > Windows 업데이트 > 고급 옵션 > 선택적 업데이트에서 드라이버를 설치합니다."),
                new("없으면 PC·장치 제조사 사이트에서 받습니다 (출처 불명 드라이버 사이트는 쓰지 않음)."),
                new("오류 장치는 장치 관리자에서 제거 후 재부팅해 다시 잡히게 합니다.")
            ],
            "새 드라이버 설치 후 문제가 생기면 복원 지점으로 되돌립니다.",
            [],
            ZennerixBasis),

        new("memory-test",
            "메모리 진단 오류",
            "Windows 메모리 진단이 메모리 오류를 찾았습니다.",
            [],
            ["하드웨어|메모리 진단"],
            [
                "Microsoft-Windows-MemoryDiagnostics-Results:1201",
                "Microsoft-Windows-MemoryDiagnostics-Results:1202"
            ],
            ["메모리 모듈 불량", "메모리 접촉 불량", "오버클럭"],
            [
                new("중요한 파일을 바로 백업합니다."),
                new("오버클럭·XMP를 껐는지 확인하고 다시 진단합니다."),
                new("데스크톱이면 메모리를 하나씩 꽂아 불량 모듈을 찾습니다.")
            ],
            "오류가 다시 나오면 메모리를 교체합니다.",
            [],
            ZennerixBasis),

        new("battery",
            "배터리 성능 저하",
            "노트북 배터리의 완충 용량이 설계 용량보다 많이 줄었습니다 (Zennerix 기준 70% 주의, 50% 위험).",
            [],
            ["하드웨어|배터리"],
            [],
            ["충전 횟수 누적", "고온 사용"],
            [
                new("제조사 배터리 관리 앱에서 '충전 한도(80% 등)'를 켭니다."),
                new("50% 미만이면 배터리 교체를 준비합니다. 부풀었으면 즉시 사용을 멈춥니다.")
            ],
            "배터리가 부풀거나 뜨거우면 바로 A/S를 받습니다.",
            [],
            ZennerixBasis),

        new("slow-boot",
            "부팅이 느림",
            "부팅 시간이 길거나 부팅을 늦춘 항목이 기록됐습니다 (Zennerix 기준 120초).",
            [],
            ["성능|부팅 시간", "성능|부팅을 늦춘 항목 (30일)", "성능|시작 프로그램"],
            [],
            ["시작 프로그램 과다", "느린 디스크(HDD)", "업데이트 적용 중"],
            [
                new("작업 관리자 > 시작 앱에서 필요 없는 항목을 끕니다."),
                new("점검 결과의 '부팅을 늦춘 항목'에 나온 프로그램을 업데이트하거나 제거합니다."),
                new("HDD라면 SSD 교체가 가장 효과가 큽니다.")
            ],
            "없음.",
            [],
            ZennerixBasis),

        new("os-security-settings",
            "보안 설정 (정품 인증·UAC·보안 부팅)",
            "정품 인증, 사용자 계정 컨트롤(UAC), 보안 부팅 중 하나가 권장 상태가 아닙니다.",
            [],
            ["보안|Windows 정품 인증", "보안|사용자 계정 컨트롤(UAC)", "보안|보안 부팅(Secure Boot)"],
            [],
            ["라이선스 미적용·변경", "사용자가 UAC를 끔", "BIOS 설정"],
            [
                new("정품 인증: 설정 > 시스템 > 정품 인증에서 상태와 문제 해결을 확인합니다."),
                new("UAC: 제어판 > 사용자 계정 > 사용자 계정 컨트롤 설정에서 기본값으로 올립니다."),
                new("보안 부팅: BIOS 설정이 필요하므로 IT 담당자와 진행합니다 (잘못 바꾸면 부팅이 안 될 수 있음).")
            ],
            "정품 인증이 안 되면 라이선스 구매처에 문의합니다.",
            [],
            ZennerixBasis),

        new("autofix-stop",
            "자동 복구 실패·사람 확인 필요",
            "Zennerix 자동 복구가 실행됐지만 문제가 해결되지 않았거나, 횟수 제한(24시간 3번)에 걸렸습니다.",
            ["자동 복구 실패", "사람 확인 필요"],
            [],
            [],
            ["자동 조치로 고칠 수 없는 원인", "같은 문제가 반복됨"],
            [
                new("알림 내용에 나온 원래 문제의 조치 안내를 봅니다 (같은 제목으로 이 목록에서 찾기)."),
                new("Logs\\change_log.csv 에서 자동 복구가 한 일을 확인합니다."),
                new("원인을 고칠 때까지 해당 자동 복구 항목을 끕니다 (자동 복구 설정).")
            ],
            "같은 알림이 매일 반복되면 원격 점검을 요청합니다.",
            [],
            "Zennerix 자동 복구 규칙"),

        new("pc-offline",
            "PC 연결 끊김 (서버)",
            "등록된 PC가 정해진 시간 동안 서버에 상태를 보내지 않았습니다.",
            ["PC 연결 끊김"],
            [],
            [],
            ["PC가 꺼짐·절전", "네트워크 끊김", "Zennerix 서비스 멈춤", "PC가 폐기됨"],
            [
                new("PC가 켜져 있는지, 네트워크에 연결됐는지 확인합니다."),
                new("PC에서 Zennerix 창을 열어 '서비스' 상태가 실행 중인지 봅니다. 멈췄으면 설치·업데이트를 다시 합니다."),
                new("PC에서 'DravoRia remote send'로 바로 보내 봅니다.")
            ],
            "PC가 켜져 있고 네트워크도 되는데 계속 끊기면 서버 주소·방화벽(8443 포트)을 확인합니다.",
            [],
            "Zennerix 서버 규칙"),

        new("thermal",
            "과열·CPU 속도 제한",
            "CPU 온도가 높거나, 펌웨어가 과열·전원 부족으로 CPU 속도를 낮췄습니다 (Kernel-Processor-Power 37).",
            [],
            ["하드웨어|과열·전원 제한 (30일)", "하드웨어|CPU 온도"],
            ["Microsoft-Windows-Kernel-Processor-Power:37"],
            ["통풍구·방열판 먼지", "냉각팬 고장", "노트북을 이불·무릎 위에서 사용", "정격보다 약한 충전기"],
            [
                new("PC를 끄고 통풍구 먼지를 청소합니다 (노트북은 바닥 흡기구 포함)."),
                new("노트북은 평평하고 단단한 곳에서, 정품 충전기로 씁니다."),
                new("작업 관리자에서 CPU를 많이 쓰는 프로그램을 확인합니다.")
            ],
            "청소 뒤에도 계속되면 냉각팬·서멀 점검이 필요합니다 ('교체 요청').",
            [],
            ZennerixBasis),

        new("nic-link",
            "유선 랜 속도 저하 (100Mbps 연결)",
            "기가비트 랜 어댑터가 100Mbps 이하로 연결됐습니다. 대부분 랜선·포트 문제입니다.",
            [],
            ["장치|유선 랜 연결 속도"],
            [],
            ["Cat5 이하 랜선·꺾이거나 눌린 랜선", "랜선 끝(커넥터) 접촉 불량", "공유기·스위치 포트가 100Mbps", "랜 어댑터 절전 설정"],
            [
                new("랜선을 양쪽 다 뺐다가 다시 꽂습니다."),
                new("공유기의 다른 포트, 다른 랜선(Cat5e 이상)으로 바꿔 봅니다."),
                new("그래도 같으면 공유기·스위치가 기가비트를 지원하는지 확인합니다.")
            ],
            "어댑터 자체가 불량이면 USB 랜 어댑터로 대신하거나 메인보드 점검이 필요합니다.",
            [],
            ZennerixBasis),

        new("net-settings",
            "네트워크 설정 이상 (프록시·hosts)",
            "응답 없는 프록시가 켜져 있거나, hosts 파일이 업데이트·보안·포털 주소를 다른 곳으로 돌립니다.",
            [],
            ["앱 설정|프록시", "앱 설정|hosts 파일"],
            [],
            ["회사 밖에서 회사 프록시 설정이 남음", "프로그램(광고·VPN)이 프록시를 바꿈", "악성코드가 hosts를 바꿈"],
            [
                new("회사에서 정한 프록시가 아니면 응답 없는 프록시를 끕니다.", FixKey.ProxyReset),
                new("hosts 파일에 모르는 항목이 있으면 기본값으로 되돌립니다 (지금 파일은 보관).", FixKey.HostsRestore),
                new("Defender 빠른 검사를 합니다.", FixKey.DefenderScan)
            ],
            "되돌린 뒤 다시 바뀌면 그 설정을 바꾸는 프로그램을 '변경 추적'에서 찾아 제거하세요.",
            [],
            ZennerixBasis),

        new("clock",
            "PC 시계 오차",
            "PC 시계가 시간 서버와 2분 넘게 다릅니다. 인증서 오류·로그인 실패의 원인이 됩니다.",
            [],
            ["앱 설정|PC 시계"],
            [],
            ["Windows 시간 서비스 꺼짐", "메인보드 배터리(CMOS) 방전", "시간대 설정 틀림"],
            [
                new("시간 서비스를 켜고 다시 맞춥니다.", FixKey.TimeSync),
                new("설정 > 시간 및 언어 > 날짜 및 시간에서 시간대가 맞는지 확인합니다.")
            ],
            "끄고 켤 때마다 시계가 틀리면 메인보드 배터리(CR2032) 교체가 필요합니다.",
            [],
            ZennerixBasis),

        new("system-errors",
            "시스템 오류 기록이 많음",
            "무해한 기록(백신 필터·BitLocker 상태 확인 등)을 빼고도 확인이 필요한 시스템 오류가 많습니다.",
            [],
            ["오류|시스템 오류 (7일)"],
            [],
            ["특정 장치 드라이버 오류 반복", "지워진 프로그램이 남긴 서비스·드라이버", "장치 연결·분리 반복"],
            [
                new("점검 결과의 '많은 순' 출처를 확인합니다 (서비스 이름이면 '반복 실패 서비스' 항목이 따로 고칩니다)."),
                new("장치 이름(NDIS·네트워크·저장 장치 등)이면 Windows 업데이트 → 선택적 업데이트에서 그 장치 드라이버를 설치합니다."),
                new("프로그램 이름이면 그 프로그램을 업데이트하거나 [설정 → 앱]에서 '수정'·다시 설치합니다.")
            ],
            "무해한 기록은 세지 않으므로 여기 남은 것만 보면 됩니다.",
            [],
            ZennerixBasis),

        new("service-fail",
            "반복 실패 서비스",
            "같은 서비스가 최근 7일 동안 3번 이상 시작에 실패하거나 멈췄습니다.",
            [],
            ["오류|반복 실패 서비스 (7일)"],
            [],
            ["프로그램을 지웠는데 서비스가 남음 (실행 파일 없음)", "서비스가 멈춘 채 다시 시작되지 않음", "프로그램 손상"],
            [
                new("반복 실패 서비스를 고칩니다: 실행 파일이 없으면 '사용 안 함', 멈춰 있으면 다시 시작 (바꾸기 전 값 기록).", FixKey.ServiceRepair),
                new("그래도 계속되면 그 서비스의 프로그램을 [설정 → 앱]에서 '수정'하거나 다시 설치합니다.")
            ],
            "Windows 핵심 서비스는 끄지 않습니다.",
            [],
            ZennerixBasis),

        new("printer",
            "인쇄 대기열 멈춤·프린터 오프라인",
            "인쇄 문서가 대기열에 멈춰 있거나 프린터가 오프라인입니다.",
            [],
            ["앱 설정|인쇄 대기열", "앱 설정|오프라인 프린터"],
            [],
            ["손상된 인쇄 문서가 대기열을 막음", "프린터 전원·네트워크 끊김", "프린터 IP 주소 바뀜"],
            [
                new("인쇄 대기열을 비웁니다.", FixKey.PrintQueueReset),
                new("프린터 전원·네트워크를 확인하고 설정 > 프린터에서 다시 추가합니다.")
            ],
            "같은 프린터에서 계속 멈추면 제조사 최신 드라이버를 설치하세요.",
            [],
            ZennerixBasis),

        new("office",
            "Office 반복 충돌",
            "Word·Excel·Outlook 등 Office 프로그램이 자주 강제 종료됩니다.",
            [],
            ["앱 설정|Office"],
            [],
            ["Office 파일 손상", "추가 기능(Add-in) 충돌", "Office 업데이트 중단"],
            [
                new("Office 빠른 복구를 합니다.", FixKey.OfficeRepair),
                new("안전 모드(Ctrl 누른 채 실행)로 열리면 추가 기능을 하나씩 끕니다."),
                new("설정 > 앱 > Office > 수정 > 온라인 복구 (인터넷 필요, 다시 설치).")
            ],
            "온라인 복구 뒤에도 계속되면 Microsoft 지원에 문의하세요.",
            [],
            ZennerixBasis),

        new("app-data",
            "앱 데이터 과다 (Outlook 메일 파일·브라우저 캐시)",
            "Outlook 메일 파일이 한계에 가깝거나 브라우저 캐시가 큽니다.",
            [],
            ["앱 설정|Outlook 메일 파일", "앱 설정|브라우저 캐시·확장"],
            [],
            ["오래된 메일·큰 첨부 누적", "브라우저 캐시 누적·확장 과다"],
            [
                new("Outlook: 파일 > 도구 > 사서함 정리 또는 오래된 항목 보관."),
                new("브라우저: 인터넷 사용 기록 삭제에서 '캐시된 이미지 및 파일'만 지움, 모르는 확장은 끔.")
            ],
            "메일 파일이 50GB를 넘으면 Outlook이 더 받지 못합니다. 넘기 전에 정리하세요.",
            [],
            ZennerixBasis),
    ];
}
