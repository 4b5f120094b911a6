using System;
using System.Collections.Generic;
using System.Linq;
using Zennerix.Core.Security;

namespace Zennerix.Core.AI
{
    /// <summary>
    /// Ok is tri-state: null means the check could not be verified and is left out of the score;
    /// false still counts in the denominator. HardeningId must match a Catalog Id, or be null when
    /// no hardening applies.
    /// </summary>
    public sealed record PostureItem(string Id, string Title, int Weight, bool? Ok, string? HardeningId);

    /// <summary>
    /// 레지스트리 한 값 — 값은 DWORD 만 받는다(채용한 하드닝의 모든 설정이 DWORD).
    /// </summary>
    public sealed record RegEdit(string Key, string Name, int Value);

    /// <summary>
    /// 채용한 하드닝 하나 — 무엇을 어떻게 적용하고 되돌리는지. 카탈로그는 한 곳에 모아 둔다.
    ///
    /// Command 가 있는 것은 단순 레지스트리 값만으로 끝나지 않는다: defender-signature(정의 업데이트)·
    /// guest-off(net user)·audit-proc(auditpol).
    /// </summary>
    public sealed record Hardening(string Id, string Title, string Why,
        IReadOnlyList<RegEdit> Edits, string? Command, string? RevertTitle);

    /// <summary>
    /// 이 프로그램이 쓰는 보안 설정의 카탈로그와 보안 상태 점수 계산.
    /// 경로·값을 손으로 옮겨 적지 않고 이 목록을 통째로 참조한다.
    /// </summary>
    public static class SecurityPostureScore
    {
        /// <summary>
        /// Windows 감사 정책 레지스트리 키 — ProcessCreationGuid 는 '프로세스 생성' 감사.
        /// </summary>
        public const string AuditKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System\Audit";

        public const string ProcessCreationGuid = "{0CCE922B-69AE-11D9-BED3-505054503030}";

        /// <summary>
        /// Ids here are the join key for PostureItem.HardeningId in Items, so renaming one breaks
        /// that link. Entries with empty Edits do all their work through Command.
        /// InactivityTimeoutSecs 600 is 10 minutes, within the 15-minute limit the "lock" item
        /// checks.
        /// </summary>
        public static readonly IReadOnlyList<Hardening> Catalog = new[]
        {
            new Hardening("h-realtime", "백신 실시간 보호 켜기",
                "꺼져 있으면 악성코드를 실행 순간에 막지 못함",
                new[] { new RegEdit(
                    @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection",
                    "DisableRealtimeMonitoring", 0) },
                null, "정책 값 되돌리기"),

            new Hardening("h-firewall", "방화벽 3개 프로필 켜기", "외부에서 들어오는 연결을 막음",
                new[] {
                    new RegEdit(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\DomainProfile",
                        "EnableFirewall", 1),
                    new RegEdit(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile",
                        "EnableFirewall", 1),
                    new RegEdit(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\PublicProfile",
                        "EnableFirewall", 1) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-smb1", "SMBv1 끄기", "랜섬웨어 전파에 쓰인 옛 파일 공유 방식",
                new[] { new RegEdit(
                    @"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters", "SMB1", 0) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-rdp-nla", "원격 데스크톱 네트워크 인증(NLA) 켜기",
                "로그인 화면 전에 인증해 무차별 대입을 줄임",
                new[] { new RegEdit(
                    @"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp",
                    "UserAuthentication", 1) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-guest", "Guest 계정 끄기", "암호 없는 계정으로 들어오는 길을 막음",
                Array.Empty<RegEdit>(), Command: "guest-off", RevertTitle: "Guest 계정 다시 켜기"),

            new Hardening("h-autorun", "USB 자동 실행 끄기",
                "USB를 꽂을 때 프로그램이 저절로 실행되지 않게",
                new[] { new RegEdit(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                    "NoDriveTypeAutoRun", 0xFF) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-lock", "10분 뒤 화면 잠금", "자리를 비운 PC를 남이 쓰지 못하게",
                new[] { new RegEdit(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                    "InactivityTimeoutSecs", 600) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-psl", "PowerShell 스크립트 기록 켜기",
                "공격에 쓰인 스크립트를 나중에 확인할 수 있게 (탐지 규칙 ps-encoded 의 재료)",
                new[] { new RegEdit(
                    @"SOFTWARE\Policies\Microsoft\Windows\PowerShell\ScriptBlockLogging",
                    "EnableScriptBlockLogging", 1) },
                null, RevertTitle: "이전 값으로"),

            new Hardening("h-sig", "백신 정의 업데이트", "최신 악성코드를 알아보게",
                Array.Empty<RegEdit>(),
                Command: "defender-signature", RevertTitle: "되돌릴 것 없음 (정의 파일만 새로 받음)"),

            new Hardening("h-audit-proc", "프로세스 생성 기록·명령줄 켜기",
                "실행된 프로그램과 명령줄을 보안 로그(4688)에 남겨 자격 증명 탈취·복원 지점 삭제·의심 명령 " +
                "규칙이 판정할 수 있게 함. 주의: 명령에 직접 적은 암호 같은 값도 보안 로그에 남으며, " +
                "보안 로그는 관리자만 읽을 수 있음",
                new[] { new RegEdit(AuditKey, "ProcessCreationIncludeCmdLine_Enabled", 1) },
                Command: "audit-proc", RevertTitle: "명령줄 기록 값과 감사 설정을 이전 상태로"),
        };

        /// <summary>
        /// 보안 상태 점수. 확인 못 한 항목(Ok 가 null)은 분모·분자 어디에도 안 넣고
        /// 빠진 항목을 함께 돌려줘서 화면이 숨기지 않게 한다.
        /// 공식: 점수 = Σ가중치(Ok=true 인 항목) / Σ가중치(확인된 항목) × 100,
        /// 소수 첫째 자리까지 반올림(MidpointRounding.ToEven).
        /// </summary>
        public static (double? Score, string Text, List<PostureItem> Unknown) Score(IReadOnlyList<PostureItem> items)
        {
            var known = items.Where(i => i.Ok != null).ToList();
            // Kept separately so the caller can list what was excluded instead of silently
            // dropping it.
            var unknown = items.Where(i => i.Ok == null).ToList();
            // With nothing verified there is no denominator, so the score is null rather than 0,
            // which would look like a failing result.
            if (known.Count == 0) return (null, "확인된 항목 없음", unknown);
            // The Items weights sum to 110, not 100, so the score is a ratio of weights. Example:
            // realtime unknown and firewall false gives total 110 - 20 = 90, earned 70, score
            // 77.8.
            int total = known.Sum(i => i.Weight);
            int earned = known.Where(i => i.Ok == true).Sum(i => i.Weight);
            // Banker's rounding to one decimal: earned/total of 1/16 gives 6.25, which rounds to
            // 6.2, not 6.3.
            double s = Math.Round(100.0 * earned / total, 1, MidpointRounding.ToEven);
            // The {s:0.0} format always shows one decimal and uses the current culture's decimal
            // separator.
            return (s, $"점수 = {earned} / {total} × 100 = {s:0.0} (확인 못 한 {unknown.Count}개 항목 제외)", unknown);
        }

        /// <summary>화면 항목 — 이름·가중치와 연결된 하드닝의 단일 출처.</summary>
        public static List<PostureItem> Items(
            bool? realtime, bool? firewallAll, bool? encryption, bool? rebootPendingClear,
            bool? smb1Off, bool? rdpSafe, bool? guestOff,
            bool? autorunOff, bool? lockOn,
            bool? cmdlineAudit = null, bool? psLogging = null) => new()
        {
            new("audit-cmd",   "탐지 기록 준비: 프로세스·명령줄 (4688)", 10, cmdlineAudit, "h-audit-proc"),
            new("audit-ps",    "탐지 기록 준비: PowerShell 스크립트 (4104)", 5, psLogging, "h-psl"),
            new("realtime",    "백신 실시간 보호",              20, realtime, "h-realtime"),
            new("firewall",    "방화벽 3개 프로필",             20, firewallAll, "h-firewall"),
            new("encryption",  "드라이브 암호화 (안내만)",      10, encryption, null),
            new("update",      "업데이트 재시작 대기 없음",     10, rebootPendingClear, null),
            new("smb1",        "SMBv1 꺼짐",                    10, smb1Off, "h-smb1"),
            new("rdp",         "원격 데스크톱 꺼짐 또는 NLA",    10, rdpSafe, "h-rdp-nla"),
            new("guest",       "Guest 계정 꺼짐",                5, guestOff, "h-guest"),
            new("autorun",     "USB 자동 실행 꺼짐",             5, autorunOff, "h-autorun"),
            new("lock",        "화면 잠금 15분 이하",            5, lockOn, "h-lock"),
        };
    }
}
