using System.Text.RegularExpressions;
using Zennerix.Core.AI;
using Zennerix.Core.Changes;
using Zennerix.Core.Results;

namespace Zennerix.Core.Diagnostics;

/// <summary>
/// 내 사용 방식 보안 진단 — 사람이 이미 한 선택의 평가만 맡긴다.
/// 머신러닝으로 넣지 않고 규칙으로 판정한다.
/// </summary>
public static partial class UsageSecurity
{
    /// <summary>관리자 계정이 이보다 많으면 주의 — 표준 사용자 사용 권장.</summary>
    public const int AdminWarnCount = 2;

    /// <summary>의심 변경은 이 신뢰도 이상만 진단으로 올린다 (근거 없는 낙인 금지).</summary>
    public const double StrongSuspect = 0.6;

    /// <summary>가장 흔히 악용되는 Windows 실행 파일 (MITRE Living off the Land).</summary>
    private static readonly string[] RiskyProc =
        ["powershell.exe", "pwsh.exe", "cmd.exe", "rundll32.exe", "regsvr32.exe",
         "mshta.exe", "wscript.exe", "cscript.exe", "certutil.exe", "bitsadmin.exe"];

    /// <summary>제외하면 악성 코드 검사 자체가 무력화되는 대표 위치.</summary>
    private static readonly string[] RiskyFolders =
        ["\\temp", "\\tmp", "\\downloads", "\\appdata\\local\\temp", "\\users\\public",
         "\\windows\\temp", "\\programdata"];

    /// <summary>제외하면 악성 실행 파일이 그대로 통과하는 확장자.</summary>
    private static readonly string[] RiskyExt =
        [".exe", ".dll", ".ps1", ".bat", ".cmd", ".js", ".vbs", ".hta", ".scr", ".msi", ".lnk"];

    /// <summary>
    /// Matches only a bare drive such as "C:" or "d:\". Any folder after the colon fails the match.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:\\?$")]
    private static partial Regex DriveRoot();

    /// <summary>제외 항목 하나의 위험 사유 — 위험하지 않으면 null. (UI 에서도 사용)</summary>
    public static string? Risky(string entry)
    {
        var e = entry.Trim();

        // The slice below depends on this prefix being four characters long. If the label text
        // changes, the index must change with it.
        if (e.StartsWith("확장자:", StringComparison.Ordinal))
        {
            var v = e[4..].Trim().ToLowerInvariant();
            // Adding the dot lets "exe" and ".exe" both hit the list. Contains on the array is
            // case-sensitive, which is why the value is lower-cased first.
            if (!v.StartsWith('.')) v = "." + v;
            return RiskyExt.Contains(v) ? $"실행 파일 확장자 {v} 전체 제외" : null;
        }
        if (e.StartsWith("프로세스:", StringComparison.Ordinal))
        {
            // Only the file name after the last separator is kept, so
            // "C:/Windows/System32/cmd.exe" is judged as "cmd.exe". The index 5 matches the
            // five-character prefix.
            var name = e[5..].Trim().Replace('/', '\\').Split('\\').Last().ToLowerInvariant();
            return RiskyProc.Contains(name) ? $"Windows 기본 도구 {name} 제외 (공격에 자주 쓰임)" : null;
        }

        // This check runs on the trimmed original entry, before separators are rewritten below.
        if (DriveRoot().IsMatch(e)) return "드라이브 전체 제외";

        // Trailing separators are dropped so that "C:\Temp\" ends with "\temp" just like "C:\Temp"
        // does.
        var p = e.ToLowerInvariant().Replace('/', '\\').TrimEnd('\\');
        if (p.Contains('%'))
            p = p.Replace("%temp%", "\\temp").Replace("%tmp%", "\\tmp")
                 .Replace("%userprofile%", "\\users\\x").Replace("%programdata%", "\\programdata");
        // && binds tighter than ||. Any listed folder matches at the end of the path, but a
        // subfolder inside it matches only for the three temp folders. So "c:\windows\temp\a" and
        // "c:\programdata" are flagged, while "c:\programdata\app" is not.
        foreach (var bad in RiskyFolders)
            if (p.EndsWith(bad, StringComparison.Ordinal) || p.Contains(bad + "\\", StringComparison.Ordinal)
                && (bad is "\\temp" or "\\appdata\\local\\temp" or "\\windows\\temp"))
                return $"누구나 파일을 넣을 수 있는 폴더 ({e})";
        return null;
    }

    /// <summary>
    /// Each check adds a row only when its snapshot value is known. A null value leaves the check
    /// out instead of reporting the setting as off.
    /// </summary>
    public static void Evaluate(SystemSnapshot s, ResultSet r)
    {
        // ── 변조 보호: 악성 코드가 꺼서는 안 될 창구를 차단한다 (꺼지면 위험) ──
        if (s.DefenderRealTime == true)
        {
            // Tamper protection is judged only while real-time protection is on. An unknown tamper
            // state adds no row.
            if (s.DefenderTamperProtected == true)
                r.Add("보안", "변조 보호 (Tamper Protection)", Status.Ok, "켜져 있음");
            else if (s.DefenderTamperProtected == false)
                r.Add("보안", "변조 보호 (Tamper Protection)", Status.Warn, "꺼져 있음",
                    "① Windows 보안 > 바이러스 및 위협 방지 > [설정 관리]를 엽니다 ② '변조 보호'를 켬으로 바꿉니다 ③ Zennerix [다시 점검]으로 확인합니다 — 꺼져 있으면 악성 프로그램이 백신 설정을 몰래 바꿀 수 있습니다 (Windows 가 프로그램이 대신 켜지 못하게 막아 둔 설정이라 직접 켜야 함)");
        }

        // ── 백신 검사 제외: 악성 파일이 숨는 가장 흔한 경로 (MITRE T1564) ──
        if (s.AvExclusions is { } ex)
        {
            // The count covers every risky entry, but the text shows only the first four reasons.
            var bad = ex.Select(e => (e, Why: Risky(e))).Where(x => x.Why is not null).ToList();
            if (bad.Count > 0)
                r.Add("보안", "백신 검사 제외", Status.Warn,
                    $"위험한 제외 {bad.Count}개: {string.Join(" · ", bad.Take(4).Select(x => x.Why))}",
                    "① 아는 프로그램이 넣은 제외인지 확인합니다 (회사 프로그램이면 IT 담당자) ② 모르는 항목이면 Zennerix '변경 추적'에서 [되돌리기] 또는 Windows 보안 > 바이러스 및 위협 방지 > 설정 관리 > 제외에서 뺍니다 ③ [다시 점검]으로 확인합니다");
            else if (ex.Count > 0)
                r.Add("보안", "백신 검사 제외", Status.Info, $"{ex.Count}개 (위험한 항목 없음)");
            else
                r.Add("보안", "백신 검사 제외", Status.Ok, "없음");
        }

        // ── 기본 관리자(Administrator) 계정: 가장 자주 공격받는 이름 ──
        if (s.BuiltInAdminEnabled is { } builtInOn)
        {
            if (builtInOn)
                r.Add("보안", "기본 관리자 계정 (Administrator)", Status.Warn, "켜져 있음",
                    "① 이 계정으로 로그인해 쓰고 있다면 먼저 다른 관리자 계정을 만들고 그 계정으로 로그인합니다 ② 관리자 명령 프롬프트에서 net user Administrator /active:no 로 끕니다 (이름이 바뀐 PC 는 그 이름) ③ [다시 점검]으로 확인합니다 — 누구나 아는 이름이라 암호 추측 공격의 첫 표적입니다");
            else
                r.Add("보안", "기본 관리자 계정 (Administrator)", Status.Ok, "꺼져 있음");
        }
        // ── 관리자 계정 수: 많을수록 하나가 털렸을 때 피해가 크다 ──
        if (s.LocalAdmins is { } adm)
        {
            // Disabled accounts are not counted. With the limit of 2, three active administrators
            // already warn. The name list stops at six and appends "…".
            var act = adm.Where(a => !a.Disabled).ToList();
            var names = $"{act.Count}개: " + string.Join(", ", act.Take(6).Select(a => a.Name))
                      + (act.Count > 6 ? " …" : "");
            if (act.Count > AdminWarnCount)
                r.Add("보안", "관리자 계정 수", Status.Warn, names,
                    "① 목록에서 모르는 계정이 있는지 확인합니다 ② 평소 쓰는 계정은 '표준 사용자'로 바꾸고 관리자는 1~2개만 둡니다 (설정 > 계정 > 기타 사용자 > 계정 유형 변경) ③ 모르는 계정은 IT 담당자와 확인한 뒤 끕니다 — 관리자 계정이 많을수록 하나가 털렸을 때 PC 전체가 넘어갑니다");
            else
                r.Add("보안", "관리자 계정 수", Status.Info, names);
        }

        // ── 공격 차단 규칙 (ASR): Defender 가 켜져 있을 때 쓸 수 있다 ──
        if (s.DefenderRealTime == true)
        {
            var asr = s.AsrModes;
            if (asr is not null)
            {
                // Mode 1 means block and 2 means audit only. A rule missing from the dictionary
                // reads as -1 and counts as neither. Only blocking satisfies a standard rule, so 2
                // of 3 standard rules blocking plus one in audit still warns.
                var std = AsrHelper.Rules.Where(x => x.Standard).ToList();
                var stdOn = std.Count(x => Mode(asr, x.Id) == 1);
                var block = AsrHelper.Rules.Count(x => Mode(asr, x.Id) == 1);
                var audit = AsrHelper.Rules.Count(x => Mode(asr, x.Id) == 2);
                var line = $"차단 {block}개 · 기록만 {audit}개 (표준 보호 {stdOn}/{std.Count} 차단)";
                if (stdOn < std.Count)
                    r.Add("보안", "공격 차단 규칙 (ASR)", Status.Warn, line,
                        "① [공격 차단 규칙] 도우미를 엽니다 ② 추천대로 승인합니다 — 표준 보호 3개(취약 드라이버·암호 훔치기·WMI 숨기)는 바로 차단, 나머지는 '기록만'으로 며칠 지켜본 뒤 차단 ③ 언제든 [되돌리기] — Windows 에 들어 있는 Microsoft Defender 기능이라 별도 비용이 없습니다");
                else
                    r.Add("보안", "공격 차단 규칙 (ASR)", Status.Ok, line);
            }
        }

        // ── 탐지 기록: 꺼져 있으면 신호 규칙이 판정을 못 한다 ──
        if (s.CmdLineAudit is { } cl && s.ScriptBlockLogging is { } ps)
        {
            // Both settings must be on. If either is off, the warning states each one separately.
            if (cl && ps)
            {
                r.Add("보안", "탐지 기록 (명령줄·PowerShell)", Status.Ok, "켜져 있음");
            }
            else
                r.Add("보안", "탐지 기록 (명령줄·PowerShell)", Status.Warn,
                    $"명령줄 기록 {(cl ? "켜짐" : "꺼짐")} · PowerShell 기록 {(ps ? "켜짐" : "꺼짐")}",
                    "① [탐지 기록 켜기]를 승인합니다 ② 이제 '의심 PowerShell'·'Windows 내장 도구로 내려받기' 같은 보안 규칙이 판정할 수 있습니다 — 꺼져 있으면 파일 없이 하는 공격(Windows 기본 도구 악용)을 알아채지 못합니다. 명령에 직접 적은 암호도 보안 로그에 남을 수 있습니다 (관리자만 읽음)");
        }

        // ── 랜섬웨어 방지: 문서·사진 폴더를 보호한다 (꺼져 있으면 주의) ──
        if (s.DefenderRealTime == true && CfaHelper.ToMode(s.CfaMode) is { } cfa)
        {
            // Every mode other than On, audit included, is reported only as Info.
            if (cfa == CfaMode.On)
                r.Add("보안", "랜섬웨어 방지 (제어된 폴더 액세스)", Status.Ok, "켜져 있음");
            else
                r.Add("보안", "랜섬웨어 방지 (제어된 폴더 액세스)", Status.Info,
                    $"{CfaHelper.ModeText(cfa)} — [랜섬웨어 방지] 도우미로 '기록만'부터 켜기를 권합니다");
        }

        // ── 자격 증명 보호: LSA 보호 / WDigest 평문 암호 ──
        if (s.LsaRunAsPpl is int lsa && s.WDigestLogonCredential is int wd)
        {
            // Plain-text WDigest is tested first, so it reports Danger even when LSA protection is
            // on.
            var lsaOn = LsaHelper.LsaOn(lsa);
            var digestBad = LsaHelper.WDigestBad(wd);
            var line = "LSA 보호 " + (lsaOn ? "켜짐" : "꺼짐") + " · WDigest 평문 암호 " + (digestBad ? "남김 (위험)" : "남기지 않음");
            if (digestBad)
                r.Add("보안", "자격 증명 보호 (LSA·WDigest)", Status.Danger, line,
                    "① [자격 증명 보호] 도우미를 승인합니다 (WDigest 끄기, 되돌리기 가능) ② PC 를 다시 시작합니다 — 지금은 로그인 암호가 메모리에 평문으로 남아 악성코드가 그대로 읽을 수 있습니다");
            else if (!lsaOn)
                r.Add("보안", "자격 증명 보호 (LSA·WDigest)", Status.Warn, line,
                    LsaHelper.CanTurnOnLsa(s.Build)
                        ? "① [자격 증명 보호] 도우미로 LSA 보호를 켭니다 (승인, 되돌리기 가능) ② PC 를 다시 시작합니다 ③ [다시 점검]으로 확인합니다 — 암호를 훔치는 도구(LSASS 덤프)를 막습니다. 아주 오래된 보안·스마트카드 프로그램은 안 될 수 있으니 문제가 생기면 [되돌리기]"
                        : "① 설정 > 개인 정보 및 보안 > Windows 보안 > 장치 보안 > 코어 격리 > '로컬 보안 기관 보호'를 켭니다 ② PC 를 다시 시작합니다 — 이 Windows 버전에서는 켜면 되돌리기가 어려워 Zennerix 가 대신 켜지 않습니다");
            else
                r.Add("보안", "자격 증명 보호 (LSA·WDigest)", Status.Ok, line);
        }
        if (s.ChangeSuspects is { } suspects)
        {
            // Entries with an empty Suspect never count. The threshold is inclusive, so exactly
            // 0.6 is strong. Results are sorted by confidence, the top three are shown, and
            // invariant formatting prints 0.75 as "0.75".
            var strong = suspects.Where(l => l.Suspect.Length > 0 && l.Confidence >= StrongSuspect)
                                 .OrderByDescending(l => l.Confidence).ToList();
            if (strong.Count > 0)
                r.Add("변경", "변경 뒤 생긴 문제 (원인 의심)", Status.Warn,
                    string.Join(" · ", strong.Take(3).Select(l => FormattableString.Invariant(
                        $"{l.Kind} '{l.Title}' 뒤 {l.Suspect} (신뢰도 {l.Confidence:0.00}{(l.SameTime > 0 ? $", 같은 때 바뀐 것 {l.SameTime}건" : "")})"))),
                    "① [변경 되돌리기 도우미]에서 의심 변경과 근거(전후 발생 수·시간 간격)를 봅니다 ② 그 변경만 골라 되돌립니다 (드라이버 롤백·업데이트 제거는 복원 지점을 먼저 만들고, 보안 업데이트 제거는 위험이 높아 하나씩 승인) ③ PC 를 다시 시작하고 며칠 뒤 [다시 점검]으로 문제가 줄었는지 봅니다 — '의심'은 시간·규칙으로 계산한 추정이라 확정이 아닙니다");
            else if (suspects.Any(l => l.Suspect.Length > 0))
                r.Add("변경", "변경 뒤 생긴 문제 (원인 의심)", Status.Info,
                    $"약한 의심 {suspects.Count(l => l.Suspect.Length > 0)}건 (신뢰도 {StrongSuspect:0.0} 미만) — '변경 추적'에서 확인");
        }

        // ── 고장 예측: 시스템 상태 기록(메트릭)의 추세 판정 ──
        if (s.Predictions is { } preds)
        {
            // Only keys with the "disk." prefix count, and levels are matched by exact text.
            // Warning outranks watch. The insufficient-data Info appears only when every disk
            // prediction has that level; a mix gives Ok. With no disk keys, no row is added.
            var disk = preds.Where(p => p.Key.StartsWith("disk.", StringComparison.Ordinal)).ToList();
            var warn = disk.Where(p => p.Level == "경고").ToList();
            var watch = disk.Where(p => p.Level == "주의").ToList();
            if (warn.Count > 0)
                r.Add("디스크", "고장 예측 (추세)", Status.Danger,
                    string.Join(" · ", warn.Select(p => $"{p.Title}: {p.Basis}")),
                    "① 지금 백업합니다 (백업 도우미) ② 백업이 끝나면 디스크 교체를 준비합니다 ('교체 요청') — 오류가 늘거나 수명이 90일 안에 다할 것으로 계산됐습니다 (하루 기록의 추세)");
            else if (watch.Count > 0)
                r.Add("디스크", "고장 예측 (추세)", Status.Warn,
                    string.Join(" · ", watch.Select(p => $"{p.Title}: {p.Basis}")),
                    "① 백업이 최근인지 확인하고 없으면 지금 백업합니다 ② 몇 달 안에 교체를 계획합니다 — 수명이 180일 안에 다할 것으로 계산됐습니다");
            else if (disk.Count > 0 && disk.All(p => p.Level == "자료 부족"))
                r.Add("디스크", "고장 예측 (추세)", Status.Info, "자료 부족 — 하루 한 번 기록, 14일·10개 이상 쌓이면 계산");
            else if (disk.Count > 0)
                r.Add("디스크", "고장 예측 (추세)", Status.Ok, "이상 추세 없음");
        }
        return;

        // An absent rule returns -1 so it can never equal 1 or 2.
        int Mode(Dictionary<string, int> m, string id) => m.TryGetValue(id, out var v) ? v : -1;
    }
}
