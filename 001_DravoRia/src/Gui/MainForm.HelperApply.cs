using Zennerix.Core.Changes;
using Zennerix.Core.Symptoms;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    // 도우미(UAC)에 승인받은 작업을 수행하는 공통 길 — 성공 시 true
    private async Task<bool> HelperApplyAsync(Ctx c, string kind)
    {
        var sc = Helper(c);

        // These kinds run their own dialogs and ask for approval themselves, so they return before
        // the shared confirmation below.
        if (kind == "load") return await LoadApplyAsync(c, sc) > 0;
        if (kind == "move") return await MoveApplyAsync(c, sc) > 0;
        if (kind == "browser") return await BrowserApplyAsync(c, sc) > 0;
        if (kind == "restart") return await RestartApplyAsync(c, sc);
        if (kind == "backup") return await BackupWizardAsync(c);
        if (kind == "asr") return await AsrApplyGuiAsync(c, sc) > 0;
        // Always reports false, even after a revert.
        if (kind == "changes") { await RevertChangesAsync(c); return false; }
        if (!c.Confirm(HelperQuestion(kind))) { c.Echo("취소했습니다 (바꾼 것 없음)."); return false; }
        // A null token means approval was not given; nothing is applied.
        var tok = BootApprover(c);
        if (tok is null) return false;
        // Any kind not listed reports false.
        return kind switch
        {
            "power" => await sc.PowerApplyAsync(tok, c.Ct),
            "uac" => await sc.UacApplyAsync(tok, c.Ct),
            "winre" => await sc.WinReApplyAsync(tok, c.Ct),
            "qmr" => await sc.QmrApplyAsync(tok, c.Ct),
            "av" => await sc.AvApplyAsync(tok, c.Ct),
            "sense" => await sc.SenseApplyAsync(tok, c.Ct),
            "logging" => await sc.LoggingApplyAsync(tok, c.Ct),
            "lsa" => await sc.LsaApplyAsync(tok, c.Ct),
            "admin" => await sc.AdminApplyAsync(tok, c.Ct),
            "exclusions" => await sc.ExclusionsApplyAsync(tok, c.Ct),
            _ => false,
        };
    }

    // ── 느려진 컴퓨터 고치기용: 목록 고르기 → 실행 → 효과 읽기 ─────────────────────
    private async Task<int> LoadApplyAsync(Ctx c, SettingCenter sc)
    {
        c.Echo("CPU·메모리를 많이 쓰는 프로그램을 1초 동안 재는 중 (바꾸지 않음)...");
        var found = await SettingCenter.LoadCandidatesAsync(c.Ct);
        var locked = found.Where(x => x.Advice == LoadAdvice.Keep).ToList();
        // Locked programs are shown only as text; the checklist holds only pick, so the selected
        // indices map into pick.
        var pick = found.Where(x => x.Advice != LoadAdvice.Keep).ToList();
        if (locked.Count > 0) c.Echo("닫지 않는 프로그램 (잠금): "
            + string.Join(" · ", locked.Select(x => $"{x.Proc.Name} ({x.Reason})")));
        if (pick.Count == 0)
        {
            c.Echo("닫을 만한 프로그램이 없습니다. 오래 켜 두었다면 작업을 저장하고 PC 를 다시 시작해 보세요.");
            return 0;
        }

        const string help = "위에서부터 우선순위 순서이고 1순위(많이 쓰는 중)는 미리 체크해 두었습니다."
            + " 체크한 프로그램에 '창 닫기'를 요청합니다 (X 버튼을 누른 것과 같음)."
            + " 저장하지 않은 작업이 있으면 프로그램이 '저장하시겠습니까?'를 물어봅니다."
            + "\nZennerix 는 강제로 끄지 않습니다. Windows·백신·창이 없는 프로그램은 목록에 없습니다."
            + " [되돌리기]로 닫은 프로그램을 다시 열 수 있습니다.";
        var sel = Invoke(() => ChecklistDialog.Show(this, LoadTitle, help,
            pick.Select(x => $"[{PriorityGuide.Tier(PriorityGuide.Of(x.Advice), "load")}] {x.Proc.Name} — {x.Reason}").ToList(),
            initial: pick.Select(x => x.Advice == LoadAdvice.Close).ToList(), okText: "체크한 것 닫기"));
        if (sel is null || sel.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return 0; }
        var approve = BootApprover(c); if (approve is null) return 0;
        var done = await sc.LoadCloseAsync(sel.Select(k => pick[k]).ToList(), approve, c.Ct);
        if (done > 0) c.Echo($"{done}개를 닫았습니다. [다시 점검해서 결과 확인]으로 CPU·메모리 사용률이 내려갔는지 확인하세요.");
        return done;
    }

    private async Task<int> MoveApplyAsync(Ctx c, SettingCenter sc)
    {
        c.Echo("다운로드·바탕 화면·동영상 폴더의 큰 파일(500MB 이상)을 찾는 중 (바꾸지 않음)...");
        var found = await Task.Run(() => SettingCenter.BigFiles(DateTime.UtcNow), c.Ct);
        // Keep files are never offered.
        var pick = found.Where(x => x.Advice != MoveAdvice.Keep).ToList();
        if (pick.Count == 0)
        {
            c.Echo("옮길 만한 큰 파일이 없습니다. [빠른 정리]나 [저장소 센스 켜기]를 써 보세요.");
            return 0;
        }
        // Only fixed, non-system drives count as targets, so the system drive is never offered.
        var targets = SettingCenter.Drives().Where(d => d.Fixed && !d.System).ToList();
        if (targets.Count == 0)
        {
            c.Echo("옮길 다른 드라이브(D: 같은 내장 디스크)가 없습니다. 외장 드라이브로 직접 옮기거나 필요 없는 파일을 지우세요 (Zennerix 는 개인 파일을 지우지 않음).");
            return 0;
        }
        var help = "체크한 파일을 다른 드라이브의 'Zennerix_옮긴파일' 폴더로 옮깁니다 (지우지 않음)."
            + "\n옮길 수 있는 곳: " + string.Join(", ", targets.Select(d => $"{d.Letter}: (여유 {SpaceHelper.Size(d.FreeBytes)})"))
            + " — 가장 넉넉한 곳을 자동으로 고릅니다."
            + "\n위에서부터 우선순위 순서 — 1순위(30일 넘게 손대지 않은 큰 파일, 큰 것부터)는 미리 체크해 두었습니다."
            + " 메일·가상 디스크 파일은 목록에 없습니다. [되돌리기]로 제자리로.";
        var sel = Invoke(() => ChecklistDialog.Show(this, MoveTitle, help,
            pick.Select(x => $"[{PriorityGuide.Tier(PriorityGuide.Of(x.Advice), "move")}] {Path.GetFileName(x.File.Path)} — {x.Reason}").ToList(),
            initial: pick.Select(x => x.Advice == MoveAdvice.Move).ToList(), okText: "체크한 것 옮기기"));
        if (sel is null || sel.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return 0; }
        var approve = BootApprover(c); if (approve is null) return 0;
        return await sc.MoveAsync(sel.Select(k => pick[k]).ToList(), null, approve, c.Ct);
    }

    private async Task<long> BrowserApplyAsync(Ctx c, SettingCenter sc)
    {
        var found = await Task.Run(SettingCenter.BrowserCaches, c.Ct);
        // Browsers are found but each reports zero bytes, so the run is treated the same as
        // finding none.
        if (found.Count == 0 || found.All(b => b.Bytes == 0)) { c.Echo("비울 브라우저 캐시가 없습니다."); return 0; }
        const string help = "체크한 브라우저의 '캐시'(다시 받을 수 있는 임시 사본)만 비웁니다."
            + " 방문 기록·쿠키(로그인)·저장된 암호·즐겨찾기는 그대로입니다."
            + "\n브라우저가 열려 있으면 건너뜁니다 — 먼저 브라우저 창을 모두 닫으세요."
            + " 캐시는 쓰면서 다시 생기므로 되돌릴 것이 없습니다.";
        var sel = Invoke(() => ChecklistDialog.Show(this, BrowserTitle, help,
            found.Select(b => $"{b.Name} — 캐시 {SpaceHelper.Size(b.Bytes)}" + (b.Open ? " (열려 있음: 닫고 하세요)" : "")).ToList(),
            initial: found.Select(b => !b.Open && b.Bytes > 0).ToList(), okText: "체크한 것 비우기"));
        if (sel is null || sel.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return 0; }
        var approve = BootApprover(c); if (approve is null) return 0;
        // Browser names are passed rather than indices.
        var freed = await sc.BrowserCleanAsync(sel.Select(k => found[k].Name).ToList(), approve, c.Ct);
        // This prints even when nothing was freed.
        c.Echo($"모두 {SpaceHelper.Size(freed)} 비웠습니다.");
        return freed;
    }

    private async Task<bool> RestartApplyAsync(Ctx c, SettingCenter sc)
    {
        var choices = SpaceHelper.RestartChoices(_clock.Now);
        var pick = Choose("업데이트를 적용하려면 다시 시작해야 합니다. 언제 다시 시작할까요?"
            + "\n그 시각에 열려 있는 프로그램은 닫히므로 미리 저장하세요 (Windows 가 미리 알림). 취소: [되돌리기].",
            choices.Select(o => o.Label).ToList());
        // Choose returns null on cancel; otherwise p indexes choices.
        if (pick is not { } p) { c.Echo("취소했습니다 (예약 안 함)."); return false; }
        var approve = BootApprover(c); if (approve is null) return false;
        // Success means the schedule call returned a non-null result.
        return (await sc.RestartScheduleAsync(choices[p].Arg, approve, c.Ct)) is not null;
    }

    private async Task<int> AsrApplyGuiAsync(Ctx c, SettingCenter sc)
    {
        // The Defender check comes before the policy check; if Defender is not the active
        // antivirus, neither check's message would help.
        if (!SettingCenter.DefenderIsActiveAv())
        {
            c.Echo("Microsoft Defender 가 지금 백신이 아니라 공격 차단 규칙(ASR)을 쓸 수 없습니다 (다른 백신이 보호 중이면 그 백신의 보호 기능을 쓰세요).");
            return 0;
        }
        if (SettingCenter.AsrPolicyManaged())
        {
            c.Echo("회사 정책으로 공격 차단 규칙이 관리되고 있어 여기서 바꾸지 않습니다 (IT 담당자에게 문의).");
            return 0;
        }
        c.Echo("공격 차단 규칙 상태와 최근 30일 기록을 읽는 중 (바꾸지 않음)...");
        var all = await Task.Run(sc.AsrList, c.Ct);
        // Rows advised Done are dropped here, so the dialog indices map into rows and not
        // into all.
        var rows = all.Select(s => (s, days: sc.AsrAuditDays(s.Rule.Id))).Select(x => (x.s, x.days, advice: AsrHelper.Advise(x.s, x.days)))
            .Where(x => x.advice != AsrAdvice.Done).ToList();
        if (rows.Count == 0) { c.Echo("모든 규칙이 이미 차단 중입니다."); return 0; }
        const string help = "Microsoft Defender 에 들어 있는 '공격 표면 축소' 규칙입니다."
            + " 체크한 것을 [ ] 안의 방법으로 바꿉니다."
            + "\n표준 3개는 바로 차단, 나머지는 '기록만'으로 며칠 지켜본 뒤 걸린 것이 없으면 차단을 추천합니다."
            + " 걸린 것이 있는 규칙은 아는 프로그램인지 확인하세요. 언제든 [되돌리기].";
        var sel = Invoke(() => ChecklistDialog.Show(this, AsrTitle, help,
            rows.Select(x => $"[{AdviceTag(x.advice)}] {x.s.Rule.Name}{(x.s.Rule.Standard ? " (표준)" : "")} — 지금 {AsrHelper.ModeText(x.s.Mode)} · {AsrHelper.AdviceText(x.advice, x.s, x.days)}").ToList(),
            initial: rows.Select(x => x.advice is AsrAdvice.BlockNow or AsrAdvice.StartAudit).ToList(), okText: "체크한 것 바꾸기"));
        if (sel is null || sel.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return 0; }
        var approve = BootApprover(c); if (approve is null) return 0;
        // Only BlockNow is applied as Block; every other checked row, StartAudit included, is
        // applied as Audit.
        var chosen = sel.Select(k => rows[k]).Select(x => (x.s.Rule, x.advice == AsrAdvice.BlockNow ? AsrMode.Block : AsrMode.Audit)).ToList();
        return await sc.AsrApplyAsync(chosen, approve, c.Ct);
    }

    private async Task CfaGuiAsync(Ctx c)
    {
        var sc = Helper(c);
        if (!SettingCenter.DefenderIsActiveAv())
        {
            c.Echo("Microsoft Defender 가 지금 백신이 아니라 이 기능을 쓸 수 없습니다 (다른 백신의 랜섬웨어 보호 기능을 쓰세요).");
            return;
        }
        await Task.Run(sc.CfaPrint, c.Ct);
        var now = SettingCenter.CfaNow();
        // Only the middle count, over a 30-day window, feeds the advice.
        var (_, would, _) = SettingCenter.CfaHits(30);
        var adv = CfaHelper.Advise(now, would, sc.CfaAuditDays());
        // Returns silently after the status print, since there is nothing left to change.
        if (adv == CfaAdvice.Done) return; // 이미 켜짐 — 볼 것 없음
        var choices = new List<(string label, CfaMode mode)>();
        if (adv == CfaAdvice.TurnOn) choices.Add(("켜기 (추천 — 기록만 기간 동안 막힐 뻔한 앱 없음)", CfaMode.On));
        // An audit choice is offered only when the current mode is not already Audit.
        if (now != CfaMode.Audit)
            choices.Add(("기록만으로 켜기" + (adv == CfaAdvice.StartAudit ? " (추천 — 먼저 어떤 앱이 막힐지 봄)" : ""), CfaMode.Audit));
        // Skipped when the advice is TurnOn, because the recommended On entry was already added,
        // so On never shows up twice.
        if (adv != CfaAdvice.TurnOn) choices.Add(("바로 켜기 (막힌 앱은 Windows 보안 > 랜섬웨어 방지 > 앱 허용에서 허용)", CfaMode.On));
        var pick = Choose("문서·사진·바탕 화면 같은 보호 폴더를 믿을 수 있는 앱만 바꾸게 합니다 (랜섬웨어가 파일을 암호화하지 못하게). 어떻게 할까요? 되돌리기: [장애조치 설정 도우미 되돌리기]",
            choices.Select(o => o.label).ToList());
        if (pick is not { } p) { c.Echo("취소했습니다 (바꾼 것 없음)."); return; }
        var approve = BootApprover(c); if (approve is null) return;
        // p indexes choices, which lines up with the label list passed to Choose.
        await sc.CfaApplyAsync(choices[p].mode, approve, c.Ct);
    }

    // 카나리아 — 사람들이 쓰는 폴더(문서·바탕화면·사진·다운로드·동영상)에 둔다 (문서 폴더 외에는 숨김)
    private async Task CanaryWideAsync(Ctx c)
    {
        if (!c.Confirm("문서·바탕 화면·사진·다운로드·동영상 폴더에 작은 미끼 파일을 둡니다 (문서 폴더 외에는 숨김).\n"
            + "랜섬웨어가 파일을 암호화하기 시작하면 이 파일이 먼저 바뀌어 Zennerix 가 바로 경보를 냅니다.\n"
            + "지우기: 명령줄 security canary remove --approve 이름 (Zennerix 가 만든 것만 지움).\n\n둘까요?"))
        {
            c.Echo("취소했습니다."); return;
        }
        var approve = BootApprover(c); if (approve is null) return;
        // The approval token goes right after --approve.
        await Sec(c, ["canary", "install", "wide", "--approve", approve]);
    }
}
