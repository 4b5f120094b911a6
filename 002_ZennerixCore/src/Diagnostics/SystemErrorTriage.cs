using Zennerix.Core.Results;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 시스템 오류 로그(Windows 이벤트 로그)를 증상으로 바꾼다.
/// '알려진 양성' 이벤트를 오류 목록에서 걷어내 실제 문제가 묻히지 않게 한다.
/// 서비스(Service Control Manager) 중단을 서비스 이름별로 묶어 '몇 번' 멈췄는지 본다.
/// 오류 자체를 숨기는 기능이 아니다 — Microsoft 가 '무시'로 안내한 것을 걷어내 보여주는 중립적 분류.
/// </summary>
public static class SystemErrorTriage
{
    /// <summary>
    /// 알려진 양성 — Microsoft 자료에서 확인된 '정상이라 무시해도 되는' 기록.
    /// value: 해당 ID 집합 (비면 공급자 전체가 양성인 경우 — BitLocker-Driver 가 이것).
    /// </summary>
    private static readonly Dictionary<string, (HashSet<int> Ids, string Why)> BenignMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // 한컴백신(krabbacx) 필터가 USB OTG·OverlayNTFS 볼륨에 붙지 못하는 건 설계된 동작
            ["Microsoft-Windows-FilterManager"] = ([3], "백신·백업 필터가 USB·가상 디스크에 붙지 못한 기록"),
            // BitLocker 컨테이너 BCD 상태 확인 — 암호화 미사용이면 매번 남는다
            ["Microsoft-Windows-BitLocker-Driver"] = ([], "BitLocker 상태 확인 기록"),
            // DCOM 10016/10010/10005 는 Microsoft 가 'No Action Recommended' 로 명시한 권한 충돌 요청
            ["Microsoft-Windows-DistributedCOM"] = ([10016, 10010, 10005], "Windows 구성요소 권한 기록 (Microsoft 안내: 무시)"),
            ["DCOM"] = ([10016, 10010, 10005], "Windows 구성요소 권한 기록 (Microsoft 안내: 무시)"),
            // 인터넷 이름 확인 시간 초과는 끊긴 PC 인터넷(프록시 등)일 때 정상적으로 쌓인다
            ["Microsoft-Windows-DNS-Client"] = ([1014], "이름 확인 시간 초과 (잠깐 느린 인터넷)"),
            // 크래시 덤프 설정 자가 점검
            ["volmgr"] = ([46, 161], "덤프 파일 설정 기록"),
            // 시간 서버 접속 실패는 인터넷 순단·VPN 변경 때 WARN 으로 남고 곧 복구된다
            ["Microsoft-Windows-Time-Service"] = ([129, 134, 36], "시간 서버에 잠깐 닿지 못한 기록"),
        };

    /// <summary>원인이 PC 쪽이 아닌 공급자 — 증상(서비스 중단)을 설명하는 데 활용.</summary>
    private static readonly HashSet<string> ElsewhereProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        "disk", "Ntfs", "Microsoft-Windows-Ntfs", "Microsoft-Windows-WER-SystemErrorReporting",
        "Microsoft-Windows-Kernel-Power", "Microsoft-Windows-WHEA-Logger",
        "Display", "EventLog", "BugCheck", "Microsoft-Windows-Kernel-Processor-Power"
    };

    /// <summary>서비스(Service Control Manager) 중단을 뜻하는 이벤트 ID.</summary>
    public static readonly IReadOnlySet<int> ServiceFailIds = new HashSet<int>
    {
        7000, 7001, 7009, 7011, 7022, 7023, 7024, 7031, 7034, 7038, 7043
    };

    /// <summary>
    /// Classify tests these in the order Benign, Elsewhere, Service, so the first match wins.
    /// </summary>
    public enum SysErrKind { Benign, Elsewhere, Service, Other }

    /// <summary>
    /// Provider names are compared case-insensitively in every lookup.
    /// </summary>
    public static SysErrKind Classify(SysErr e)
    {
        // An empty ID set marks the whole provider benign, as with BitLocker-Driver. Otherwise
        // only the listed IDs are benign.
        if (BenignMap.TryGetValue(e.Provider, out var b) && (b.Ids.Count == 0 || b.Ids.Contains(e.Id)))
            return SysErrKind.Benign;
        // Providers in this set are classed Elsewhere whatever their event ID.
        if (ElsewhereProviders.Contains(e.Provider)) return SysErrKind.Elsewhere;
        // The subject must be non-empty because RepeatServices groups by it. A Service Control
        // Manager event without a subject, or with an ID not in the list, falls to Other. Three or
        // more events for one service name, counted case-insensitively, mark it as repeating.
        if (e.Provider.Equals("Service Control Manager", StringComparison.OrdinalIgnoreCase)
            && ServiceFailIds.Contains(e.Id) && e.Subject.Length > 0)
            return SysErrKind.Service;
        return SysErrKind.Other;
    }

    /// <summary>양성 기록에 붙일 한 줄 사유 — 양성이 아니면 빈 문자열.</summary>
    public static string BenignWhy(SysErr e) =>
        BenignMap.TryGetValue(e.Provider, out var b) ? b.Why : "";

    /// <summary>
    /// 서비스 중단을 서비스 이름별로 묶는다 — 반복하는 것만(기본 3회 이상, 많은 순).
    /// since 가 주어지면 그 이후만 센다 (부모 창: 조용한 시간대 사후 전용).
    /// </summary>
    public static List<(string Service, int Count)> RepeatServices(
        IEnumerable<SysErr> errs, DateTime? since = null) =>
        errs.Where(e => Classify(e) == SysErrKind.Service
                     && (since is null || e.Time > since.Value))
            .GroupBy(e => e.Subject, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Service: g.First().Subject, Count: g.Count()))
            .Where(x => x.Count >= ServiceRepeat)
            .OrderByDescending(x => x.Count).ThenBy(x => x.Service, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>반복 서비스 기준 횟수.</summary>
    public const int ServiceRepeat = 3;
}
