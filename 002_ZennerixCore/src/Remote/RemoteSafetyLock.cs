using Zennerix.Core.Results;

namespace Zennerix.Core.Remote
{
    /// <summary>
    /// 원격 변경 작업 차단 정책: 읽기 동작(scan, symptom-check)은 자유,
    /// 나머지 모든 종류는 차단한다.
    /// </summary>
    public static class RemoteSafetyLock
    {
        public const string DenialReason = "v0.14.6 안전 잠금: 원격 변경 작업은 비활성화되어 있습니다 (읽기 전용 시험판)";

        /// 읽기 작업만 허용한다. 변경 작업은 종류만 바꿔도 우회되지 않도록
        /// 명시적 허용 목록으로 막는다.
        public static bool IsAllowed(string? kind) =>
            kind is "scan" or "symptom-check";

        /// <summary>변경 작업(remedy/move/restore/rollback 등) 차단 여부.</summary>
        public static bool IsBlocked(string? kind) => !IsAllowed(kind);
    }
}

namespace Zennerix.Core.Remediation
{
    /// 조치 방법 분류와 자동 조치 범위.
    public static class AutoCoverage
    {
        /// 문제 키의 조치 도우미 종류(HelperKind), 없으면 null.
        public static string? HelperFor(string key) => key switch
        {
            "성능|전원 구성" => "power",
            "보안|사용자 계정 컨트롤(UAC)" => "uac",
            "복구|Windows 복구 환경(WinRE)" => "winre",
            "복구|빠른 컴퓨터 복구" => "qmr",
            "보안|Defender 실시간 보호" => "av",
            "성능|CPU 사용률 (현재)" or "성능|메모리 사용률" => "load",
            "디스크|사용자 폴더 용량" => "move",
            "앱 설정|브라우저 캐시·확장" => "browser",
            "업데이트|재부팅 대기" => "restart",
            "복구|파일 백업" or "복구|시스템 이미지" or "복구|백업"
                or "디스크|고장 예측 (추세)" => "backup",
            "보안|공격 차단 규칙 (ASR)" => "asr",
            "보안|탐지 기록 (명령줄·PowerShell)" => "logging",
            "보안|자격 증명 보호 (LSA·WDigest)" => "lsa",
            "변경|변경 뒤 생긴 문제 (원인 의심)" => "changes",
            "보안|기본 관리자 계정 (Administrator)" => "admin",
            "보안|백신 검사 제외" => "exclusions",
            _ when key.StartsWith("디스크|", StringComparison.Ordinal)
                && key.EndsWith(" 드라이브 용량", StringComparison.Ordinal) => "move",
            _ => null,
        };

        /// <summary>부팅 항목 도우미 종류 — 끌 수 있는 것이 있는 항목이 있으면 "bootfix",
        /// 없으면 "boot".</summary>
        public static string BootKind(RemedySession s) =>
            s.Items.Any(i => i.Key == "성능|부팅을 늦춘 항목 (30일)"
                && i.BeforeValue.StartsWith("끌 수 있는 것:", StringComparison.Ordinal))
                ? "bootfix" : "boot";

        public static string BootKind(RemedySession s, RemedyItem i) => BootKind(s);

        /// <summary>
        /// 항목마다 자동·도우미 조치·안내 중 어떻게 고치는지. 백업 도우미는
        /// backupReady 일 때만 자동이다.
        /// </summary>
        public static FixWay Way(RemedyItem i, bool backupReady)
        {
            // Order matters: no-action items are dropped first, and an item of Auto kind stays
            // Auto whatever its HelperKind is.
            if (Remedy.IsNoAction(i)) return FixWay.None;
            if (i.Kind == RemedyKind.Auto) return FixWay.Auto;
            // The backup helper runs in the batch only when backupReady; otherwise it falls to
            // Guided even though "backup" is in BatchHelpers.
            if (i.HelperKind == "backup") return backupReady ? FixWay.AutoHelper : FixWay.Guided;
            // Only the user-folder key moves automatically. Drive-capacity keys that HelperFor
            // also maps to "move" are guided.
            if (i.HelperKind == "move" && i.Key != "디스크|사용자 폴더 용량") return FixWay.Guided;
            // A HelperKind outside BatchHelpers, the empty string included, is Guided.
            return BatchHelpers.Contains(i.HelperKind) ? FixWay.AutoHelper : FixWay.Guided;
        }

        /// <summary>
        /// Any value other than the three ways, None included, reads "할 일 없음".
        /// </summary>
        public static string WayText(FixWay w) => w switch
        {
            FixWay.Auto => "자동 조치",
            FixWay.AutoHelper => "자동 조치 (도우미)",
            FixWay.Guided => "직접 조치 (안내)",
            _ => "할 일 없음",
        };

        /// <summary>
        /// 부품 교체 권장 항목 — 설치된 메모리이거나 하드웨어 사유가 있는 항목.
        /// </summary>
        public static bool IsHardware(RemedyItem i) => i.Key == "성능|설치된 메모리"
            || Escalation.HardwareReason(i.Key) is not null;

        /// <summary>
        /// 자동 조치율 — 부품 교체 항목을 뺀 할 일 중 자동 조치·도우미 조치로
        /// 처리되는 문제의 비율(%).
        /// </summary>
        public static (int Auto, int Total, int Rate) Rate(RemedySession s, bool backupReady)
        {
            // Hardware items and no-action items count in neither Auto nor Total.
            var ways = s.Items.Where(i => !IsHardware(i))
                .Select(i => Way(i, backupReady)).Where(w => w != FixWay.None).ToList();
            int covered = ways.Count(w => w is FixWay.Auto or FixWay.AutoHelper);
            // With nothing to count the rate is 100. For example, 3 of 7 gives 42.86, which rounds
            // to 43, and 1 of 8 gives 12.5, which rounds away from zero to 13.
            return (covered, ways.Count, ways.Count == 0 ? 100
                : (int)Math.Round(100.0 * covered / ways.Count, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// 한 번에 자동 조치할 대상: 아직 조치하지 않은 할 일 중 자동·도우미
        /// 조치 항목, 위험 항목 먼저.
        /// </summary>
        public static List<RemedyItem> BatchTargets(RemedySession s, bool backupReady)
            => s.Items
                .Where(i => FollowUp.IsTodo(i) && !i.ActedAt.HasValue
                    && Way(i, backupReady) is FixWay.Auto or FixWay.AutoHelper)
                .OrderBy(i => i.Before == Status.Danger ? 0 : 1).ToList();

        /// <summary>
        /// 재부팅이 필요한 도우미 조치.
        /// </summary>
        public static bool NeedsRestart(string helperKind) =>
            helperKind is "uac" or "lsa" or "bootfix";

        /// <summary>
        /// 항목 하나의 "어떻게 고치나요" 안내 글.
        /// </summary>
        public static string HowTo(RemedyItem i, FixWay w, string? button)
        {
            // Every line of the guide ends with CRLF.
            const string nl = "\r\n";
            var text = $"■ 무엇이 문제인가요?{nl}  [{StatusText.Korean(i.Before)}] {i.Item}: {i.BeforeValue}{nl}";
            if (i.Summary.Length > 0)
                text += $"{nl}■ 왜 중요한가요?{nl}  {i.Summary}{nl}";
            text += nl + "■ 어떻게 고치나요? — " + WayText(w) + nl;
            switch (w)
            {
                case FixWay.Auto:
                    text += $"  1. 위쪽 [자동 조치 한 번에]를 누르거나, 이 문제만 [{button ?? "이 문제 자동 조치"}]를 누릅니다.{nl}"
                        + $"  2. 확인 창에서 무엇을 하는지 보고 승인합니다 ('{i.FixTitle}' 실행 · 복원 지점·기록 남김).{nl}"
                        + $"  3. 끝나면 [다시 점검해서 결과 확인]으로 해결됐는지 봅니다.{nl}";
                    break;
                // The restart note appears only here, and only for uac, lsa and bootfix.
                case FixWay.AutoHelper:
                    text += $"  1. 위쪽 [자동 조치 한 번에]를 누르면 이 문제도 함께 고칩니다 (승인 한 번).{nl}"
                        + $"  2. 이 문제만 하려면 [{button ?? "추천대로 자동 조치 (승인)"}]를 누릅니다.{nl}"
                        + $"  3. 바꾸기 전 값을 저장하므로 [되돌리기]로 언제든 원래대로 돌아갑니다.{nl}"
                        + (NeedsRestart(i.HelperKind) ? "  ※ PC 를 다시 시작해야 적용됩니다 (Zennerix 는 저절로 다시 시작하지 않음)." + nl : "");
                    break;
                case FixWay.Guided:
                    // With a HelperKind, the helper shows a pre-checked list. Without one, the
                    // item's own Steps and settings link are listed instead.
                    if (i.HelperKind.Length > 0)
                    {
                        text += $"  1. [{button ?? "도우미"}]를 누르면 고를 수 있는 목록이 나옵니다 (추천이 미리 체크됨).{nl}"
                            + $"  2. 확인하고 승인하면 Zennerix 가 바꿉니다. [되돌리기]로 원래대로.{nl}";
                    }
                    else
                    {
                        text += "  Zennerix 가 대신 바꿀 수 없어 직접 확인이 필요한 항목입니다. [따라하기 (단계별)]가 한 단계씩 안내합니다." + nl;
                        for (int n = 0; n < i.Steps.Count; n++)
                            text += $"  {n + 1}. {i.Steps[n]}{nl}";
                        if (i.SettingsUri.Length > 0)
                            text += "  → [" + i.SettingsLabel + "]로 해당 Windows 화면을 바로 엽니다." + nl;
                        text += "  다 하면 [조치했음 표시] → [다시 점검해서 결과 확인]." + nl;
                    }
                    break;
                default:
                    text += "  " + Remedy.NoActionText(i) + nl;
                    break;
            }
            // The state, action and re-check lines follow the per-way text in every case.
            text += nl + "■ 지금 상태: " + Remedy.StateText(i.State);
            if (i.ActedAt.HasValue)
                text += $"{nl}  조치: {i.ActionNote} ({i.ActedBy}, {i.ActedAt:MM-dd HH:mm})";
            if (i.After.HasValue)
                text += $"{nl}  다시 점검: [{StatusText.Korean(i.After.Value)}] {i.AfterValue}";
            return text;
        }

        /// <summary>
        /// 지금 할 일 한 줄 안내와 버튼 문구, 버튼 동작.
        /// </summary>
        public static (string Line, string Button, string Do) Next(RemedySession? s, bool backupReady)
        {
            // The check order decides the button: no session asks for a scan, then batch work,
            // then guided work, then verification, then the report.
            if (s is null)
                return ("아직 점검하지 않았습니다. [지금 점검]을 누르면 1~2분 동안 읽기만 해서 확인합니다.",
                    "① 지금 점검", "scan");
            if (s.Items.Count == 0)
                return ("문제가 없습니다. 이 상태를 유지하세요.", "다시 점검", "scan");

            var targets = BatchTargets(s, backupReady);
            // Batch targets win over guided items, so guidance is offered only once nothing
            // auto-fixable is left unacted.
            if (targets.Count > 0)
            {
                return ($"Zennerix 가 고칠 수 있는 문제 {targets.Count}개가 남았습니다. 승인 한 번이면 차례로 고칩니다 (모두 기록·되돌리기 가능, 재부팅은 하지 않음).",
                    $"자동 조치 한 번에 ({targets.Count})", "auto");
            }

            var guided = FollowUp.Todo(s).Where(i => Way(i, backupReady) == FixWay.Guided).ToList();
            if (guided.Count > 0)
            {
                return
                    ($"직접 확인이 필요한 문제 {guided.Count}개가 남았습니다. 첫 번째: {guided[0].Item}. [안내 시작]을 누르면 하나씩 따라 할 수 있게 보여 줍니다.",
                    $"안내 시작 ({guided.Count})", "guide");
            }

            // Verification is offered only while the session is unverified and at least one item
            // is done. Once VerifiedAt is set, the report is shown instead.
            if (s.VerifiedAt is null && s.Items.Any(FollowUp.IsDone))
                return ("조치를 마쳤습니다. 정말 해결됐는지 다시 점검으로 확인하세요 (조치 전·후 보고서가 만들어짐).",
                    "다시 점검해서 결과 확인", "verify");
            if (s.VerifiedAt is not null)
                return ("결과 확인 완료: " + Remedy.Conclusion(s), "보고서 보기", "report");
            // Reached when nothing is batchable or guided, the session is unverified, and no item
            // is done yet.
            return ("남은 할 일이 없습니다. 기다리는 항목만 있습니다 (기록 기간이 지나면 저절로 사라짐).",
                "다시 점검", "scan");
        }

        /// <summary>
        /// 한 번에 자동 조치에 들어가는 도우미 종류(HelperKind).
        /// </summary>
        public static readonly IReadOnlySet<string> BatchHelpers = new HashSet<string>(StringComparer.Ordinal)
        {
            "power", "uac", "winre", "qmr", "av", "logging", "lsa",
            "asr", "admin", "backup", "bootfix", "exclusions", "browser", "load", "move"
        };
    }
}
