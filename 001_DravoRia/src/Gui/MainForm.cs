using System.IO;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

/// <summary>Zennerix 에이전트 화면. 정리 · 자동 복구 · 장애 보고 · AI 보안을 한눈에 보여 준다.</summary>
public sealed partial class MainForm : Form
{
    // ---- AI 보안 — PC 를 바꾸는 조치는 확인 창과 승인자 이름을 받은 뒤에만 실행한다 ----
    private const string AiDiagPage = "AI 진단";
    private const string AiSecPage = "AI 보안";

    private const string AutoBatchTitle = "자동 조치 한 번에";
    private const string UpdateNowTitle = "지금 업데이트 (확인 → 내려받기 → 설치)";
    private const string AutoUpdateTitle = "자동 업데이트 설정 (켜기·끄기)";
    private Label _updState;
    private LinkLabel _updAuto;
    private ToolTip _updTip;
    private const string BootApplyTitle = "부팅 빠르게 하기 (시작 프로그램 정리)";
    private const string BootRevertTitle = "부팅 도우미 되돌리기";
    private const string BootStatusTitle = "부팅 도우미 효과 보기";
    public const string ChangesPage = "변경 추적";
    public const string ReplacePage = "교체 요청";
    internal const string DryOnText = "🧪 모의 실행 켬 — PC 를 바꾸지 않음";
    internal const string DryOffText = "🔧 실제 조치 — 승인한 것만 바꿈";
    internal const string DryHelp = "■ 모의 실행 (선택): 점검·분석·보고서는 그대로 하지만 PC 설정·파일·프로그램은 하나도 바꾸지 않습니다. 무엇을 바꿀지 작업 기록에만 남깁니다. 처음 써 보거나 무엇이 바뀔지 미리 볼 때.\n■ 실제 조치 (선택 해제): 확인 창에서 승인한 조치만 실제로 실행합니다. 바꾸기 전 값·복원 지점을 남기고 모두 기록하며 [되돌리기]로 원래대로 돌릴 수 있습니다. PC 를 저절로 다시 시작하지 않습니다.";
    private CancellationTokenSource? _cts;
    private volatile List<string>? _runLines;
    private const string FreeAskTitle = "운영자에게 연장 요청 (라이선스·무료 기간)";
    private const string FollowUpTitle = "남은 할 일 이어서 하기";
    public const string HelpPage = "도움말";
    private const string HelperRevertTitle = "장애조치 설정 도우미 되돌리기";
    private const string HelperStatusTitle = "장애조치 설정 도우미 기록 보기";
    private const string LoadTitle = "느려짐 해결 (과부하 프로그램 닫기)";
    private const string MoveTitle = "큰 파일 옮기기 (다른 드라이브로)";
    private const string BrowserTitle = "브라우저 캐시 비우기";
    private const string SenseTitle = "저장소 센스 켜기";
    private const string RestartTitle = "재시작 예약 (업데이트 적용)";
    private const string AsrTitle = "공격 차단 규칙 (ASR: 기록만 → 차단)";
    private const string LoggingTitle = "탐지 기록 켜기 (명령줄·PowerShell)";
    private const string CfaTitle = "랜섬웨어 방지 (제어된 폴더 액세스: 기록만 → 켜기)";
    private const string CanaryWideTitle = "미끼 파일 넓게 두기 (랜섬웨어 조기 경보)";
    private const string BackupWizardTitle = "백업 도우미 (등록 → 백업 → 복원 검증)";
    private const string RestoreWizardTitle = "복원 도우미 (무엇을 되살릴지 고르기)";
    private const string IncidentsPage = "장애 관리";
    private string? _selIncident;
    private const string Home = "홈";
    private const string RemedyPage = "점검·조치";
    private string? _selRemedy;
    private const string ReportPage = "보고서";
    private const string MainReportTitle = "점검·조치 결과 보고서 (최근)";
    private const string AnalysisTitle = "실행·조치 분석 보고서 (반복·오류·미조치, 개선용)";
    private const string SafetyPage = "백업·복구";
    private const string SimpleHome = "간편 홈";
    private FlowLayoutPanel _nav;
    private Panel _activity;
    public const string SymptomPage = "증상으로 찾기";
    private DravoRia.Platform.OpenedWindows? _remedyWindows;
    private const string ToolsPage = "도구";
    private const string HelperSection = "장애조치 설정 도우미";
    private const string FeatureSettingsTitle = "기능설정 (한 화면)";

    /// <summary>
    /// A new AiCenter is built on each call and carries this run's dry-run flag and echo, so a tile
    /// always acts in the mode that was set when it ran.
    /// </summary>
    private AiCenter Ai(Ctx c) => new(_paths, new SystemClock(), c.DryRun, c.Echo);

    private (string, Func<Ctx, Task>)[] AiDiagTiles() => new (string, Func<Ctx, Task>)[]
    {
        ("AI 상담 (증상을 말로 설명)", AiConsultAsync),
        ("고장 예측 (배터리·디스크)",
            c => { Ai(c).Ai(new[] { "ai", "predict" }); return Task.CompletedTask; }),
        ("학습 사전·새 증상 후보",
            c => { Ai(c).Ai(new[] { "ai", "lexicon" }); return Task.CompletedTask; }),
        ("AI 월간 보고서",
            c => { Ai(c).Ai(new[] { "ai", "report" }); return Task.CompletedTask; }),
        ("학습 요약 미리보기", c => Ai(c).LearnAsync(new[] { "ai", "learn" })),
        ("학습 요약 동의·철회", async c =>
        {
            var choice = Choose("익명 학습 요약 보내기 (선택 사항)\n\n"
                             + Zennerix.Core.AI.LearnSummaries.ConsentDoc.Text, new[] { "동의함", "동의 철회" });
            if (choice is null) { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            // choice holds the picked index. 0 is "동의함" and sends the consent approval; 1 is "동의 철회"
            // and sends consent off.
            if (who is not null)
                await Ai(c).LearnAsync(choice == 0
                    ? new[] { "ai", "learn", "consent", "--approve", who }
                    : new[] { "ai", "learn", "consent", "off", "--approve", who });
        }),
        ("학습 요약 보내기", async c =>
        {
            if (!c.Confirm("동의한 숫자 요약만 보냅니다 (명령줄·경로·이름·상담 문장 없음). " +
                    "보낼 내용은 「학습 요약 미리보기」에서 확인할 수 있습니다.\n\n보낼까요?"))
            { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            if (who is not null) await Ai(c).LearnAsync(new[] { "ai", "learn", "send", "--approve", who });
        }),
        ("학습팩 상태", c => Ai(c).PackAsync(new[] { "ai", "pack" })),
        ("학습팩 자동 설치 켜기·끄기", async c =>
        {
            // 현재 상태를 먼저 보여주고, 바꿀 때는 문구로 고르게 한다(위험한 선택지를 아무 검증 없이 누르지 않게).
            await Ai(c).PackAsync(new[] { "ai", "pack", "auto" });
            var answer = c.Ask("자동 설치를 켜려면 on, 끄려면 off 를 입력하세요.\n" +
                "켜면 LORMEVAN 서명·순번·배포 대상이 모두 맞는 새 학습팩을 서비스가 승인자 이름으로 설치합니다 (되돌리기 가능).\n" +
                "끄면 확인만 하고 '승인 대기'로 남깁니다.");
            // Same rule as the upgrade tile: only an exact "off" or "on" acts, and only switching
            // on asks for an approver.
            if (answer?.Trim() == "off")
                await Ai(c).PackAsync(new[] { "ai", "pack", "auto", "off" });
            else if (answer?.Trim() == "on")
            {
                var who = Approver(c);
                if (who is not null)
                    await Ai(c).PackAsync(new[] { "ai", "pack", "auto", "on", "--approve", who });
            }
        }),
        ("자동 업그레이드 켜기·끄기 (프로그램·학습팩)", async c =>
        {
            // 프로그램 업그레이드와 학습팩 자동 설치를 같은 답·같은 승인자로 함께 켜고 끈다 — 승인자 이름은 기록에 남는다.
            var updater = new UpdateClient(_paths, new SystemClock(), c.DryRun, c.Echo);
            await updater.RunAsync(new[] { "update", "auto" });
            var answer = c.Ask("자동 업그레이드를 켜려면 on, 끄려면 off 를 입력하세요.\n" +
                "켜면 LORMEVAN 서명이 맞는 새 프로그램과 학습팩을 유지보수 시간대에 서비스가 자동으로 설치합니다.\n" +
                "설치 뒤 상태 확인에 실패하면 이전 버전으로 되돌리고, 같은 버전이 3번 실패하면 더 시도하지 않습니다. 재부팅은 하지 않습니다.");
            // Switching off needs no approver name and turns off both program upgrades and pack
            // auto-install. Any answer other than exactly "on" or "off" after trimming changes
            // nothing, and that includes a cancelled prompt and a different letter case.
            if (answer?.Trim() == "off")
            {
                await updater.RunAsync(new[] { "update", "auto", "off" });
                await Ai(c).PackAsync(new[] { "ai", "pack", "auto", "off" });
            }
            else if (answer?.Trim() == "on")
            {
                var who = Approver(c);
                if (who is not null)
                {
                    // Both switches are turned on with the same approver name. If the name prompt
                    // is left blank, neither switch is changed.
                    await updater.RunAsync(new[] { "update", "auto", "on", "--approve", who });
                    await Ai(c).PackAsync(new[] { "ai", "pack", "auto", "on", "--approve", who });
                }
            }
        }),
        ("조치 결과 학습 (성공·오류·미조치·조치 불가)", c => { Commands.Learn(_paths, c.Echo); return Task.CompletedTask; }),
        ("새 학습팩 확인 (배포 서버)", async c =>
        {
            await Ai(c).PackAsync(new[] { "ai", "pack", "check" });
            if (!c.Confirm("위 확인 결과에서 이 PC 가 대상이고 확인을 통과했다면 지금 설치할 수 있습니다.\n\n" +
                           "설치를 시도할까요? (대상이 아니거나 확인 실패면 설치하지 않음)"))
            { c.Echo("설치하지 않았습니다."); return; }
            var who = Approver(c);
            if (who is not null)
                await Ai(c).PackAsync(new[] { "ai", "pack", "check", "--install", "--approve", who });
        }),
        ("학습팩 설치", async c =>
        {
            // 내려받은 폴더 경로는 운영자가 고른다. 설치 명령이 서명·순번을 검증한다.
            var dir = c.Ask("받은 학습팩 폴더(pack.json·pack.sig 가 있는 곳)의 전체 경로를 입력하세요.\n" +
                            "LORMEVAN 서명이 확인되고 순번이 지금보다 새 것일 때만 설치됩니다.");
            if (string.IsNullOrWhiteSpace(dir)) { c.Echo("취소했습니다."); return; }
            if (!c.Confirm("학습팩은 탐지 규칙·신뢰도·상담 낱말을 바꿉니다. 설치 뒤에도 「학습팩 되돌리기」로 " +
                           "이전 상태로 돌아갈 수 있습니다.\n\n설치할까요?"))
            { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            // Surrounding whitespace is trimmed first, then double quotes, so a path pasted with
            // quotes reaches the command bare.
            if (who is not null) await Ai(c).PackAsync(new[] { "ai", "pack", "install", dir.Trim().Trim('"'), "--approve", who });
        }),
        ("학습팩 되돌리기", async c =>
        {
            if (!c.Confirm("설치된 학습팩을 이전 것으로 되돌립니다 (이전 것이 없으면 기본 규칙만 씀).\n\n되돌릴까요?"))
            { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            if (who is not null) await Ai(c).PackAsync(new[] { "ai", "pack", "rollback", "--approve", who });
        }),
    };

    private (string, Func<Ctx, Task>)[] AiSecTiles() => new (string, Func<Ctx, Task>)[]
    {
        ("보안 점수", c => Sec(c, "score")),
        ("AI 보안 점검 (24시간)", c => { c.Progress(null, "보안 기록 읽는 중"); return Sec(c, "scan", "24"); }),
        ("사건 목록", c => Sec(c, "incidents")),
        ("제안 조치 승인·실행", c => IncidentActAsync(c, "approve")),
        ("방어 조치 되돌리기", c => IncidentActAsync(c, "undo")),
        ("사건 판정 (실제·오탐)", c => JudgeAsync(c)),
        ("긴급 자동 차단 설정", async c =>
        {
            // 지금 상태를 먼저 보여주고, 바꿀 때는 문구로 고르게 한다.
            var cur = Zennerix.Core.AI.LocalEmergency.Load(Ai(c).EmergencyFile);
            c.Echo("지금: " + cur.Describe());
            // The tile always flips the current state. Both the confirmation text and the policy
            // argument follow from whether it is enabled now.
            var on = !cur.Enabled;
            if (!c.Confirm(on
                ? "긴급 자동 차단을 켭니다.\n\n'위험' 등급 사건이면 사람 승인을 기다리지 않고 네트워크 격리(회사 서버 통신은 유지)·IP 차단·프로세스 종료를 바로 실행합니다.\n" +
                "모든 조치는 기록되고 [방어 조치 되돌리기]로 되돌릴 수 있습니다. 오탐이면 정상 업무가 잠시 막힐 수 있습니다.\n\n켤까요?"
                : "긴급 자동 차단을 끕니다. 이후 모든 조치는 사람 승인 뒤에만 실행합니다.\n\n끌까요?"))
            { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            if (who is not null) await Sec(c, "policy", on ? "on" : "off", "--approve", who);
        }),
        ("예방 강화 적용", c => HardenAsync(c, false)),
        ("예방 강화 되돌리기", c => HardenAsync(c, true)),
        ("미끼 파일 만들기", async c =>
        {
            if (!c.Confirm("문서 폴더에 랜섬웨어 감지용 미끼 파일 3개(~$zennerix_…)를 만듭니다. " +
                           "이 파일이 바뀌거나 지워지면 사건으로 알립니다.\n\n만들까요?")) { c.Echo("취소했습니다."); return; }
            var who = Approver(c);
            if (who is not null) await Sec(c, "canary", "install", "--approve", who);
        }),
        ("미끼 파일 확인", c => Sec(c, "canary")),
        ("사건 보고서", c => { var i = PickIncident(c, "보고서를 볼 사건을 고르세요.", _ => true); return i is null ? Task.CompletedTask : Sec(c, "report", i.Id); }),
        ("사고 대응 도우미 (타임라인·신고 초안)", async c =>
        {
            // 증거 정리와 신고 서류 준비만 한다.
            var inc = PickIncident(c, "대응 서류를 만들 사건을 고르세요 (타임라인·들어온 길 후보·24시간 체크리스트·신고서·통지문 초안).", _ => true);
            // Cancelling the pick ends the tile without running anything.
            if (inc is null) return;
            await Sec(c, "respond", inc.Id);
            // 타임라인이 만들어졌으면 그 파일과 사건 폴더를 바로 연다.
            var folder = Zennerix.Core.AI.IncidentOrigin.Folder(_paths.ReportDir, inc.Id);
            // The timeline and its folder are opened only when the respond step left the timeline
            // file. Otherwise only the command output remains.
            if (System.IO.File.Exists(System.IO.Path.Combine(folder, "타임라인.html")))
            {
                OpenPath(System.IO.Path.Combine(folder, "타임라인.html"));
                OpenPath(folder);
            }
        }),
        ("주간 보안 보고서", c => Sec(c, "report", "weekly")),
        ("공격 재현 시험 (25종 + 정상 7종)", c => Sec(c, "replay")),
    };

    /// <summary>
    /// Every security command gets a leading "security" argument. For example, Sec(c, "report", id)
    /// passes ["security", "report", id].
    /// </summary>
    private Task Sec(Ctx c, params string[] rest) => Ai(c).SecurityAsync(new[] { "security" }.Concat(rest).ToArray());

    // ---- Windows 업데이트 — 검색은 바로 하고, 보안 업데이트 설치는 확인과 승인자 이름을 받은 뒤에만 ----

    private async Task WinUpdateAsync(Ctx c)
    {
        c.Echo("Windows 업데이트 검색 중 (몇 분 걸릴 수 있음, 설치하지 않음)...");
        var cache = await DravoRia.Platform.WindowsUpdateCenter.ScanAsync(_paths, c.Ct);
        DravoRia.Platform.WindowsUpdateCenter.Print(cache, c.Echo);

        var sec = cache.Items.Count(u => u.Security);
        // Stops after printing when the scan reported an error or found no security updates. No
        // confirmation is asked in those cases.
        if (cache.Error.Length > 0 || sec == 0) return;

        if (!c.Confirm($"보안 업데이트 {sec}개를 지금 설치할까요? (재시작은 하지 않습니다. 되돌리기: 설정 › Windows 업데이트 › 업데이트 기록 › 업데이트 제거)"))
            return;
        var who = Approver(c);
        if (who is null) return;

        var executor = new ChangeExecutor(
            new CsvChangeLog(_paths.ChangeLogFile, _clock), c.DryRun, c.Echo);
        // The approver name is echoed into the task output before the install starts.
        c.Echo("승인: " + who);
        var (ok, msg) = await DravoRia.Platform.WindowsUpdateCenter.InstallAsync(
            executor, Array.Empty<string>(), c.Ct);
        // A non-empty message from the installer is shown as is. Otherwise the result flag picks
        // the fallback text.
        c.Echo(msg.Length > 0 ? msg : (ok ? "완료" : "설치하지 못했습니다"));
    }

    private string? Approver(Ctx c)
    {
        // An empty or whitespace-only answer returns null, and every caller treats null as cancel.
        // A name comes back trimmed, e.g. "  ops1 " becomes "ops1".
        var who = c.Ask("승인자 이름을 입력하세요 (변경 기록에 남습니다).");
        if (string.IsNullOrWhiteSpace(who)) { c.Echo("승인자 이름이 없어 취소했습니다."); return null; }
        return who.Trim();
    }

    private async Task AiConsultAsync(Ctx c)
    {
        // 증상을 평소 말로 적으면 후보를 골라 되묻는다. 확정된 증상으로 원하면 바로 점검한다.
        var ps = c.Ask("어떤 문제가 있는지 평소 말로 적어 주세요. (예: 인터넷이 자꾸 끊겨요, 부팅이 너무 느려요)\n" +
                       "이름·주소 같은 개인정보는 저장 전에 지워집니다.");
        if (string.IsNullOrWhiteSpace(ps)) { c.Echo("취소했습니다."); return; }
        var center = Ai(c);
        center.ConsultWith(ps.Trim(), ses =>
        {
            // Only the first three candidates are listed. "모두 아님" is appended last, so it always
            // has the highest index.
            var options = ses.Candidates.Take(3).Select(x => $"{x.Title}  (점수 {x.Score:0.00})").ToList();
            options.Add("모두 아님");
            var idx = Choose(ses.Question.Length > 0 ? ses.Question : "가장 가까운 증상을 고르세요.", options);
            // Maps the pick back for ConsultWith. Null means cancelled, the last slot ("모두 아님")
            // becomes 0, and any other slot becomes its 1-based candidate number. With three
            // candidates there are four slots, so slot 3 gives 0 and slot 0 gives 1.
            return idx is null ? null : (idx == options.Count - 1 ? 0 : idx + 1); // 마지막 칸=모두 아님
        });
        var symptomId = center.LastConfirmed;
        if (symptomId is not null)
        {
            var symptom = Zennerix.Core.Symptoms.SymptomCatalog.Get(symptomId);
            // Nothing is offered when no symptom was confirmed or the catalog has no entry for the
            // confirmed id. The quick check also needs the operator's consent.
            if (symptom is not null && c.Confirm(
                    $"증상 「{symptom.Title}」(으)로 확정했습니다.\n\n" +
                    "이어서 빠른 점검으로 원인을 찾을까요? (읽기만 하며, 조치는 고른 것만 승인 후 실행)"))
                await RunSymptomAsync(c, symptom, ps.Trim(), 1.0);
        }
    }

    private Zennerix.Core.AI.SecurityIncident? PickIncident(Ctx c, string question,
        Func<Zennerix.Core.AI.SecurityIncident, bool> filter)
    {
        // The filtered list is reversed before the cut, so the last 30 entries are offered, last
        // one first. The chosen index points into this same reversed list, which keeps the
        // selection aligned with what was shown.
        var list = Ai(c).Incidents().Where(filter).Reverse().Take(30).ToList();
        if (list.Count == 0) { c.Echo("해당하는 사건이 없습니다. 먼저 「AI 보안 점검」을 실행하세요."); return null; }
        var idx = Choose(question, list.Select(i =>
            $"{i.Id} [{i.Level}] {i.State} · 위험 {i.Risk:0.00} · " +
            string.Join(", ", i.Signals.Select(x => x.Title).Distinct())).ToList());
        // A cancelled choice echoes the cancel message here, so callers only need to stop on null.
        if (idx is null) { c.Echo("취소했습니다."); return null; }
        return list[idx.Value];
    }

    private async Task IncidentActAsync(Ctx c, string sub)
    {
        // approve 는 승인 대기 사건만, undo 는 조치를 마친 사건만 후보로 보여 준다(잘못된 상태의 사건을 누르지 않게)
        var inc = sub == "approve"
            ? PickIncident(c, "조치를 승인할 사건을 고르세요 (알림 상태만).", x => x.State == Zennerix.Core.AI.SecState.알림 && x.Proposed.Count > 0)
            : PickIncident(c, "조치를 되돌릴 사건을 고르세요.", x =>
                x.State is Zennerix.Core.AI.SecState.조치완료);
        if (inc is null) return;
        // Actions not marked critical are tagged "[보조]" in the list shown for approval or undo.
        var summary = string.Join("\n", inc.Proposed.Select(p => $" · {p.Title}  (되돌리기: {p.RevertTitle}){(p.Critical ? "" : " [보조]")}"));
        var msg = sub == "approve"
            ? $"사건 {inc.Id} [{inc.Level}]에 대해 다음 조치를 실행합니다. PC 설정이 바뀌고 모두 변경 기록에 남습니다.\n\n" +
              summary + "\n\n핵심 조치가 실패하면 앞선 조치는 자동으로 되돌립니다. 실행할까요?"
            : $"사건 {inc.Id}의 방어 조치를 되돌립니다.\n\n{summary}\n\n되돌릴까요?";
        if (!c.Confirm(msg)) { c.Echo("취소했습니다."); return; }
        var who = Approver(c);
        if (who is not null) await Sec(c, sub, inc.Id, "--approve", who);
    }
}
