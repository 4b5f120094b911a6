using Zennerix.Core.Security;

namespace Zennerix.Core.AI;

// 공격을 흉내 낸 입력을 실제 탐지 경로에 흘려, 알려진 공격이 잡히는지와 사람에게 보낼 문장이 맞는지를 함께 본다. 네트워크를 쓰지 않는다.
public static class AttackReplay
{
    /// <summary>
    /// Builds a fresh SecuritySignals on every call, so each Make(t) gets its own instance and
    /// changes from one replay never carry into the next.
    /// </summary>
    static SecuritySignals S(Action<SecuritySignals> f)
    { var s = new SecuritySignals(); f(s); return s; }

    // 정상 입력을 흘렸을 때 기대한 규칙이 잘못 울리는지 본다
    public static (bool falseAlarm, string basis) RunBenign(Scenario s, DateTime nowUtc)
    {
        // Only the raw rule output is checked here. There is no stats argument and no correlation
        // step, so a false alarm counts even if correlation would have dropped it.
        var sig = SecurityRuleBook.Evaluate(s.Make(nowUtc), new SecurityBaseline { StartedUtc = nowUtc.AddDays(-40) })
            .FirstOrDefault(x => x.RuleId == s.ExpectRule);
        // The first value is true only when the expected rule fired on this harmless input. In
        // that case basis carries that rule's evidence; otherwise it says the rule stayed silent.
        return (sig != null, sig == null ? "울리지 않음" : "오탐: " + sig.Evidence);
    }

    /// <summary>
    /// Make receives the replay time, and each scenario stamps its events with it. ExpectRule is
    /// compared against RuleId, and in the benign list it names the rule that must stay silent.
    /// </summary>
    public sealed record Scenario(string Id, string Title, string ExpectRule, Func<DateTime, AiSecurityInputs> Make);

    /// <summary>
    /// Detected and RuleHit are independent. A scenario can hit its expected rule and still not be
    /// Detected, or be Detected through a different rule.
    /// </summary>
    public sealed record ReplayResult(string Id, string Title, bool Detected, bool RuleHit, SecLevel Level, string Basis);

    // 실제 탐지 경로를 통과시킨다. 시간은 입력에 실어 보내고 장치의 시계는 쓰지 않는다.
    public static ReplayResult Run(Scenario s, DateTime nowUtc,
        IReadOnlyDictionary<string, RuleStat>? stats = null)
    {
        // The start is derived from nowUtc on every call, so the baseline is always 40 days old
        // relative to the replay time, whatever time is passed in.
        var baseline = new SecurityBaseline { StartedUtc = nowUtc.AddDays(-40) }; // 기준선이 충분히 자란 상태
        // stats is handed through unchanged, including when it is null.
        var sigs = SecurityRuleBook.Evaluate(s.Make(nowUtc), baseline, stats);
        var confirmed = SecurityAi.Correlate("replay", sigs); // 같은 상관분석 경로
        // With nothing confirmed, both flags are false, whatever the raw signals held.
        if (confirmed.Count == 0) return new ReplayResult(s.Id, s.Title, false, false, SecLevel.정보, "신호 없음");
        // OrderByDescending is a stable sort, so when several confirmed items share the top risk,
        // the one Correlate returned first wins.
        var top = confirmed.OrderByDescending(x => x.Risk).First();
        // Detected is the first element of Audience for the top level alone. RuleHit looks at the
        // uncorrelated signals, so the two flags answer different questions.
        return new ReplayResult(s.Id, s.Title, SecurityAi.Audience(top.Level).Item1, sigs.Any(x => x.RuleId == s.ExpectRule), top.Level, top.RiskBasis);
    }

    // 시나리오는 매번 새로 만든다: 사건은 시작 시각을 기준으로 묶이므로 고정된 과거 시각을 쓰면,
    // 더 최근의 사건이 있을 때 다른 사건에 합쳐져 결과가 달라진다.
    public static readonly IReadOnlyList<Scenario> All = new[]
    {
        new Scenario("r1", "랜섬웨어 대량 암호화", "ransom-rename", t => new AiSecurityInputs { Utc = t,
            CanaryHits = { new CanaryHit($"~$zennerix_0001_장부.docx", "이름 바뀜(확장자 추가)") }, RenamesPerMinute = 400,
            CommandLines = { (t, "vssadmin.exe delete shadows /all /quiet") } }),
        new Scenario("r2", "자격 증명 덤프", "cred-dump", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"rundll32 C:\Windows\System32\comsvcs.dll, MiniDump 624 C:\temp\lsass.dmp full") } }),
        new Scenario("r3", "원격 접속 무차별 대입", "rdp-bruteforce", t => new AiSecurityInputs { Utc = t,
            Base = S(s => s.FailedLogons = 250), RemoteLogonAfterFailures = true }),
        new Scenario("r4", "시작 프로그램 지속성", "startup-new", t => new AiSecurityInputs { Utc = t,
            Base = S(s => s.Startup = new() { @"Run: updater=C:\Users\a\AppData\Roaming\upd.exe" }),
            CommandLines = { (t, @"powershell -ExecutionPolicy Bypass -File C:\Users\a\AppData\Roaming\s.ps1") } }),
        new Scenario("r5", "백신 끄기 시도", "av-off", t => new AiSecurityInputs { Utc = t,
            RealtimeProtectionOn = false, Base = S(s => s.Threats.Add(new ThreatEvent(t, "Trojan:Win32/Agent", "High", @"C:\x.exe", "차단 안 됨"))) }),
        new Scenario("r6", "의심 PowerShell 인코딩 명령", "ps-encoded", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, "powershell -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAIABOAGUAdAAuAFcAZQBiAEMAbABpAGUAbgB0ACkA") } }),
        new Scenario("r7", "새 관리자 계정 생성", "admin-add", t => new AiSecurityInputs { Utc = t,
            Base = S(s => { s.AdminAdds.Add(new GroupAddEvent(t, "svc_backup", "user1")); s.FailedLogons = 12; }) }),
        new Scenario("r8", "의심 경로 서비스 설치", "svc-new", t => new AiSecurityInputs { Utc = t,
            Base = S(s => s.NewServices.Add(new ServiceEvent(t, "WinUpdSvc", @"C:\Users\Public\AppData\Local\Temp\svc.exe", "LocalSystem"))),
            CommandLines = { (t, "powershell -ExecutionPolicy Bypass -c iex (New-Object Net.WebClient).DownloadString('http://x')") } }),
        new Scenario("r9", "복원 지점 삭제", "shadow-delete", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, "wmic shadowcopy delete"), (t, "wbadmin delete catalog -quiet") } }),
        new Scenario("r10", "백신이 잡은 악성코드", "av-threat", t => new AiSecurityInputs { Utc = t,
            Base = S(s => s.Threats.Add(new ThreatEvent(t, "Ransom:Win32/LockBit", "Severe", @"C:\Users\a\x.exe", "격리됨"))) }),
        new Scenario("r11", "침입 뒤 보안 로그 지우기", "log-clear", t => new AiSecurityInputs { Utc = t,
            LogClears = { (t, "보안 로그 지움 (1102, 계정 admin)") } }),
        new Scenario("r12", "wevtutil 로 시스템 로그 지우기", "log-clear", t => new AiSecurityInputs { Utc = t,
            LogClears = { (t, "System 로그 지움 (104)") }, CommandLines = { (t, "wevtutil.exe cl System") } }),
        new Scenario("r13", "Defender 실시간 보호 끄기", "av-tamper", t => new AiSecurityInputs { Utc = t,
            DefenderChanges = { (t, "실시간 보호 꺼짐 (5001)") } }),
        new Scenario("r14", "Defender 검사 제외 경로 추가", "av-tamper", t => new AiSecurityInputs { Utc = t,
            DefenderChanges = { (t, @"설정 변경 (5007): HKLM\SOFTWARE\Microsoft\Windows Defender\Exclusions\Paths\C:\Users\Public = 0x0") } }),
        new Scenario("r15", "certutil 로 악성 파일 받기", "lolbin-download", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"certutil.exe -urlcache -split -f http://198.51.100.7/a.exe C:\Users\Public\a.exe") } }),
        new Scenario("r16", "mshta 로 원격 스크립트 실행", "lolbin-download", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, "mshta.exe https://example.invalid/p.hta") } }),
        new Scenario("r17", "방화벽 전부 끄기", "defense-off-cmd", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, "netsh advfirewall set allprofiles state off") } }),
        new Scenario("r18", "UAC 끄기·원격 데스크톱 켜기", "defense-off-cmd", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"reg add HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System /v EnableLUA /t REG_DWORD /d 0 /f"),
                             (t, @"reg add ""HKLM\SYSTEM\CurrentControlSet\Control\Terminal Server"" /v fDenyTSConnections /t REG_DWORD /d 0 /f") } }),
        new Scenario("r19", "사용자 폴더의 가짜 svchost", "masquerade", t => new AiSecurityInputs { Utc = t,
            Processes = { new ProcessEvent(t, @"C:\Users\a\AppData\Roaming\svchost.exe", @"C:\Windows\explorer.exe", "svchost.exe -k netsvcs") } }),
        new Scenario("r20", "임시 폴더의 가짜 lsass", "masquerade", t => new AiSecurityInputs { Utc = t,
            Processes = { new ProcessEvent(t, @"C:\Windows\Temp\lsass.exe", @"C:\Windows\System32\cmd.exe", "lsass.exe") } }),
        new Scenario("r21", "숨은 백도어 계정 만들기", "account-new", t => new AiSecurityInputs { Utc = t,
            AccountsCreated = { (t, "support_tmp", "admin") },
            Base = S(s => s.AdminAdds.Add(new GroupAddEvent(t, "support_tmp", "admin"))) }),
        // 실제 기록은 명령을 따옴표로 싸서 실행 파일의 전체 경로로 남긴다
        new Scenario("r23", "실제 기록 형식: 방화벽 끄기", "defense-off-cmd", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"""C:\Windows\system32\netsh.exe"" advfirewall set allprofiles state off") } }),
        new Scenario("r24", "실제 기록 형식: 복원 지점 삭제", "shadow-delete", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"""C:\Windows\system32\vssadmin.exe"" delete shadows /all /quiet") } }),
        new Scenario("r25", "실제 기록 형식: mshta 원격 실행", "lolbin-download", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"""C:\Windows\System32\mshta.exe"" https://example.invalid/p.hta") } }),
        new Scenario("r22", "명령으로 새 계정 만들기", "account-new", t => new AiSecurityInputs { Utc = t,
            AccountsCreated = { (t, "helpdesk", "user1") }, CommandLines = { (t, "net user helpdesk P@ssw0rd /add") } }),
    };

    /// <summary>
    /// These scenarios are meant for RunBenign, where a fired ExpectRule counts as a false alarm.
    /// They are built through Make on each run, the same way as All.
    /// </summary>
    public static readonly IReadOnlyList<Scenario> Benign = new[]
    {
        new Scenario("b1", "Windows 업데이트 뒤 정상 서비스 기록", "log-clear", t => new AiSecurityInputs { Utc = t,
            Base = S(s => s.NewServices.Add(new ServiceEvent(t, "edgeupdate",
                @"C:\Program Files (x86)\Microsoft\EdgeUpdate\MicrosoftEdgeUpdate.exe", "LocalSystem"))) }),
        new Scenario("b2", "Defender 정의 업데이트 설정 기록", "av-tamper", t => new AiSecurityInputs { Utc = t,
            DefenderChanges = { (t, @"설정 변경 (5007): HKLM\SOFTWARE\Microsoft\Windows Defender\Signature Updates\SignatureType = 0x1") } }),
        new Scenario("b3", "certutil 로 인증서 확인 (내려받기 없음)", "lolbin-download", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"certutil.exe -hashfile C:\Users\a\Downloads\setup.exe SHA256") } }),
        // 방화벽을 다시 켜는 것 (강화)은 잠그는 것과 낱말이 같지만 방향이 반대다
        new Scenario("b4", "방화벽 켜기 (강화)", "defense-off-cmd", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, "netsh advfirewall set allprofiles state on") } }),
        new Scenario("b5", "정상 위치의 svchost", "masquerade", t => new AiSecurityInputs { Utc = t,
            Processes = { new ProcessEvent(t, @"C:\Windows\System32\svchost.exe", @"C:\Windows\System32\services.exe", "svchost.exe -k netsvcs -p") } }),
        // 방화벽을 다시 켜는 것(강화)은 잠그는 것과 경로의 낱말이 같다
        new Scenario("b7", "실제 기록 형식: 방화벽 켜기", "defense-off-cmd", t => new AiSecurityInputs { Utc = t,
            CommandLines = { (t, @"""C:\Windows\system32\netsh.exe"" advfirewall set allprofiles state on") } }),
        // 컴퓨터 계정은 정상 이름으로 붙는다
        new Scenario("b6", "컴퓨터 계정(끝이 $)", "account-new", t => new AiSecurityInputs { Utc = t,
            AccountsCreated = { (t, "PC01$", "SYSTEM") } }),
    };
}
