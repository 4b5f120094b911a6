using System.Text;
using System.Text.RegularExpressions;
using Zennerix.Core.Security;
namespace Zennerix.Core.AI;

/// <summary>One signal rule: its id (surface + attack family — the caller-supplied
/// vocabulary this module owns; the engine treats it as an opaque id), its default C₀
/// (true-incident share prior), and what it means for the report.</summary>
public sealed record RuleDef(string Id, string Title, double C0, string What);

/// <summary>
/// Zennerix's security domain description — Zennerix, a symptom-based PC-maintenance tool,
/// wires its Defender / login / Authenticode evidence into the surface-agnostic judgment
/// core: this RULES table, the suspicion blend, and the signal screens below. The engine
/// itself (AiMath / ClassProbability / ClassifierBook) imports nothing from here.
/// </summary>
public static class SecurityRuleBook
{   // the distillation matrix rules (each a SUSPICION SIGNAL, never proof,
    // and never an identifiable person). Order = report order.
    public static readonly IReadOnlyList<RuleDef> Rules =
    [
        new("av-threat", "백신 탐지", 0.60, "Microsoft Defender가 위협을 탐지함"),
        new("ransom-rename", "대량 암호화 흔적", 0.70, "미끼 파일이 바뀌거나 1분에 확장자 변경 100개 이상"),
        new("cred-dump", "자격 증명 탈취 흔적", 0.80, "LSASS 덤프·mimikatz 등 명령줄 또는 위협 이름"),
        new("rdp-bruteforce", "원격 접속 무차별 대입", 0.50, "로그온 실패가 한도 이상 (실패 뒤 원격 로그온 성공이면 신뢰도 +0.3)"),
        new("startup-new", "새 시작 프로그램", 0.30, "기준선에 없던 시작 프로그램"),
        new("svc-new", "의심 경로의 새 서비스", 0.45, "사용자·임시 폴더에서 실행되는 새 서비스"),
        new("admin-add", "관리자 계정 추가", 0.45, "관리자 그룹에 계정 추가"),
        new("ps-encoded", "의심 PowerShell", 0.50, "-EncodedCommand·다운로드 후 실행·실행 정책 우회"),
        new("shadow-delete", "복원 지점 삭제 시도", 0.60, "vssadmin/wmic/wbadmin 으로 백업·그림자 복사본 삭제"),
        new("av-off", "백신 실시간 보호 꺼짐", 0.60, "실시간 보호가 꺼져 있음"),
        new("log-clear", "이벤트 기록 지움", 0.75, "보안 로그(1102)·시스템 로그(104)를 지움 — T1070.001"),
        new("av-tamper", "백신 설정 변조", 0.60, "실시간 보호 꺼짐(5001), 검사 제외 경로 추가·보호 기능 끄기(5007) — T1562.001"),
        new("lolbin-download", "Windows 내장 도구로 내려받기·실행", 0.60, "certutil·bitsadmin·mshta·regsvr32·rundll32 로 인터넷 파일을 받거나 스크립트 실행 — T1105, T1218"),
        new("defense-off-cmd", "방어 기능 끄는 명령", 0.50, "방화벽 끄기·UAC 끄기·원격 데스크톱 켜기·Defender 끄기 명령 — T1562.004, T1112, T1021.001"),
        new("masquerade", "시스템 프로그램 이름 사칭", 0.65, "svchost.exe·lsass.exe 같은 이름이 Windows 폴더 밖에서 실행 — T1036.005"),
        new("account-new", "새 로컬 계정", 0.40, "로컬 계정이 새로 만들어짐(4720) — T1136.001"),
    ];
    // — security-event detections (T1218/T1562/T1070/T1036-class).
    static readonly Regex Lolbin = new(
        @"(?i)(certutil(\.exe)?[^\n]*-(urlcache|verifyctl)[^\n]*https?://|bitsadmin(\.exe)?[^\n]*/(transfer|addfile)[^\n]*https?://|mshta(\.exe)?[""']?\s+[""']?(https?:|javascript:|vbscript:)|regsvr32(\.exe)?[^\n]*/i:\s*[""']?https?://|rundll32(\.exe)?[^\n]*javascript:)", RegexOptions.CultureInvariant);
    // PowerShell form added — Set-MpPreference -DisableRealtimeMonitoring $true
    // (defense evasion) phrased the cmd way but lands as PowerShell-form text.
    static readonly Regex DefOff = new(
        @"(?i)(netsh(\.exe)?[""']?\s+advfirewall\s+set\s+\S+\s+state\s+off|netsh(\.exe)?[""']?\s+firewall\s+set\s+opmode\s+(mode=)?disable|reg(\.exe)?[""']?\s+add\s+[^\n]*\\Policies\\System[^\n]*EnableLUA[^\n]*/d\s+0\b|reg(\.exe)?[""']?\s+add\s+[^\n]*Terminal Server[^\n]*fDenyTSConnections[^\n]*/d\s+0\b|Set-MpPreference[^\n]*-Disable\w+\s+(\$true|1)\b)", RegexOptions.CultureInvariant);
    // 5001 (real-time protection off), exclusion additions and protection-off
    // settings (Disable* = 0x1) count as tampering.
    static readonly Regex AvTamper = new(
        @"(?i)(\(5001\)|\\Exclusions\\|\bDisable(RealtimeMonitoring|BehaviorMonitoring|IOAVProtection|ScriptScanning|OnAccessProtection|AntiSpyware|AntiVirus)\s*=\s*0x1\b)", RegexOptions.CultureInvariant);
    static readonly Regex SysDir = new(@"(?i)^[a-z]:\\windows\\(system32|syswow64)\\[^\\]+$", RegexOptions.CultureInvariant);
    static readonly HashSet<string> SysNames = new(StringComparer.OrdinalIgnoreCase)
        { "svchost.exe", "lsass.exe", "csrss.exe", "services.exe", "smss.exe", "winlogon.exe", "wininit.exe", "spoolsv.exe", "taskhostw.exe", "lsm.exe", "dllhost.exe", "conhost.exe" };
    static readonly Regex CredDump = new(@"(?i)(mimikatz|sekurlsa|procdump[^\n]*lsass|comsvcs\.dll[^\n]*minidump|lsass\.dmp)", RegexOptions.CultureInvariant);
    static readonly Regex PsBad = new(@"(?i)(-e(nc(odedcommand)?)?\s+[A-Za-z0-9+/=]{20,}|iex\s*\(|invoke-expression|downloadstring|-executionpolicy\s+bypass|frombase64string)", RegexOptions.CultureInvariant);
    static readonly Regex Shadow = new(@"(?i)(vssadmin(\.exe)?[""']?\s+delete\s+shadows|wmic(\.exe)?[""']?\s+shadowcopy\s+delete|wbadmin(\.exe)?[""']?\s+delete\s+(catalog|systemstatebackup)|bcdedit[^\n]*recoveryenabled\s+no)", RegexOptions.CultureInvariant);
    /// <summary>
    /// A ProgramData path only matches when an .exe sits one folder below it.
    /// </summary>
    static readonly Regex UserPath = new(@"(?i)(\\users\\|\\appdata\\|\\temp\\|\\programdata\\[^\\]+\.exe)", RegexOptions.CultureInvariant);
    // the *Trusted* test for PowerShell command lines.
    //
    // TrustedPs must DECODE before deciding — -EncodedCommand-WRAPPED commands
    // are trusted only when the decoded body just plays a .wav sound and neither it nor
    // the surrounding text carries a danger indicator or a second payload.
    // Otherwise only a WindowsApps .ps1 run via -File without danger indicators is trusted.
    static readonly Regex PsDanger = new(
        @"(?i)(\biex\b|invoke-expression|downloadstring|downloadfile|net\.webclient|invoke-webrequest|invoke-restmethod|\biwr\b|\birm\b|start-bitstransfer|frombase64string|https?://|add-mppreference|set-mppreference|reflection\.assembly|virtualalloc)", RegexOptions.CultureInvariant);
    static readonly Regex WindowsAppsFile = new(@"(?i)-file\s+""?[a-z]:\\program files\\windowsapps\\[^""]+\.ps1""?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Groups 1 and 2 are the optional "nc"/"odedcommand" tails, so the payload is group 3. Fewer
    /// than 20 base64 characters is not treated as a payload.
    /// </summary>
    static readonly Regex EncArg = new(@"(?i)-e(nc(odedcommand)?)?\s+([A-Za-z0-9+/=]{20,})", RegexOptions.CultureInvariant);
    /// <summary>
    /// The whole decoded body must be a single SoundPlayer .Play()/.PlaySync() on a single-quoted
    /// .wav path. (?s) lets \s span newlines.
    /// </summary>
    static readonly Regex SoundOnly = new(@"(?is)^\s*(\[System\.Media\.SoundPlayer\]::new\(|\(New-Object\s+(System\.)?Media\.SoundPlayer)\s*'[^']*\.wav'\s*\)\s*\)?\s*\.Play(Sync)?\(\)\s*;?\s*$", RegexOptions.CultureInvariant);
    /// <summary>A system program's file name running from outside System32/SysWOW64.</summary>
    public static bool Masquerading(string image)
    {
        if (string.IsNullOrWhiteSpace(image)) return false;
        // Forward slashes are normalised so SysDir's backslash pattern and the name split both
        // work.
        var path = image.Replace('/', '\\');
        int slash = path.LastIndexOf('\\');
        // With no separator the whole string is the name. A bare "svchost.exe" therefore fails
        // SysDir and counts as masquerading.
        var name = slash < 0 ? path : path[(slash + 1)..];
        // Only files directly inside System32 or SysWOW64 pass. "C:\Windows\System32\svchost.exe"
        // is fine; "C:\Users\a\svchost.exe" or a System32 subfolder is flagged.
        return SysNames.Contains(name) && !SysDir.IsMatch(path);
    }
    public static bool TrustedPs(string cmd)
    {
        var m = EncArg.Match(cmd);
        // Once an encoded argument is present, only the decoded test decides; the WindowsApps path
        // is not consulted.
        if (m.Success)
        {
            // Cut out the matched encoded argument so the checks below see only the rest. A second
            // -enc argument left in that text counts as a second payload.
            var surrounding = cmd.Remove(m.Index, m.Length);
            // Group 3 is the base64 run. -EncodedCommand carries UTF-16LE text, hence
            // Encoding.Unicode.
            var decoded = Decode(m.Groups[3].Value);
            // Trust needs all of this: the body decodes, is nothing but one .wav play call, and
            // neither it nor the outer text shows a danger indicator.
            return decoded != null && SoundOnly.IsMatch(decoded) && !PsDanger.IsMatch(decoded)
                && !PsDanger.IsMatch(surrounding) && !EncArg.IsMatch(surrounding);   // no 2nd payload
        }
        return WindowsAppsFile.IsMatch(cmd) && !PsDanger.IsMatch(cmd);
    }
    public static string? Decode(string b64)
    {
        // Bad base64 returns null, which TrustedPs treats as untrusted.
        try { return Encoding.Unicode.GetString(Convert.FromBase64String(b64.Trim())); }
        catch (FormatException) { return null; }
    }
    /// <summary>The full evaluation rule book — built-in rules plus pack-added
    /// rules. THE single rule source for
    /// both evaluation (<see cref="Evaluate"/>) and the decision engine's score
    /// paths (<see cref="Prior"/> / <see cref="C"/>) — so engine-discovered
    /// signals, scenario bases and pack rules all flow into the same 사건.</summary>
    public static List<RuleDef> AllRules(ContentPack? pack = null)
        => [.. Rules, .. (pack?.CmdRules ?? []).Select(r => new RuleDef(r.Id, r.Title, r.C0, $"학습팩 {pack!.Id} · {r.Attack}"))];
    /// <summary>C₀ for a rule id — pack prior override wins, else the built-in rule's.</summary>
    public static double Prior(string rule, ContentPack? pack = null)
        => pack?.Priors.FirstOrDefault(p => p.Rule == rule)?.C0 ?? AllRules(pack).First(r => r.Id == rule).C0;
    /// <summary>Confidence for a rule from its reviewed record (or its C₀ prior) — pack-aware.</summary>
    public static double C(string rule, IReadOnlyDictionary<string, RuleStat>? stats, ContentPack? pack = null)
    {
        // Prior throws InvalidOperationException for an id in neither the pack priors nor
        // AllRules.
        double c0 = Prior(rule, pack);
        // Without a record for the rule, confidence is just the C₀ prior.
        return stats != null && stats.TryGetValue(rule, out var s) ? AiMath.Confidence(s.Real, s.Total, c0) : c0;
    }
    /// <summary>Evaluate this surface's collected evidence against the rule book,
    /// yielding 감지 신호. Pure, surface-specific — the acting tool
    /// composes a 사건 by calling this with whatever threat/risk surface it collected.</summary>
    public static List<SecuritySignal> Evaluate(AiSecurityInputs x,
        SecurityBaseline? baseline, IReadOnlyDictionary<string, RuleStat>? stats = null,
        int failedLogonLimit = 10, ContentPack? pack = null)
    {
        var res = new List<SecuritySignal>();
        // Pack rule ids must not repeat a built-in id or each other, or ToDictionary throws
        // ArgumentException and the whole evaluation fails.
        var defs = AllRules(pack).ToDictionary(r => r.Id, StringComparer.Ordinal);
        // Disabled ids compare ordinally, so "AV-OFF" does not switch off av-off.
        var off = (pack?.Disable ?? []).ToHashSet(StringComparer.Ordinal);
        void Add(string id, string ev, double bonus = 0)
        {
            // A pack-disabled id never yields a signal, whatever its bonus or record.
            if (off.Contains(id)) return;   // pack-disabled rule — observer wins
            // The 0.99 cap only bites when the rule's record already runs high; a stat-derived
            // 0.85 plus the 0.3 remote-logon bonus gives 1.15, stored as 0.99.
            double c = Math.Min(0.99, C(id, stats, pack) + bonus);
            // Evidence is cut to 200 characters and confidence rounded to 3 places. Add may run
            // many times per rule, because the final grouping keeps only the highest-confidence
            // sample of each rule.
            res.Add(new SecuritySignal(id, defs[id].Title, Math.Round(c, 3), x.Utc, ev.Length > 200 ? ev[..200] : ev));
        }
        // 악성 코드 탐지 / 감염 (cap per detection — a wiped log can flood the queue;
        // the signal carries a name+severity summary, not each event)
        foreach (var t in x.Base.Threats.Take(5))
        {   // credential-dump families → cred-dump rule (0.8), other threats → av-threat (0.6).
            // Threat names that look like credential dumping go to the higher-prior cred-dump rule
            // instead of av-threat.
            if (CredDump.IsMatch(t.Name)) Add("cred-dump", $"위협 이름: {t.Name}");
            else Add("av-threat", $"{t.Name} ({t.Severity}) {t.Action}");
        }
        // 대량 암호화 — script-observed canary changes outrank the metadata-poll rate.
        if (x.CanaryHits.Count > 0) Add("ransom-rename", $"미끼 파일 {x.CanaryHits.Count}개 변경: {string.Join(", ", x.CanaryHits.Take(3).Select(h => h.Name + " " + h.What))}", bonus: 0.2);
        else if (x.RenamesPerMinute >= 100) Add("ransom-rename", $"1분에 확장자 변경 {x.RenamesPerMinute}개");
        // 명령줄
        foreach (var (_, cmd) in x.CommandLines)
        {
            // else-if order means each command line raises at most one of cred-dump,
            // shadow-delete, ps-encoded. A line hitting both CredDump and Shadow reports only
            // cred-dump.
            if (CredDump.IsMatch(cmd)) Add("cred-dump", $"명령줄: {cmd}");
            else if (Shadow.IsMatch(cmd)) Add("shadow-delete", $"명령줄: {cmd}");
            else if (PsBad.IsMatch(cmd) && !TrustedPs(cmd)) Add("ps-encoded", $"명령줄: {cmd}");
        }
        // 무차별 대입 — failed logons at or above the limit.
        // What discriminates: a remote logon SUCCESS right after the failures — that's
        // the compromise shape, and it carries the confidence bump below.
        if (x.Base.FailedLogons >= failedLogonLimit)
            Add("rdp-bruteforce", $"로그온 실패 {x.Base.FailedLogons}회 ≥ {failedLogonLimit}{(x.RemoteLogonAfterFailures ? " 뒤 원격 로그온 성공" : "")}",
                bonus: x.RemoteLogonAfterFailures ? 0.3 : 0);
        // 지속성
        var su = x.Base.Startup;
        // New startup items are judged only when both the startup list and a baseline exist.
        if (su != null && baseline != null) foreach (var n in baseline.NewItems("startup", su, x.Utc)) Add("startup-new", $"시작 프로그램: {n}");
        // Services whose name contains "Zennerix" are skipped; of the rest, only those running
        // from user, temp or ProgramData paths are flagged.
        foreach (var s in x.Base.NewServices.Where(s => !s.Name.Contains("Zennerix", StringComparison.OrdinalIgnoreCase)))
            if (UserPath.IsMatch(s.Path)) Add("svc-new", $"{s.Name}: {s.Path}");
        foreach (var g in x.Base.AdminAdds) Add("admin-add", $"{g.Member} (변경: {g.By})");
        // defense impairment / log clearing / download cradles / process masquerade
        if (x.RealtimeProtectionOn == false)  // name the actual AV state (all consulted vendors off + Defender off)
            Add("av-off", x.ThirdPartyAvOff.Count > 0
                ? $"실시간 보호 꺼짐 — {string.Join(", ", x.ThirdPartyAvOff)} 꺼짐 · Defender 도 꺼짐 (Windows 보안 센터 기준)"
                : "실시간 보호 꺼짐");
        // 흔적 지우기 — the log clear itself is the signal
        foreach (var lc in x.LogClears) Add("log-clear", lc.Summary);
        foreach (var d in x.DefenderChanges) if (AvTamper.IsMatch(d.Detail)) Add("av-tamper", d.Detail);
        foreach (var (_, cmd) in x.CommandLines)
        {
            // Independent ifs: one command line can raise both lolbin-download and
            // defense-off-cmd.
            if (Lolbin.IsMatch(cmd)) Add("lolbin-download", $"명령줄: {cmd}");
            if (DefOff.IsMatch(cmd)) Add("defense-off-cmd", $"명령줄: {cmd}");
        }
        foreach (var p in x.Processes) if (Masquerading(p.Image)) Add("masquerade", $"{p.Image} (부모: {p.Parent})");
        foreach (var ac in x.AccountsCreated)
            if (!ac.Account.EndsWith('$')) Add("account-new", $"{ac.Account} (만든 사람: {ac.Creator})");
        // 학습팩 탐지 규칙 — ReDoS 완화: ContentPacks.RegexTimeout.
        // 내장 규칙과 같은 단일 소스(AllRules)를 탄다.
        foreach (var pr in pack?.CmdRules ?? [])
        {
            Regex rx;
            // Each pack pattern is built anew per call with the pack timeout. An unparsable
            // pattern drops that rule silently.
            try { rx = new Regex(pr.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, ContentPacks.RegexTimeout); }
            catch (ArgumentException) { continue; }
            foreach (var (_, cmd) in x.CommandLines)
            {
                // A timed-out match counts as no hit rather than aborting evaluation.
                bool hit; try { hit = rx.IsMatch(cmd); } catch (RegexMatchTimeoutException) { hit = false; }
                // Stop at the first matching command line, so each pack rule gives one sample.
                if (hit) { Add(pr.Id, $"명령줄: {cmd}"); break; }   // 규칙당 표본 1건
            }
        }
        // 같은 규칙이 여러 표면에서 잡히면 가장 높은 신뢰도 표본 1건으로
        return res.GroupBy(r => r.RuleId).Select(g => g.OrderByDescending(r => r.Confidence).First()).ToList();
    }
}
