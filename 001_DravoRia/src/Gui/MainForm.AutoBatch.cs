using DravoRia.Platform;
using Zennerix.Core.AI;
using Zennerix.Core.Backup;
using Zennerix.Core.Changes;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

/// <summary>Zennerix 홈 화면. 관리자 계정 선택 → 진단 → 조치안 승인 → 수정 → 재점검 → 평가 → 보고서·로그.</summary>
public sealed partial class MainForm : Form
{
    private async Task JudgeAsync(Ctx c)
    {
        var incident = PickIncident(c, "판정할 사건을 고르세요.", x => x.State != SecState.종료);
        if (incident is null) return;
        // Index 0 means a real threat and 1 a false alarm. Null means the dialog was cancelled.
        var falseAlarm = Choose($"사건 {incident.Id} 판정 — 규칙 신뢰도 학습에 반영됩니다.", ["실제 위협이었음", "오탐 (위협 아님)"]);
        if (falseAlarm is null) { c.Echo("취소했습니다."); return; }
        var who = Approver(c); if (who is null) return;
        await Sec(c, ["judge", incident.Id, falseAlarm == 0 ? "real" : "false", "--approve", who]);
    }

    private async Task HardenAsync(Ctx c, bool revert)
    {
        var catalog = SecurityPostureScore.Catalog;
        var pick = Choose(
            revert ? "되돌릴 예방 강화를 고르세요 (적용 전 값으로 복원)."
                   : "적용할 예방 강화를 고르세요. 「보안 점수」에서 ✘ 항목에 맞는 것을 고르면 됩니다.",
            [.. catalog.Select(h => $"{h.Title} — {h.Why}")]);
        if (pick is null) { c.Echo("취소했습니다."); return; }
        var item = catalog[pick.Value];
        var ok = c.Confirm(revert
            ? $"「{item.Title}」을(를) 되돌립니다 ({item.RevertTitle}).\n\n되돌릴까요?"
            : $"「{item.Title}」을(를) 적용합니다. PC 설정이 바뀌며, 이전 값은 저장되어 「예방 강화 되돌리기」로 복원할 수 있습니다.\n\n적용할까요?");
        if (!ok) { c.Echo("취소했습니다."); return; }
        var who = Approver(c); if (who is null) return;
        var args = new List<string> { "harden", item.Id, "--approve", who };
        // The revert switch is appended after the approval pair.
        if (revert) args.Add("--revert");
        await Sec(c, args.ToArray());
    }

    private bool BackupReady()
    {
        var cfg = BackupConfig.Load(Path.Combine(_paths.BaseDir, "backup_config.json"));
        // Backup counts as ready only when the config file loads and names a non-empty drive id.
        return cfg is not null && cfg.DriveId.Length > 0;
    }

    /// <summary>도구 종류가 없는 항목은 보고서·목록 제목으로 찾아 채운다(살펴보기 목록의 불러오기가 특히).</summary>
    private static void FillHelperKinds(RemedySession s)
    {
        // Only items with no kind are filled. A miss falls back to an empty string, never null, so
        // the kind stays comparable.
        foreach (var item in s.Items.Where(i => i.HelperKind.Length == 0))
            item.HelperKind = IsBootItem(item) ? "boot" : HelperKind(item) ?? "";
    }

    private async Task<bool> BootRecommendedAsync(Ctx c, string by)
    {
        var center = Boot(c);
        var kinds = center.Candidates();
        var targets = BootHelper.Pick(kinds, "추천");
        // Returning false makes the caller record the item as failed rather than done.
        if (targets.Count == 0) { c.Echo("  끌 시작 프로그램이 없습니다 (이미 껐거나 백신·Windows 구성요소)."); return false; }
        var done = await center.ApplyAsync(targets, by, c.Ct);
        // Success means at least one startup program was changed.
        return done > 0;
    }

    private async Task<bool> BackupNowAsync(Ctx c)
    {
        var run = await Center(c).BackupAsync(manual: true, image: false, c.Ct);
        Result(c, run);
        // A dry run always reports false, so nothing is counted as done.
        return !c.DryRun && run.Ok;
    }

    /// <summary>도구로 할 수 있는 항목을 실행한다. 건드리지 않은 항목은 참석하지 않아 숫자가 부풀지 않는다.</summary>
    /// <returns>실행한 수정 수 · 다시 시작해야 하는 항목이 하나라도 있었는지.</returns>
    private async Task<(int Count, bool Restart)> RunHelpersAsync(Ctx c, IReadOnlyList<RemedyItem> items, string by)
    {
        var settings = Helper(c);
        var n = 0; var restart = false;
        // 부팅·부하 도구는 항목이 여럿이어도 한 번만 실행한다.
        bool? bootDone = null, loadDone = null;
        foreach (var item in items)
        {
            // Cancellation is checked before each item. The catch below lets
            // OperationCanceledException through, so cancelling stops the rest of the batch.
            c.Ct.ThrowIfCancellationRequested();
            c.Echo("■ " + item.Item + ": " + SettingHelper.KindTitle(item.HelperKind));
            var ok = false;
            try
            {
                ok = item.HelperKind switch
                {
                    "power" => await settings.PowerApplyAsync(by, c.Ct),
                    "uac" => await settings.UacApplyAsync(by, c.Ct),
                    "winre" => await settings.WinReApplyAsync(by, c.Ct),
                    "qmr" => await settings.QmrApplyAsync(by, c.Ct),
                    "av" => await settings.AvApplyAsync(by, c.Ct),
                    "logging" => await settings.LoggingApplyAsync(by, c.Ct),
                    "lsa" => await settings.LsaApplyAsync(by, c.Ct),
                    "admin" => await settings.AdminApplyAsync(by, c.Ct),
                    "asr" => await settings.AsrRecommendedAsync(by, c.Ct) > 0,
                    "backup" => await BackupNowAsync(c),
                    "exclusions" => await settings.ExclusionsApplyAsync(by, c.Ct),
                    "browser" => await settings.BrowserCleanClosedAsync(by, c.Ct),
                    "load" => loadDone ??= await settings.LoadCloseRecommendedAsync(by, c.Ct),
                    "move" when item.Key == "디스크|사용자 폴더 용량" => await settings.MoveRecommendedAsync(by, c.Ct),
                    "bootfix" => bootDone ??= await BootRecommendedAsync(c, by),
                    _ => false,
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { c.Echo("  하지 못했습니다: " + ex.Message); }
            // In a dry run neither branch runs, so no item is counted, marked done or marked
            // failed.
            if (!ok && !c.DryRun)
            {
                // 못 한 것은 숫자에 올리지 않는다(만점이 거짓으로 나온다).
                var s = CurrentRemedy();
                if (s is not null)
                {
                    Remedy.MarkFailed(s, item.Key, "helper:" + item.HelperKind, SettingHelper.KindTitle(item.HelperKind) + ": 하지 못함", _clock.Now, by);
                    SaveRemedy(s);
                    AdvanceRemedy(c, s);
                    SaveRemedy(s);
                }
            }
            if (ok && !c.DryRun)
            {
                n++;
                restart |= AutoCoverage.NeedsRestart(item.HelperKind);
                var s = CurrentRemedy();
                if (s is not null) { Remedy.MarkUserDone(s, item.Key, "자동 조치 한 번에: " + SettingHelper.KindTitle(item.HelperKind) + " (되돌리기 가능)", _clock.Now, by, "helper:" + item.HelperKind); SaveRemedy(s); }
            }
        }
        return (n, restart);
    }

    /// <summary>홈 한 방 — 조치 목록의 항목을 한 번에 처리한다. 위험한 일(수정 도구)은 승인을 받고, 건드리기 전에 승인하고 싶은 문제를 고른다(체크 해제하면 제외).</summary>
    private async Task AutoBatchAsync(Ctx c)
    {
        var rs = CurrentRemedy();
        if (rs is null) { c.Echo("먼저 [지금 점검]을 하세요."); return; }
        FillHelperKinds(rs);
        var backupReady = BackupReady();
        var targets = AutoCoverage.BatchTargets(rs, backupReady);
        if (targets.Count == 0) { c.Echo("Zennerix 가 자동으로 고칠 남은 문제가 없습니다."); return; }

        const string help = "아래 문제를 Zennerix 가 차례로 고칩니다. 체크를 빼면 그 문제는 건너뜁니다.\n바꾸기 전 값·복원 지점을 남기고 모두 변경 기록에 적습니다 ([되돌리기]로 원래대로). PC 를 저절로 다시 시작하지는 않습니다.\n업무에 중요한 파일·프로그램은 미리 백업하고, 목록을 확인한 뒤 승인하세요.";
        var labels = targets.Select(i =>
            $"[{StatusText.Korean(i.Before)}] {i.Item} → "
            + (i.Kind != RemedyKind.Auto ? SettingHelper.KindTitle(i.HelperKind) + (i.HelperKind == "backup" ? "지금 백업" : "") : i.FixTitle)
            + (AutoCoverage.NeedsRestart(i.HelperKind) || (i.Fix is not null && FixCatalog.All.TryGetValue(i.Fix.Value, out var f) && f.Reboot) ? " (다시 시작 뒤 적용)" : "")).ToList();
        // The dialog runs on the UI thread with every row checked at first. The indices it returns
        // point into targets.
        var sel = Invoke(() => ChecklistDialog.Show(this, AutoBatchTitle, help, labels, targets.Select(_ => true).ToList(), "체크한 것 고치기 (승인)"));
        if (sel is null || sel.Count == 0) { c.Echo("취소했습니다 (바꾼 것 없음)."); return; }
        var by = BootApprover(c);                  // 환자 모드면 묻지 않고 환자 모드 승인 서명을 쓴다
        if (by is null) return;
        if (c.DryRun) c.Echo("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");

        var picked = sel.Select(k => targets[k]).ToList();
        var restart = false;
        // 이미 실행했던 수정은 다시 실행하지 않는다.
        var ran = Remedy.Executed(rs);
        // Executed fixes are matched by the "fix:" + key method name. Those are only reported here
        // and left out of fixItems below.
        foreach (var item in picked.Where(i => i.Kind == RemedyKind.Auto && i.Fix is { } k && ran.Contains("fix:" + k)))
            c.Echo($"  {item.Item}: '{item.FixTitle}' 이미 실행함 — 다시 실행하지 않음");
        var fixItems = picked.Where(i => i.Kind == RemedyKind.Auto && i.Fix is { } k && !ran.Contains("fix:" + k)).ToList();
        if (fixItems.Count > 0)
        {
            var plan = new FixPlan { Created = _clock.Now.ToString("yyyy-MM-dd HH:mm"), Version = AgentPaths.AppVersion, Score = rs.ScoreBefore };
            // Several items that share one fix become a single plan step, ordered by catalog Order
            // and numbered from 1. For example, items A and B needing fix X and item C needing fix
            // Y (X.Order < Y.Order) give step 1 = X with reason "A / B" and step 2 = Y.
            foreach (var (key, no) in fixItems.Select(i => i.Fix!.Value).Distinct()
                .OrderBy(k => FixCatalog.All[k].Order).Select((key, idx) => (key, idx)))
            {
                var info = FixCatalog.All[key];
                var why = string.Join(" / ", fixItems.Where(i => i.Fix == key).Select(i => $"[{StatusText.Korean(i.Before)}] {i.Item}: {i.BeforeValue}"));
                plan.Items.Add(new FixPlanItem { No = no + 1, Key = key, Title = info.Title, Risk = info.Risk,
                    Minutes = info.Minutes, Reboot = info.Reboot, Change = info.Change, Reason = why });
            }
            c.Echo($"■ 수정 {plan.Items.Count}개 실행 (승인 {by})");
            // Every step in the plan is selected, so the whole approved plan runs in one call.
            var applied = await Engine(c).ApplyAsync(plan, [.. plan.Items.Select(x => x.No)], c.Ct, keepPendingPlan: true);
            // When the plan is blocked, no results are copied into the session and the restart
            // flag is left unchanged.
            if (applied.Blocked is not null) c.Echo(applied.Blocked);
            else
            {
                // ApplyAsync 도중 조치 목록을 다시 계산했을 수 있으니 최신 것을 잡고 결과를 옮긴다.
                rs = CurrentRemedy() ?? rs;
                Remedy.ApplyAutoResults(rs, applied.Plan, _clock.Now, c.DryRun ? "자동 조치(모의)" : "자동 조치");
                SaveRemedy(rs);
                AdvanceRemedy(c, rs);
                SaveRemedy(rs);
                foreach (var item in applied.Plan.Items) c.Echo($"  {item.No}. {item.Title}: {item.Status}");
                restart |= applied.NeedReboot;
            }
        }
        // Non-fix items still go to the helpers when the fix plan was blocked or empty.
        var (helped, helpedRestart) = await RunHelpersAsync(c, [.. picked.Where(i => i.Kind != RemedyKind.Auto)], by);
        restart |= helpedRestart;
        c.Echo("");
        c.Echo("자동 조치를 마쳤습니다. 이제 남은 문제는 [④ 수동 조치]에서 안내대로 하고, 끝나면 [다시 점검해서 결과 확인]을 누르세요.");
        if (restart) c.Echo("※ 다시 시작해야 적용되는 항목이 있습니다. 작업을 저장하고 편할 때 PC 를 다시 시작한 뒤 [다시 점검]하세요 (Zennerix 는 저절로 다시 시작하지 않음).");
    }

    /// <summary>품질 개선 아래의 「프로그램 업데이트」 패널.</summary>
    private void AddUpdateSide(FlowLayoutPanel foot)
    {
        foot.Controls.Add(new Label
        {
            Text = "프로그램 업데이트",
            AutoSize = true,
            ForeColor = Color.FromArgb(111, 143, 171),
            Font = new Font("Malgun Gothic", 8.5F, FontStyle.Bold),
            Margin = new Padding(3, 2, 3, 0),
        });
        _updState = new Label
        {
            AutoSize = false,
            Size = new Size(200, 18),
            ForeColor = Color.FromArgb(200, 218, 232),
            Margin = new Padding(3, 2, 3, 0),
            Font = new Font("Malgun Gothic", 8.5F),
        };
        foot.Controls.Add(_updState);
        var updateNow = SideLink("지금 업데이트", () => RunAsync(UpdateNowTitle, UpdateNowAsync, false));
        _updAuto = SideLink("자동 업데이트 켜기", () => RunAsync(AutoUpdateTitle, AutoUpdateChoiceAsync, false));
        foot.Controls.Add(updateNow);
        foot.Controls.Add(_updAuto);
        foot.Controls.Add(new Label { AutoSize = false, Size = new Size(196, 1), BackColor = Color.FromArgb(40, 70, 98), Margin = new Padding(3, 4, 3, 2) });
        var tip = new ToolTip { AutoPopDelay = 20000 };
        tip.SetToolTip(updateNow, "새 버전을 확인하고, 있으면 내려받아 LORMEVAN 서명·파일 해시를 확인한 뒤 압축을 풀어 설치합니다.\n서비스가 1~2분 멈췄다 다시 시작되며, 새 버전이 정상 동작하지 않으면 이전 버전으로 되돌립니다.");
        tip.SetToolTip(_updAuto, "켜면 서비스가 하루 한 번 확인하고, 새 버전이 있으면 유지보수 시간대에 저절로 설치합니다 (재부팅 없음, 같은 버전이 3번 실패하면 멈춤).");
        _updTip = tip;
        RefreshUpdateSide();
    }

    /// <summary>서버가 무엇을 하라고 했는지와 자동 업데이트 설정을 화면에 맞춘다(설정은 레지스트리에서 바로 읽는다).</summary>
    private void RefreshUpdateSide()
    {
        if (_updState is null || _updAuto is null) return;
        var (auto, check, offered, lastInstalled) = UpdateClient.Summary(_paths);
        // Only the first space-separated token of the version string is shown.
        var current = AgentPaths.AppVersion.Split(' ')[0];
        // For example, with release 2.1 offered and auto on this reads "● 새 버전 2.1 있음 · 자동 켬".
        _updState.Text = (offered.Length > 0 ? "● 새 버전 " + offered + " 있음" : "지금 " + current) + " · 자동 " + (auto ? "켬" : "끔");
        _updState.ForeColor = offered.Length > 0 ? Color.FromArgb(255, 200, 87) : Color.FromArgb(200, 218, 232);
        _updAuto.Text = auto ? "자동 업데이트 끄기" : "자동 업데이트 켜기";
        _updTip?.SetToolTip(_updState, check + (lastInstalled.Length > 0 ? "\n마지막 설치: " + lastInstalled : ""));
    }

    /// <summary>새 버전을 확인하고 있으면 바로 설치한다(명령: update check).</summary>
    private async Task UpdateNowAsync(Ctx c)
    {
        // Either a server-managed license or a configured online URL is needed before checking.
        if (!FreeLicense.ServerManaged(_paths) && FreeLicense.OnlineUrl().Length == 0)
        { c.Echo("업데이트 서버 주소가 없습니다 (appsettings 의 Zennerix:FreeRenewal:Url)."); return; }
        c.Echo("① 새 버전 확인 중...");
        var client = new UpdateClient(_paths, new SystemClock(), dryRun: false, w: c.Echo);
        await client.RunAsync(["update", "check"]);
        var offered = UpdateClient.OfferedRelease(_paths);
        if (offered.Length == 0)
        {
            var note = UpdateClient.LastNote(_paths);
            // Ordinal matching on the note text: "(404)" means the server publishes no updates,
            // and the other prefix means already up to date.
            c.Echo(note.Contains("(404)", StringComparison.Ordinal)
                ? "연결된 서버가 아직 프로그램 업데이트를 배포하지 않습니다. 새 버전은 설치 파일로 받습니다."
                : note.StartsWith("배포 중인", StringComparison.Ordinal)
                    ? "최신 버전입니다. 업데이트할 것이 없습니다."
                    : "업데이트하지 않았습니다: " + note);
            // BeginInvoke queues the label refresh onto the UI thread, since these controls are
            // touched from the command's context.
            BeginInvoke(RefreshUpdateSide);
            return;
        }
        if (!Installer.ServiceExists() || !File.Exists(Installer.InstalledExe))       // 서비스로 설치되지 않았으면 자동 설치를 할 수 없다
        { c.Echo("새 버전 " + offered + " 이(가) 있지만, 이 Zennerix 는 설치(서비스 등록)되지 않아 자동 설치를 할 수 없습니다. 왼쪽 [설치·업데이트] 또는 새 설치 파일을 쓰세요."); return; }
        await SimpleUpdateAsync(c);
        BeginInvoke(RefreshUpdateSide);
    }

    /// <summary>자동 업데이트를 켜거나 끈다(명령: update auto on --approve …/ update auto off). 끄기는 확인 없이 곧장, 켜기는 승인 문구를 붙인다.</summary>
    private async Task AutoUpdateChoiceAsync(Ctx c)
    {
        // The summary is read before the dialog, so the prompt shows the state as it was when
        // opened.
        var (auto, check, offered, _) = UpdateClient.Summary(_paths);
        var client = new UpdateClient(_paths, new SystemClock(), dryRun: false, w: c.Echo);
        // The return code is ignored; this call only prints the current setting.
        await client.RunAsync(["update", "auto"]);   // 현재 설정을 화면에 표시
        var installed = Installer.ServiceExists();
        var labels = new List<string>
        {
            "자동 업데이트 켜기 — 확인 → 내려받기 → 서명 확인 → 압축 풀기 → 설치까지 저절로 (유지보수 시간대, 실패하면 되돌림)",
            "자동 업데이트 끄기 — 하루 한 번 확인만 (설치는 왼쪽 아래 [지금 업데이트])",
        };
        var toggle = Choose(
            $"자동 업데이트: 지금 {(auto ? "켬" : "끔")}\n{check}{(offered.Length > 0 ? "\n받을 새 버전: " + offered : "")}\n\n" +
            "켜면 서비스가 하루 한 번 새 버전을 확인하고, 있으면 유지보수 시간대(기능설정에서 바꿈)에 LORMEVAN 서명·파일 해시를 확인한 뒤 압축을 풀어 설치합니다.\n" +
            "설치 뒤 상태 확인에 실패하면 이전 버전으로 되돌리고, 같은 버전이 3번 실패하면 더 시도하지 않습니다. PC 를 다시 시작하지 않습니다." +
            (installed ? "" : "\n\n※ 이 Zennerix 는 설치(서비스 등록)되지 않아 켜도 설치는 되지 않습니다. 먼저 [설치·업데이트]를 하세요."), labels);
        if (toggle is null) { c.Echo("바꾸지 않았습니다."); return; }
        if (toggle == 0)
        {
            // The approval signature is the Windows user name tagged with the home screen. The
            // success text appears only on exit code 0, but the panel refreshes either way.
            var rc = await client.RunAsync(["update", "auto", "on", "--approve", Environment.UserName + " (홈 화면)"]);
            if (rc == 0) c.Echo("자동 업데이트를 켰습니다. 서비스가 다음 확인 때부터 새 버전을 저절로 설치합니다.");
        }
        else
        {
            var rc = await client.RunAsync(["update", "auto", "off"]);
            if (rc == 0) c.Echo("자동 업데이트를 껐습니다. 새 버전은 왼쪽 아래 [지금 업데이트]로 설치하세요.");
        }
        BeginInvoke(RefreshUpdateSide);
    }

    /// <summary>부팅 시간·시작 프로그램 항목인지 — 도구·수정이 막히지 않았고 부팅 도구를 아직 쓰지 않았을 때만.</summary>
    private static bool IsBootItem(RemedyItem i)
    {
        var boot = i.KbId == "slow-boot" || i.Key is "성능|부팅 시간" or "성능|부팅을 늦춘 항목 (30일)" or "성능|시작 프로그램";
        // Once a boot or bootfix helper attempt is on record, the item stops counting as a boot
        // item, so the boot tool is not offered again.
        return boot && !i.NoHelper && !i.NoFix
            && !i.Attempts.Any(a => a.Method is "helper:boot" or "helper:bootfix");
    }

    private BootCenter Boot(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo);

    /// <summary>환자 모드면 환자 모드 승인 서명을, 아니면 관리자 승인을 받는다.</summary>
    private string? BootApprover(Ctx c) => _simple ? SimpleApprover : Approver(c);
}
