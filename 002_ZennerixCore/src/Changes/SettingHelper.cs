using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Zennerix.Core.Changes;

/// <summary>
/// 장애 조치 설정 도우미의 판단 — 어떤 값이 문제인지, 이전 값을 어떻게 적어 두는지, 무엇을 보여 줄지.
/// 실제로 바꾸는 일은 하지 않는다 (앱의 SettingCenter 가 승인 뒤 바꾸고 SettingHelperState 에 기록한다).
/// </summary>
public static class SettingHelper
{
    /// <summary>Windows 기본 '절전' 전원 구성.</summary>
    public const string PowerSaverGuid = "a1841308-3541-4fab-bc81-f71556f20b4a";

    /// <summary>전원 구성 GUID 가 '절전'인가. 대소문자·중괄호는 가리지 않고, 읽지 못했으면(null) 아니다.</summary>
    public static bool IsPowerSaver(string? planGuid) =>
        Guid.TryParse(planGuid?.Trim(), out var g) && g == Guid.Parse(PowerSaverGuid);

    /// <summary>도우미 종류(HelperKind·기록의 Kind) → 무엇을 하는지 한 줄. 모르는 종류는 그대로 보인다.</summary>
    public static string KindTitle(string kind) => kind switch
    {
        "power" => "전원 구성 '절전' → '균형 조정'",
        "uac" => "사용자 계정 컨트롤(UAC) 기본값으로",
        "winre" => "Windows 복구 환경 켜기",
        "qmr" => "빠른 컴퓨터 복구 켜기",
        "av" => "백신 실시간 보호 켜기",
        "logging" => "탐지 기록 켜기 (명령줄·PowerShell)",
        "lsa" => "자격 증명 보호 켜기 (LSA·WDigest)",
        "admin" => "기본 관리자 계정 끄기",
        "asr" => "공격 차단 규칙 추천대로",
        "cfa" => "랜섬웨어 방지 (제어된 폴더 액세스)",
        "sense" => "저장소 센스 켜기",
        "exclusions" => "위험한 백신 검사 제외 빼기",
        "load" => "많이 쓰는 프로그램 닫기",
        "move" => "큰 파일 다른 드라이브로 옮기기",
        "browser" => "브라우저 캐시 비우기",
        "restart" => "다시 시작 예약",
        "boot" or "bootfix" => "부팅을 늦춘 시작 프로그램 끄기",
        "changes" => "변경 되돌리기",
        "backup" => "백업 도우미: ",
        _ => kind,
    };

    /// <summary>기록 한 건을 되돌리기 목록의 한 줄로 — "제목 (MM-dd HH:mm · 승인한 사람)".</summary>
    public static string Describe(SettingChange c) =>
        $"{c.Title} ({c.WhenUtc.ToLocalTime():MM-dd HH:mm} · {c.By})";

    // ── UAC ──

    /// <summary>UAC 정책 값과 Windows 기본값 (Policies\System). 적용할 때 모두 쓴다.</summary>
    public static readonly IReadOnlyList<(string Name, int Value)> UacDefaults =
    [
        ("EnableLUA", 1),
        ("ConsentPromptBehaviorAdmin", 5),
        ("PromptOnSecureDesktop", 1),
    ];

    /// <summary>
    /// 고칠 필요가 있는가 — UAC 가 꺼져 있거나(EnableLUA=0) 관리자 알림이 '알리지 않음'(0)일 때.
    /// 값이 없으면(null) Windows 기본값으로 보고 고치지 않는다.
    /// </summary>
    public static bool UacNeedsFix(int? enableLua, int? consentPromptBehaviorAdmin) =>
        enableLua == 0 || consentPromptBehaviorAdmin == 0;

    /// <summary>
    /// 바꾸기 전 값 기록 — "EnableLUA=0;ConsentPromptBehaviorAdmin=5;PromptOnSecureDesktop=-" (값이 없으면 "-").
    /// UacDefaults 의 순서로 쓴다.
    /// </summary>
    public static string UacPrev(IReadOnlyDictionary<string, int?> now) =>
        string.Join(";", UacDefaults.Select(d =>
            d.Name + "=" + (now.TryGetValue(d.Name, out var v) && v is int n ? n.ToString(CultureInfo.InvariantCulture) : "-")));

    /// <summary>
    /// UacPrev 의 역. 값이 null 이면 그 값을 지워 되돌린다. UacDefaults 의 이름이 모두 한 번씩 있어야 하고,
    /// 모르는 이름·숫자가 아닌 값·빠진 이름이 있으면 null (되돌리지 않는다).
    /// </summary>
    public static List<(string Name, int? Value)>? ParseUacPrev(string s)
    {
        var r = new List<(string Name, int? Value)>();
        foreach (var part in (s ?? "").Split(';'))
        {
            var kv = part.Split('=');
            if (kv.Length != 2 || !UacDefaults.Any(d => d.Name == kv[0]) || r.Any(x => x.Name == kv[0])) return null;
            if (kv[1] == "-") { r.Add((kv[0], null)); continue; }
            if (!int.TryParse(kv[1], NumberStyles.None, CultureInfo.InvariantCulture, out var v)) return null;
            r.Add((kv[0], v));
        }
        return r.Count == UacDefaults.Count ? r : null;
    }

    // ── 빠른 컴퓨터 복구 (reagentc /getrecoverysettings ↔ /setrecoverysettings) ──

    /// <summary>출력에서 복구 설정 XML 만 읽는다 (앞뒤 안내 줄은 버림). 못 읽으면 null.</summary>
    private static XDocument? QmrDoc(string? output)
    {
        var text = output ?? "";
        var start = text.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
        if (start < 0) start = text.IndexOf('<');
        var end = text.LastIndexOf('>');
        if (start < 0 || end <= start) return null;
        try { return XDocument.Parse(text[start..(end + 1)]); }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// 지금 복구 설정에서 CloudRemediation 의 state 만 1(켬)·0(끔)으로 바꾼 XML. 다른 설정은 그대로 둔다.
    /// XML 을 못 읽거나 CloudRemediation 항목이 없으면 null — 모르는 형식을 써 넣지 않는다.
    /// </summary>
    public static string? QmrXml(string? getOutput, bool on)
    {
        var doc = QmrDoc(getOutput);
        var cloud = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals("CloudRemediation", StringComparison.OrdinalIgnoreCase));
        if (doc is null || cloud is null) return null;
        cloud.SetAttributeValue("state", on ? "1" : "0");
        return doc.Declaration is { } d ? d + Environment.NewLine + doc : doc.ToString();
    }

    /// <summary>
    /// 복구 설정에 와이파이 정보(이름·암호)가 들어 있는가. 들어 있으면 다시 쓸 때 암호를 모르므로 바꾸지 않는다.
    /// </summary>
    public static bool QmrHasWifi(string? getOutput) =>
        QmrDoc(getOutput)?.Descendants().Any(e => e.Name.LocalName.StartsWith("Wifi", StringComparison.OrdinalIgnoreCase)
            && (e.Attributes().Any(a => a.Value.Length > 0) || e.Value.Trim().Length > 0)) == true;

    // ── 부하 (PC 가 갑자기 느릴 때) ──

    /// <summary>닫지 않는 백신·보안 프로그램 (프로세스 이름 앞부분).</summary>
    private static readonly string[] SecurityProcs =
    [
        "msmpeng", "mssense", "nissrv", "securityhealth", "smartscreen", "v3", "asdsvc", "alyac", "ayagent",
        "ayrtsrv", "aysvc", "avast", "avg", "kaspersky", "avp", "norton", "mcafee", "ekrn", "egui", "bdagent",
        "sophos", "malwarebytes", "mbam", "hauri", "virobot", "crossex", "veraport", "astx", "nprotect",
        "touchen", "ipinside", "delfino", "magicline",
    ];

    /// <summary>
    /// 1초 동안 잰 프로세스에서 부하가 큰 순으로 max 개(그리고 include 로 이름을 댄 것)를 골라 분류한다.
    /// 잠금(Keep): 창이 없는 프로그램·Windows 구성요소·백신·보안·Zennerix 자신 — 창 닫기를 요청할 수 없거나 닫으면 안 된다.
    /// 닫기 추천(Close): CPU cpuPct% 이상 또는 메모리 memMb MB 이상. 나머지는 물어봄(Ask).
    /// 번호는 권장 순(닫기 → 선택 → 잠금), 그다음 CPU·메모리 큰 순으로 1부터 붙인다.
    /// </summary>
    public static List<LoadCandidate> ClassifyLoad(IEnumerable<LoadProcess> procs, int max, double cpuPct, double memMb,
        IEnumerable<string>? include = null)
    {
        var named = (include ?? []).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var all = procs.OrderByDescending(p => p.Cpu).ThenByDescending(p => p.MemMb).ToList();
        var picked = all.Take(Math.Max(0, max)).Concat(all.Where(p => named.Contains(p.Name))).Distinct().ToList();
        var list = new List<LoadCandidate>();
        foreach (var p in picked)
        {
            var use = FormattableString.Invariant($"CPU {p.Cpu:0}% · 메모리 {p.MemMb:0}MB");
            var name = p.Name.ToLowerInvariant();
            var path = (p.Path ?? "").Replace('/', '\\').ToLowerInvariant();
            var (advice, why) =
                name.Contains("zennerix") || name.Contains("dravoria") ? (LoadAdvice.Keep, "Zennerix") :
                SecurityProcs.Any(s => name.StartsWith(s, StringComparison.Ordinal)) ? (LoadAdvice.Keep, "백신·보안 프로그램") :
                path.Contains("\\windows\\") ? (LoadAdvice.Keep, "Windows 구성요소") :
                !p.HasWindow ? (LoadAdvice.Keep, "창이 없는 백그라운드 프로그램 (창 닫기를 요청할 수 없음)") :
                p.Cpu >= cpuPct || p.MemMb >= memMb ? (LoadAdvice.Close, "많이 쓰는 중") :
                (LoadAdvice.Ask, "필요 없으면 닫아도 됨");
            list.Add(new LoadCandidate(0, p, advice, use + " — " + why));
        }
        return list.OrderBy(c => c.Advice).ThenByDescending(c => c.Proc.Cpu).ThenByDescending(c => c.Proc.MemMb)
                   .Select((c, i) => c with { No = i + 1 }).ToList();
    }
}
