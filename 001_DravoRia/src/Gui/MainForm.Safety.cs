using DravoRia.Platform;
using Zennerix.Core.Backup;
using Zennerix.Core.Knowledge;
using Zennerix.Core.Planning;
using Zennerix.Core.Readiness;
using Zennerix.Core.Remediation;
using Zennerix.Core.Reporting;
using Zennerix.Core.Safety;
using Zennerix.Core.Settings;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    // ------------------------------ pages & actions ----------------------------

    /// <summary>The safety screen's actions, by menu key.</summary>
    Func<Ctx, Task> SafetyRun(string key) => key switch
    {
        "backup-wizard" => async c => await BackupWizardAsync(c),
        "backup-drive" => async c => await Center(c).SetupAsync(null, c.Confirm, c.Ask, c.Ct, (d, f) => Choose(d, f)),
        "backup-now" => async c => Result(c, await Center(c).BackupAsync(manual: true, image: false, c.Ct)),
        "backup-image" => ImageBackupAsync,
        "restore-point" => RestorePointAsync,
        "backup-status" => async c => await Center(c).StatusAsync(c.Ct),
        "backup-test" => async c => { var r = await Center(c).DrillAsync(c.Ct); if (r is not null && !r.Passed) c.Echo("※ 복원 테스트 실패: 백업 드라이브 상태를 확인하고 [지금 백업 (파일·설정)]을 다시 하세요."); },
        "bitlocker-key" => async c => await Center(c).ShowKeyAsync(c.Confirm, c.Ct),
        "restore-wizard" => RestoreWizardAsync,
        "restore-files" => RestoreFilesAsync,
        "reinstall-apps" => async c => await Center(c).RestoreAppsAsync(c.Confirm, c.Ct),
        "reinstall-drivers" => async c => await Center(c).RestoreDriversAsync(c.Confirm, c.Ct),
        // Windows' own system restore: the user picks the restore point date.
        "system-restore" => c =>
        {
            // Restoring restarts the PC, so the window opens only after explicit consent.
            if (!c.Confirm("Windows '시스템 복원' 창을 엽니다. 되돌릴 날짜(복원 지점)를 직접 고르고, 진행하면 PC 가 다시 시작됩니다.\n그 날짜 이후 설치한 프로그램·드라이버는 사라질 수 있고, 개인 파일(문서·사진)은 그대로입니다.\n\n열까요?"))
            {
                c.Echo("취소했습니다.");
                return Task.CompletedTask;
            }
            c.Echo("Windows 시스템 복원 창을 열었습니다. 진행 여부는 그 창에서 직접 결정하세요.");
            // rstrui.exe is started from the Windows system folder, not looked up on PATH.
            OpenPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "rstrui.exe"));
            return Task.CompletedTask;
        },
        // Windows recovery options.
        "recovery-options" => c =>
        {
            c.Echo("설정 › 시스템 › 복구를 엽니다 (업데이트로 문제 해결 · 이 PC 초기화 · 고급 시작 옵션).");
            OpenPath("ms-settings:recovery");
            return Task.CompletedTask;
        },
        "troubleshoot" => c => { Commands.Guide(_paths, _clock, null, c.Echo); return Task.CompletedTask; },
        // Symptom-based recovery guide.
        "symptom-recovery" => c => { Commands.RecoveryGuide(c.Echo); return Task.CompletedTask; },
        "knowledge" => c =>
        {
            var word = c.Ask("찾을 낱말이나 이벤트 ID를 입력하세요 (예: 블루스크린, 업데이트, 153). 비워 두면 전체 목록을 봅니다.");
            if (word is null) { c.Echo("취소했습니다."); return Task.CompletedTask; }
            // A blank entry lists everything. Only null from Ask counts as cancel.
            Commands.Guide(_paths, _clock, word.Trim().Length == 0 ? "list" : word.Trim(), c.Echo);
            return Task.CompletedTask;
        },
        // Windows memory diagnostic; the PC restarts to run it.
        "memory-test" => c =>
        {
            if (!c.Confirm("Windows 메모리 진단 창을 엽니다. '지금 다시 시작하여 문제 확인'을 고르면 PC 가 다시 시작되고 10~20분 검사합니다. 열린 작업을 먼저 저장하세요.\n\n열까요?"))
            {
                c.Echo("취소했습니다.");
                return Task.CompletedTask;
            }
            c.Echo("메모리 진단 창을 열었습니다. 검사가 끝나면 다음 '지금 점검'의 [하드웨어] 메모리 진단 항목에 결과가 나옵니다.");
            OpenPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mdsched.exe"));
            return Task.CompletedTask;
        },
        "undo-changes" => RevertChangesAsync,
        "undo-startup" => BootRevertAsync,
        "undo-helper" => c => HelperRevertAsync(c, null),
        "undo-harden" => c => HardenAsync(c, revert: true),
        // Undo the last attack response.
        "undo-defense" => c => IncidentActAsync(c, "undo"),
        "undo-pack" => c => RunExisting(c, "학습팩 되돌리기"),
        "undo-baseline" => c => RunExisting(c, "기준점 시각으로 되돌리기 (복원 지점)"),
        _ => c => { c.Echo("알 수 없는 기능: " + key); return Task.CompletedTask; },
    };

    /// <summary>Runs a tool-menu item that already exists on another screen, by its title.</summary>
    async Task RunExisting(Ctx c, string title)
    {
        // Skipping the safety page keeps a safety tile with the same title from resolving to
        // itself and looping back into this method.
        var item = _sections.Where(s => s.Section != SafetyPage).SelectMany(s => s.Items)
                            .FirstOrDefault(i => i.Item == title);
        // FirstOrDefault yields the default item when no title matches. Its Action is then null, and
        // that null is how a missing item is detected.
        if (item.Action is null) { c.Echo($"'{title}' 기능을 찾지 못했습니다."); return; }
        await item.Action(c);
    }

    /// <summary>System-state checkpoint on demand: plans the system-restore item alone
    /// and applies it after approval in the plan window.</summary>
    async Task RestorePointAsync(Ctx c)
    {
        var fix = FixCatalog.All[FixKey.RestorePoint];
        var plan = new FixPlan { Created = _clock.Now.ToString("yyyy-MM-dd HH:mm"), Version = AgentPaths.AppVersion };
        plan.Items.Add(new FixPlanItem { No = 1, Key = FixKey.RestorePoint, Title = fix.Title, Risk = fix.Risk, Minutes = fix.Minutes, Reboot = fix.Reboot, Change = fix.Change, Reason = "사용자 요청 — 설치·변경 전에 지금 상태를 저장" });
        // The dialog is shown through Invoke, on the form's UI thread, and its selection is
        // returned here.
        var picked = Invoke(() => PlanDialog.Show(this, plan));
        // Null means the plan window was closed, and an empty list means nothing was ticked. Both
        // leave the system untouched.
        if (picked is null || picked.Count == 0) { c.Echo("취소했습니다."); return; }
        // This one-item plan is not the pending plan, so the pending plan file is kept.
        var result = await Engine(c).ApplyAsync(plan, picked, c.Ct, keepPendingPlan: true);
        foreach (var it in result.Plan.Items) c.Echo($"  {it.Title}: {it.Status}");
        c.Echo("되돌릴 때: [시스템 복원 (복원 지점으로)] 또는 [기준 시각으로 시스템 복원]");
    }

    // ---------------------------------------------------------------- builders

    void BuildSafety()
    {
        var rows = new List<FlowLayoutPanel>();
        var hero = Flow();
        var card = new Card { Width = 940, Height = 132, Margin = new Padding(0, 0, 16, 16), Tag = "wide" };
        card.Controls.Add(CardTitle("한눈에", 16, 12));
        card.Controls.Add(new Label { Text = SafetyMenu.Intro, Location = new Point(16, 40), Size = new Size(900, 40), ForeColor = Ink2, BackColor = Color.White, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
        var (next, target) = SafetyNext();
        card.Controls.Add(new Label { Text = $"백업: {_data.BackupValue} · {_data.BackupSub}   →   {next}", Location = new Point(16, 82), Size = new Size(680, 40), ForeColor = Ink, BackColor = Color.White, Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
        var nextBtn = FlatButton(target, primary: true);
        // AutoSize is turned off so the fixed size and position beside the summary line take
        // effect.
        nextBtn.AutoSize = false; nextBtn.Size = new Size(220, 34); nextBtn.Location = new Point(704, 84);
        nextBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The target must be a SafetyMenu title, including the fallback "백업 마법사 (처음 설정)" from
        // SafetyNext. Otherwise the ! lets a null entry throw when the button is clicked.
        nextBtn.Click += async (_, _) => await RunAsync(target, SafetyRun(SafetyMenu.Find(target)!.Key));
        _actions.Add(nextBtn);
        card.Controls.Add(nextBtn);
        hero.Controls.Add(card);
        rows.Add(hero);
        foreach (var section in new[] { "백업", "복구", "되돌리기" })
        {
            rows.Add(HeadRow(SafetyMenu.Head(section)));
            var flow = Flow();
            foreach (var e in SafetyMenu.Of(section)) flow.Controls.Add(SafetyTile(e));
            rows.Add(flow);
        }
        Stack(rows.ToArray());
    }

    /// <summary>The next step the summary card points at. When the backup files can't be
    /// read, the first-run wizard is offered.</summary>
    (string Line, string Target) SafetyNext()
    {
        try
        {
            var cfg = BackupConfig.Load(Path.Combine(_paths.BaseDir, "backup_config.json"));
            var state = BackupState.Load(Path.Combine(_paths.BaseDir, "backup_state.json"));
            var hasDrive = cfg is not null && cfg.DriveId.Length > 0;
            // Whole days since the last file backup, rounded down: 2.9 days ago gives 2. It is
            // null when no drive is set up or no file backup has run yet.
            int? days = hasDrive && state.LastFiles is DateTime last ? (int)Math.Floor((_clock.Now - last).TotalDays) : null;
            // A pending restore-point step is recognised by an ordinal match on its item text.
            var needsRestorePoint = CurrentRemedy() is RemedySession s && s.Items.Any(i => i.Item.Contains("복원 지점", StringComparison.Ordinal));
            // A missing config falls back to a 7-day interval.
            return SafetyMenu.Next(hasDrive, days, cfg?.IntervalDays ?? 7, needsRestorePoint);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return (SafetyMenu.Intro, "백업 마법사 (처음 설정)");
        }
    }

    Control SafetyTile(SafetyMenu.Entry e)
    {
        var card = new Card { Width = 300, Height = 262, Margin = new Padding(0, 0, 16, 16) };
        card.Controls.Add(new Label { Text = e.Title, Location = new Point(16, 12), Size = new Size(270, 24), Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold), ForeColor = e.Primary ? Accent : Ink, BackColor = Color.White, AutoEllipsis = true });
        card.Controls.Add(new Label { Text = e.What, Location = new Point(16, 38), Size = new Size(270, 62), ForeColor = Ink2, BackColor = Color.White, AutoEllipsis = true });
        card.Controls.Add(new Label { Text = $"언제: {e.When}", Location = new Point(16, 102), Size = new Size(270, 52), ForeColor = Mute, BackColor = Color.White, AutoEllipsis = true });
        card.Controls.Add(new Label { Text = e.Windows, Location = new Point(16, 156), Size = new Size(270, 34), ForeColor = Mute, BackColor = Color.White, Font = new Font("Malgun Gothic", 8.5f), AutoEllipsis = true });
        var tip = new ToolTip { AutoPopDelay = 20000 };
        tip.SetToolTip(card, $"{e.What}\n\n언제: {e.When}\n{e.Windows}");
        var run = FlatButton("실행", e.Primary);
        run.Location = new Point(16, 212);
        run.Click += async (_, _) => await RunAsync(e.Title, SafetyRun(e.Key));
        // Link texts are shortened; the full title is in the link's tooltip.
        static string Short(string t) => t.Length <= 22 ? t : t[..22] + "…";
        _actions.Add(run);
        card.Controls.Add(run);
        // Links to up to two related entries.
        var y = 210;
        foreach (var title in e.Related.Take(2))
        {
            var rel = SafetyMenu.Find(title);
            // A related title that isn't in the menu is skipped and doesn't use up a link row.
            if (rel is null) continue;
            var link = new LinkLabel { Text = "→ " + Short(title), Location = new Point(96, y), AutoSize = true, BackColor = Color.White, LinkColor = Accent, Font = new Font("Malgun Gothic", 9f) };
            link.LinkClicked += async (_, _) => await RunAsync(rel.Title, SafetyRun(rel.Key));
            tip.SetToolTip(link, "함께 쓰는 기능: " + rel.Title + "\n" + rel.What);
            card.Controls.Add(link);
            y += 22;
        }
        return card;
    }

    /// <summary>The settings window: current value of each setting with its explanation,
    /// and the policy preset buttons. Save and the undo both go through the approval
    /// window listing the exact changes; nothing is written without it.</summary>
    async Task SettingsAsync(Ctx c)
    {
        var center = new SettingsCenter(_paths, _clock, c.Echo);
        var proposal = SettingsCenter.LoadProposal(_paths);
        // Only a proposal that hasn't been answered yet is offered in the dialog. An answered one
        // is ignored.
        var pending = proposal is not null && proposal.Answer is null ? proposal : null;
        var cur = center.Current();
        var prev = center.Previous();
        var result = Invoke(() => SettingsDialog.Show(this, cur, hasPrevious: prev is not null,
            proposedPreset: pending?.Preset, proposedBy: pending?.By));
        if (result is null) { c.Echo("설정 창을 닫았습니다. 바꾼 것 없음."); return; }
        if (result.Action == "decline")
        {
            if (pending is not null)
            {
                center.Answer(pending, "거절");
                c.Echo($"회사 콘솔의 '{pending.Preset}' 제안을 거절했습니다 (콘솔에 기록됨). 설정은 그대로입니다.");
            }
            return;
        }
        // Keys that the current settings don't have are dropped, so a stored previous snapshot
        // can't introduce unknown settings.
        var desired = (result.Action == "revert" ? prev : result.Values)!
            .Where(p => cur.ContainsKey(p.Key)).ToDictionary(p => p.Key, p => p.Value);
        // Validation runs before the diff, so an invalid value is rejected even when it is the
        // only change.
        var invalid = SettingsBoard.Validate(desired);
        if (invalid is not null) { c.Echo("저장하지 않았습니다: " + invalid); return; }
        var changes = SettingsBoard.Diff(cur, desired);
        if (changes.Count == 0) { c.Echo("바뀐 설정이 없습니다."); return; }
        var notes = new List<string>();
        // This warning is added on every save that keeps auto-repair on in real mode, even if
        // neither value changed.
        if (desired.GetValueOrDefault("af.enabled") == "켬" && desired.GetValueOrDefault("af.mode") == "실제")
            notes.Add("· 자동 복구를 '실제'로 저장하면 서비스가 켠 항목을 사람 승인 없이 실제로 합니다 (모두 기록·결과 알림, 24시간 3번 넘으면 멈춤).");
        // The maintenance and emergency warnings appear only when the switch goes from off to on.
        if (desired.GetValueOrDefault("af.maint") == "켬" && cur.GetValueOrDefault("af.maint") != "켬")
            notes.Add("· 유지보수 시간대(" + desired.GetValueOrDefault("af.hours") + ")에 사용자가 없으면 시스템 파일 복구·업데이트 초기화를 직접 합니다 (복원 지점 먼저, 재부팅 안 함).");
        if (desired.GetValueOrDefault("sec.emergency") == "켬" && cur.GetValueOrDefault("sec.emergency") != "켬")
            notes.Add("· 긴급 자동 차단: '위험' 사건이면 격리·IP 차단·프로세스 종료를 승인 없이 바로 합니다. 오탐이면 업무가 잠시 막힐 수 있습니다.");
        var source = result.Action == "revert" ? "직전 설정으로 되돌리기"
            : result.FromProposal && pending is not null ? $"회사 콘솔 제안 '{pending.Preset}' ({pending.By})" : "직접 설정";
        var text = $"{source}\n\n바뀌는 것 {changes.Count}개:\n{string.Join("\n", changes.Select(d => "  " + d))}"
            + (notes.Count > 0 ? "\n\n주의:\n" + string.Join("\n", notes) : "")
            + "\n\n저장 전 값은 기록하고 [직전 설정으로 되돌리기]로 돌릴 수 있습니다.";
        var ok = Invoke(() => ApprovalDialog.Show(this, "설정 저장 — 바뀌는 것 확인", text, "승인하고 저장"));
        if (!ok) { c.Echo("승인하지 않아 저장하지 않았습니다."); return; }
        var approver = Approver(c);
        // Without an approver nothing is written, and the proposal stays unanswered.
        if (approver is null) return;
        var saved = await center.ApplyAsync(desired, approver, source);
        // The proposal is marked approved only when at least one setting was actually saved.
        if (saved.Count > 0 && result.FromProposal && pending is not null) center.Answer(pending, "승인");
    }

    // --------------------------------------------------------------- modes

    /// <summary>Where the one-click flow's last result file lives.</summary>
    string OneClickFile => Path.Combine(_paths.LogDir, "간편_최근결과.json");

    /// <summary>How a Simple-Mode one-click approval is recorded: the user name plus the mode.</summary>
    static string SimpleApprover => Environment.UserName + " (간편)";

    // Mode switch is a segmented control: two buttons, the current mode highlighted;
    // tapping the other one switches.

    void RebuildNav()
    {
        if (_nav is null) return;
        _nav.SuspendLayout();
        // Controls.Clear removes controls without disposing them, so the old ones are disposed
        // first.
        foreach (Control old in _nav.Controls.Cast<Control>().ToList()) old.Dispose();
        _nav.Controls.Clear();
        // _navButtons is emptied so that it holds only the buttons created below.
        _navButtons.Clear();
        var seg = new FlowLayoutPanel { Width = 188, Height = 44, Margin = new Padding(0, 0, 0, 12), Padding = new Padding(2), BackColor = Color.FromArgb(10, 36, 58), WrapContents = false };
        seg.Controls.Add(ModeBtn("★ 간편", _simple, toSimple: true));
        seg.Controls.Add(ModeBtn("⚙ 전문가", !_simple, toSimple: false));
        _nav.Controls.Add(seg);
        foreach (var page in NavPages()) _nav.Controls.Add(NavButton(page, NavIcon(page)));
        _nav.ResumeLayout();
        _dryRun.Visible = true;
        // The activity panel is shorter in Simple Mode: 150 pixels against 230 in expert mode.
        if (_activity is not null) _activity.Height = _simple ? 150 : 230;

        Button ModeBtn(string text, bool on, bool toSimple)
        {
            var btn = new Button
            {
                Text = text, Width = 92, Height = 38,
                AutoEllipsis = false, UseCompatibleTextRendering = false,
                Margin = new Padding(0), FlatStyle = FlatStyle.Flat,
                Cursor = on ? Cursors.Default : Cursors.Hand, TabStop = !on,
                BackColor = on ? Accent : Color.FromArgb(10, 36, 58),
                ForeColor = on ? Navy : SideText,
                Font = new Font("Malgun Gothic", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter, Padding = new Padding(0),
            };
            btn.FlatAppearance.BorderSize = 0;
            // The current mode keeps the same colour on hover, so it doesn't look clickable.
            btn.FlatAppearance.MouseOverBackColor = on ? Accent : Color.FromArgb(28, 62, 92);
            btn.AccessibleName = text + " 모드" + (on ? " (지금 모드)" : "");
            // Only the other mode's button switches. The current one has no click handler and no
            // tab stop.
            if (!on) btn.Click += (_, _) => SwitchMode(toSimple);
            return btn;
        }
    }
}
