/*
 * Builds and drives the simple-mode home page of the main form. The page stacks a run-mode banner,
 * a score card with the one-click [check and fix] button, four status tiles, a to-do card,
 * numbered remedy step chips and a row of extra tools. SwitchMode rebuilds the navigation and
 * shows the simple or expert home, and it does nothing while a job is running. OneClickAsync runs
 * OneClickFlow with per-step progress and saves the outcome to OneClickFile, which BuildSimpleHome
 * reads back for its last-run line and failed-step count. It then continues with FollowUpAsync
 * when remedy items remain, and redraws the home page. SimpleUpdateAsync downloads and then
 * applies an offered release, and only after the user confirms.
 */
using System.Drawing;
using System.Windows.Forms;

using DravoRia.Platform;
using Zennerix.Core.Remediation;
using Zennerix.Core.Safety;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm
{
    // 모드 전환 — 작업 중에는 막는다
    private void SwitchMode(bool simple)
    {
        // A non-null _cts is taken as a job in progress, so the switch is ignored with no message
        // and the mode, navigation and page stay as they are.
        if (_cts is not null) return;
        _simple = simple;
        RebuildNav();
        ShowPage(simple ? SimpleHome : Home);
        // The message has two parts: a sentence for the new mode, then a sentence for the dry-run
        // state, read from _dryRun.Checked at the moment of the switch.
        Echo((simple ? "간편 모드: [점검하고 고치기] 한 번으로 점검부터 업데이트 확인까지 합니다." : "전문가 모드: 모든 기능을 메뉴별로 씁니다.")
             + (_dryRun.Checked ? " 지금은 🧪 모의 실행 (PC 를 바꾸지 않음) — 실제로 고치려면 위 오른쪽 단추나 홈 맨 위에서 [실제 조치]를 고르세요."
                                : " 지금은 🔧 실제 조치 (승인한 것만 바꿈)."));
    }

    // ─────────────── 간편 모드 홈 (6살도 조작) ───────────────
    private void BuildSimpleHome()
    {
        var d = _data;
        // This is null when no one-click run has been saved yet. It feeds the last-run line and
        // the failed-step count in the progress card.
        var last = OneClickStore.Load(OneClickFile);
        var rows = new List<FlowLayoutPanel>();

        // 모드 배지 — 지금 모의 실행인지 실제 조치인지 배너로 크게 구분한다.
        var modeRow = Flow();
        bool sim = _dryRun.Checked;   // 모의 실행 여부 (한 번만 읽어 배너·단추가 어긋나지 않게)
        // The stripe is amber in dry run and green in real mode, matching the colour of the status
        // line below.
        var banner = new Card { Width = 980, Height = 138, Margin = new(0, 0, 16, 14), Tag = "fluid", Stripe = sim ? Amber : Green };
        banner.Controls.Add(Lbl("① 먼저 고르세요 — 조치를 실제로 할까요?", 20, 12, 600, 24,
            Ink, F(11f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
        // The two choices start side by side at x 20 and 486; the Resize handler below then moves
        // the real-action choice to the banner's midpoint.
        var bDry = ModeChoice("🧪 모의 실행 (안전)\n조치를 실제로 하지 않고 미리 보기만", true, 20);
        var bReal = ModeChoice("🔧 실제 조치\n점검·업데이트 확인 창에서 승인한 것만 실제로 고침", false, 486);
        var lbl = Lbl(sim ? "지금: 모의 실행 — 점검·분석·보고서는 하지만 PC 설정·파일은 하나도 바꾸지 않고, 무엇을 바꿀지 작업 기록에만 남깁니다. 실제로 고치려면 [🔧 실제 조치]를 고르세요."
                          : "지금: 실제 조치 — 확인 창에서 승인한 조치만 실제로 실행합니다 (바꾸기 전 값·복원 지점 기록, [되돌리기] 가능, 저절로 재시작하지 않음). 미리 보기만 하려면 [🧪 모의 실행]을 고르세요.",
            20, 96, 920, 38, sim ? Amber : Green, F(9.5f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
        banner.Controls.AddRange(new Control[] { bDry, bReal, lbl });
        // For example, a banner 980 wide puts the real-action choice at Left 490, whatever width
        // the card later takes.
        banner.Resize += (_, _) => { bReal.Left = banner.Width / 2; };   // 나란함을 항상 넓이의 가운데로
        modeRow.Controls.Add(banner);
        rows.Add(modeRow);

        // 큰 점수 + [점검하고 고치기] (마지막 할 일 겸용)
        var heroRow = Flow();
        var hero = new Card { Width = 980, Height = 176, Margin = new(0, 0, 16, 14), Tag = "fluid" };
        hero.Controls.Add(new ScoreRing { Score = d.Score, Location = new Point(20, 18), Size = new Size(140, 140) });
        var lTitle = Lbl("이 PC 건강", 184, 22, 300, 22, Ink2, F(10f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left);
        // A null score means no check has run yet. The longer placeholder text then gets a 16pt
        // font instead of 20pt.
        var lGrade = Lbl(d.Score is null ? "아직 점검하지 않았습니다" : d.Grade, 184, 46, 380, 40,
            Tone(d.ScoreTone), F(d.Score is null ? 16f : 20f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left);
        // The scan time is appended only when it is non-empty. For example, Danger 2, Warn 1 and a
        // time t give "위험 2건 · 주의 1건 · t".
        var lSum = Lbl(d.Score is null ? "[점검하고 고치기]를 누르면 점검부터 결과 보고까지 한 번에 합니다."
                   : $"위험 {d.Danger}건 · 주의 {d.Warn}건" + (d.ScanTime is { Length: > 0 } t ? " · " + t : ""),
            184, 92, 400, 24, Ink, F(10.5f), AnchorStyles.Top | AnchorStyles.Left);
        // With no saved run the label is empty. Otherwise the run's UTC end time is shown in local
        // time as MM-dd HH:mm, followed by the flow's conclusion text.
        var lLast = Lbl(last is { } ? $"마지막 [점검하고 고치기] {last.EndedUtc.ToLocalTime():MM-dd HH:mm} — {OneClickFlow.Conclusion(last)}" : "",
            184, 120, 400, 38, Mute, F(9f), AnchorStyles.Top | AnchorStyles.Left);
        var go = new Button
        {
            Text = _dryRun.Checked ? "🔍  점검하고 고치기 (모의)" : "🔍  점검하고 고치기",
            Size = new Size(330, 78), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Navy2, ForeColor = Color.White, Font = F(16f, FontStyle.Bold),
        };
        go.FlatAppearance.BorderSize = 0; go.FlatAppearance.MouseOverBackColor = Color.FromArgb(28, 88, 136);
        // The click goes through RunAsync with OneClickAsync as the work, so the flow receives the
        // Ctx that RunAsync supplies.
        go.Click += async (_, _) => await RunAsync("점검하고 고치기", OneClickAsync);
        _actions.Add(go);
        var note = Lbl(_dryRun.Checked ? "지금은 모의 실행: 점검·보고서만 하고 PC 는 바꾸지 않습니다 (맨 위에서 [실제 조치]를 고르면 고침)."
                                   : "PC 설정을 바꾸는 조치는 확인 창에서 승인해야만 실행합니다. 위험도 '높음' 조치는 하지 않습니다 (전문가 모드).",
            0, 0, 330, 40, _dryRun.Checked ? Amber : Mute, F(8.5f), AnchorStyles.Top | AnchorStyles.Left);
        hero.Controls.AddRange(new Control[] { lTitle, lGrade, lSum, lLast, go, note });
        // This right-aligns the button and puts the note under it. For example, hero width 980 and
        // button width 330 give go.Left 630, and note.Top = 48 + 78 + 8 = 134. It runs once now
        // and again on every resize.
        void HeroLayout() { go.Left = hero.Width - go.Width - 20; go.Top = 48; note.Left = go.Left; note.Top = go.Bottom + 8; }
        hero.Resize += (_, _) => HeroLayout();
        HeroLayout();
        heroRow.Controls.Add(hero);
        rows.Add(heroRow);

        // 오늘 할 일 (있을 때만)
        if (TodayRow() is { } today) rows.Add(today);

        // 상태 타일 4개
        var tiles = Flow();
        // Tone rule: gray before any check, red if there is any danger item, amber if there are
        // only warnings, otherwise green. For example, Danger 0 and Warn 3 show "0 · 3" in amber.
        SimpleTile("위험 · 주의", d.Score is null ? "-" : $"{d.Danger} · {d.Warn}",
            d.Score is null ? "점검 후 표시" : "위험 항목 · 주의 항목",
            d.Score is null ? "gray" : d.Danger > 0 ? "red" : d.Warn > 0 ? "amber" : "green");
        SimpleTile("백업", d.BackupValue, d.BackupSub, d.BackupTone);
        SimpleTile("자동 점검 (서비스)", d.ServiceValue, d.ServiceSub, d.ServiceTone);
        SimpleTile("서버 연결", d.RemoteValue, d.RemoteSub, d.RemoteTone);
        // A local function that adds each card to the tiles row captured above. C# allows it to be
        // called before its declaration.
        void SimpleTile(string title, string value, string sub, string tone)
        {
            var card = new Card { Width = 224, Height = 124, Margin = new(0, 0, 16, 14) };
            card.Controls.Add(CardTitle(title, 14, 12));
            card.Controls.Add(Lbl(value, 14, 46, 196, 34, Tone(tone), F(17f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left));
            card.Controls.Add(Lbl(sub, 14, 86, 196, 26, Mute, F(8.5f), AnchorStyles.Top | AnchorStyles.Left));
            tiles.Controls.Add(card);
        }
        rows.Add(tiles);

        // 지금 할 일
        var twoRow = Flow();
        // At most four items are shown. The height is 96 when the list is empty, else 58 + 46 per
        // item; for three items that is 196.
        var todoItems = d.Todo.Take(4).ToList();
        var todo = new Card { Width = 980, Height = todoItems.Count == 0 ? 96 : 58 + todoItems.Count * 46, Margin = new(0, 0, 16, 14), Tag = "fluid" };
        todo.Controls.Add(CardTitle("지금 할 일", 18, 14));
        // The guide entry is looked up by its canonical title across all menu sections. When it is
        // missing, FirstOrDefault yields a default tuple whose Item2 is null, so the button is
        // skipped.
        var guide = _sections.SelectMany(s => s.Item3).FirstOrDefault(i => i.Item1 == SafetyMenu.Canon("오류별 조치 안내"));
        if (guide.Item2 is not null)
        {
            var guideButton = FlatButton("오류별 조치 안내 보기", false);
            guideButton.Location = new Point(780, 10);
            guideButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            guideButton.Click += async (_, _) => await RunAsync(guide.Item1, guide.Item2);
            _actions.Add(guideButton);
            todo.Controls.Add(guideButton);
        }
        if (todoItems.Count == 0)
            todo.Controls.Add(Lbl(d.Score is null ? "아직 점검 기록이 없습니다. 위의 [점검하고 고치기]를 누르세요."
                                                  : "위험·주의 항목이 없습니다. 이 상태를 유지하세요.",
                18, 52, 900, 24, Mute, F(10f), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
        // Rows start at y 50 and each takes 46 pixels: the badge sits at ty + 4, the title at ty
        // and the detail at ty + 22, which matches the 58 + 46n card height.
        int ty = 50;
        foreach (var (level, title, detail) in todoItems)
        {
            // Only the level "위험" is drawn red. Any other level, including an unexpected one, gets
            // the amber badge.
            var bad = level == "위험";
            todo.Controls.Add(new Label
            {
                Text = level, AutoSize = false, Size = new Size(48, 24), TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(18, ty + 4), Font = F(8.5f, FontStyle.Bold),
                ForeColor = bad ? Red : Amber, BackColor = bad ? Color.FromArgb(253, 236, 235) : Color.FromArgb(255, 243, 223)
            });
            todo.Controls.Add(Lbl(title, 78, ty, 880, 22, Ink, F(10f, FontStyle.Bold), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            todo.Controls.Add(Lbl(detail, 78, ty + 22, 880, 20, Mute, F(9f), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            ty += 46;
        }
        twoRow.Controls.Add(todo);
        rows.Add(twoRow);

        // ② 점검·조치 진행: 번호 단계를 펼쳐 보고, 단계를 누르면 바로 실행한다 (기존 기능 재사용)
        var stepRow = Flow();
        {
            var session = CurrentRemedy();
            var sCard = new Card { Width = 980, Height = 112, Margin = new(0, 0, 16, 14), Tag = "fluid" };
            sCard.Controls.Add(CardTitle("점검·조치 진행", 18, 12));
            var steps = new FlowLayoutPanel
            {
                Location = new Point(16, 42), Size = new Size(948, 44),
                WrapContents = true, AutoScroll = false, BackColor = Color.White,
            };
            bool backupOk = BackupReady();
            // Helper kinds are filled only for an existing session, so that saved helper items
            // count toward today's remedy steps.
            if (session is not null) FillHelperKinds(session);     // 저장된 helper 포함해 오늘 조치 항목 인식
            var labels = RemedySteps.Labels(session, backupOk);    // 조치 항목이 있으면 단계 수가 늘어난다
            for (int i = 0; i < labels.Count; i++)
            {
                // The for-loop variable is shared by every iteration, so each click handler
                // captures its own copy of the index.
                int step = i;
                // Completed steps are drawn navy with white text; the rest are drawn light gray.
                bool done = RemedySteps.Done(session, step, backupOk);
                var chip = new Button
                {
                    Text = labels[step], AutoSize = false,
                    Size = new Size(150, 36), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                    Font = F(9.5f, FontStyle.Bold), ForeColor = done ? Color.White : Ink2,
                    BackColor = done ? Navy2 : Color.FromArgb(226, 232, 239), Margin = new Padding(0, 0, 8, 6),
                };
                chip.FlatAppearance.BorderSize = 0;
                chip.Click += RemedyStepClick(step);
                _actions.Add(chip); steps.Controls.Add(chip);
            }
            sCard.Controls.Add(steps);
            // This is zero when no one-click run has been saved.
            int failedSteps = last is null ? 0 : last.Steps.Count(x => x.State == StepState.실패);
            // One of three messages is shown: not checked yet; items remain, with the
            // automatic-handling rate and any failed steps from the last run; or nothing remains.
            sCard.Controls.Add(Lbl(session is null ? "아직 점검하지 않았습니다. 위의 [점검하고 고치기]를 누르세요."
                : (FollowUp.Todo(session).Count > 0
                    ? $"자동 처리율 {AutoCoverage.Rate(session, backupOk).Item3}% · ⑥ 미조치를 누르거나 아래 [남은 할 일 이어서 하기]로 하나씩 처리하세요."
                      + (failedSteps > 0 ? $" (마지막 실행에서 실패한 단계 {failedSteps}개 — 작업 기록 참고)" : "")
                    : "남은 할 일이 없습니다. 조치한 것은 [다시 점검]으로 해결을 확인하세요."),
                18, 88, 900, 20, Mute, F(8.5f), AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right));
            // Chips are laid out five per row. For example, card width 980 gives (948 / 5) − 8 =
            // 181 per chip. Seven chips need (7 + 4) / 5 = 2 rows, so the strip is 88 high and the
            // card 60 + 88 + 26 = 174.
            void Reflow()
            {
                // 카드 폭에 맞춰 단계 단추 줄을 다시 맞춘다
                labels = RemedySteps.Labels(CurrentRemedy(), BackupReady());
                foreach (var chip in steps.Controls.OfType<Control>()) chip.Width = (sCard.Width - 32) / 5 - chip.Margin.Right;
                steps.Height = (steps.Controls.Count + 4) / 5 * 42 + 4;
                sCard.Height = 60 + Math.Max(44, steps.Height) + 26;
            }
            sCard.Resize += (_, _) => Reflow();
            Reflow();
            stepRow.Controls.Add(sCard);
            rows.Add(stepRow);
        }

        // ③ 더 하기: 남은 할 일·상세 보고서·증상 찾기·백업 등록·학습 요약·전문가 모드
        var toolRow = Flow();
        var more = new Card { Width = 980, Height = 104, Margin = new(0, 0, 16, 14), Tag = "fluid" };
        more.Controls.Add(CardTitle("더 하기", 18, 12));
        var bar = new FlowLayoutPanel
        {
            Location = new Point(16, 44), Size = new Size(948, 40), WrapContents = true,
            BackColor = Color.White,
        };
        // A local helper that makes a flat button, wires its click to the given work, registers it
        // in _actions, appends it to the bar and returns it.
        Button Tool(string t, Func<Task> a, bool pri) { var b2 = FlatButton(t, pri); b2.Click += async (_, _) => await a(); _actions.Add(b2); bar.Controls.Add(b2); return b2; }
        Tool(FollowUpTitle, () => RunAsync(FollowUpTitle, FollowUpAsync), true);
        // The last control in the bar is the follow-up button just added by Tool, so this gates
        // that button under the "followup" key.
        if (bar.Controls[bar.Controls.Count - 1] is Button fb) Gate(fb, "followup");
        // The report button opens the remedy report when today's session has items, and the latest
        // report otherwise.
        Tool(ReportPage, () => RunAsync(ReportPage, c => { OpenRemedyReportOrLatest(c); return Task.CompletedTask; }, false), false);
        // This only switches to the symptom page and starts no job through RunAsync.
        Tool("문제가 있어요 (증상으로 찾기)", () => { ShowPage(SymptomPage); return Task.CompletedTask; }, true);
        bool aiOn;
        // 학습팩 서명 키를 읽지 못하면 AiCenter 를 만들 수 없다 — 동의하지 않은 것으로 보인다.
        try { aiOn = new AiCenter(_paths, new SystemClock(), true, _ => { }).LearnAllowed(); }
        catch (TypeInitializationException) { aiOn = false; }
        // In each pair, the first value is the button text, which reflects the current state, and
        // the second is the menu title used for the lookup. A title with no matching menu entry
        // adds no button.
        foreach (var (id, tile) in new[]
                 {
                     (d.BackupValue == "미등록" ? "백업 드라이브 등록" : "백업 드라이브 바꾸기", "백업 드라이브 등록"),
                     (aiOn ? "학습 요약: 동의함 (바꾸기)" : "학습 요약 보내기 동의 (선택)", "학습 요약 동의·철회"),
                 })
        {
            var item = _sections.SelectMany(s => s.Item3).FirstOrDefault(i => i.Item1 == SafetyMenu.Canon(tile));
            if (item.Item2 is not null)
                Tool(id, () => RunAsync(item.Item1, item.Item2), true);
        }
        // This goes through SwitchMode, so it is ignored while a job is running.
        Tool("⚙ 전문가 모드 (모든 기능)", () =>
        {
            SwitchMode(false);
            return Task.CompletedTask;
        }, false);
        more.Controls.Add(bar);
        var autoNote = Lbl("자동 점검은 서비스가 매주 합니다 (설치 때 정한 요일·시각).", 18, 82, 600, 18, Mute, F(8.5f), AnchorStyles.Top | AnchorStyles.Left);
        more.Controls.Add(autoNote);

        // 버튼 폭을 카드 안에 맞춘다
        void ToolLayout()
        {
            // For example, below 1.35 DPI scale: w is 200 and g is 14. A bar 948 wide gives per =
            // 962 / 214 = 4, and bw = min(230, (948 − 42 − 10) / 4) = 224.
            int w = DpiScale() < 1.35f ? 200 : 240, g = 14;
            int per = Math.Max(1, (bar.Width + g) / (w + g));
            int bw = Math.Min(w + 30, (bar.ClientSize.Width - g * (per - 1) - 10) / per);
            foreach (Control b2 in bar.Controls) b2.Width = bw;
        }
        more.Resize += (_, _) => ToolLayout();
        ToolLayout();

        toolRow.Controls.Add(more);
        rows.Add(toolRow);

        // Rows are stacked in the order they were added: banner, hero, optional today row, tiles,
        // to-do, steps, tools.
        Stack(rows.ToArray());
    }

    // 조치 항목이 있으면 조치 보고서를, 없으면 최근 보고서를 연다
    private void OpenRemedyReportOrLatest(Ctx c)
    {
        var session = CurrentRemedy();
        // Matches only a non-null session whose Items count is above zero.
        if (session is { Items.Count: > 0 })
        {
            OpenRemedyReport(c, session);
            return;
        }
        OpenLatestReport(c);
    }

    // ─────────────── 간편 모드 동작 ───────────────

    // [점검하고 고치기] — 단계 표시 + 마지막 상태 저장
    private async Task OneClickAsync(Ctx c)
    {
        var steps = new GuiSteps(this, c);
        var o = await OneClickFlow.RunAsync(steps, () => DateTime.UtcNow,
            k =>
            {
                // Progress is reported before each step runs, so the first step shows 0%. For
                // example, with six steps and k at index 2: 33% and "3/6".
                int i = Array.IndexOf(OneClickFlow.Order, k);
                int pct = i * 100 / OneClickFlow.Order.Length;
                c.Progress(pct, $"{i + 1}/{OneClickFlow.Order.Length} {OneClickFlow.Name(k)}");
                c.Echo($"▶ {i + 1}/{OneClickFlow.Order.Length} {OneClickFlow.Name(k)}");
            }, c.Ct);

        // A failed save leaves the last-run line showing the previous run, or none. The run is
        // still logged and echoed below.
        try { OneClickStore.Save(OneClickFile, o); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The change-log entry is written whether or not the save above succeeded.
        new CsvChangeLog(_paths.ChangeLogFile, _clock).Write($"간편 모드 [점검하고 고치기] (승인 {SimpleApprover})", OneClickFlow.Conclusion(o), false);

        c.Echo("");
        c.Echo("■ " + OneClickFlow.Conclusion(o));
        // Step names are left-aligned and padded to eight characters, so the notes line up in a
        // column.
        foreach (var s in o.Steps) c.Echo($"  {OneClickFlow.Mark(s.State)} {OneClickFlow.Name(s.Step),-8} {s.Note}");
        // ⑥ 조치 항목이 남아 있으면 이어서 처리
        if (!c.Ct.IsCancellationRequested && CurrentRemedy() is { Items.Count: > 0 })
            await FollowUpAsync(c);
        // BeginInvoke runs the redraw on the UI thread. The page is rebuilt only if the user is
        // still on the simple home, so they are not pulled away from another page.
        BeginInvoke(() => { if (_current == SimpleHome) ShowPage(SimpleHome); });
    }


    // 업데이트 — 확인된 새 버전이 있을 때만 승인을 받아 내려받고 적용한다
    private async Task SimpleUpdateAsync(Ctx c)
    {
        // An empty string means no release is offered, and the method ends here.
        string newest = UpdateClient.OfferedRelease(_paths);
        if (newest.Length == 0)
        {
            c.Echo("새 버전이 없습니다.");
            return;
        }
        // Release-candidate builds stop before any prompt or download.
        if (Installer.IsReleaseCandidate)
        {
            // 시험본(RC)에는 적용하지 않는다
            c.Echo("RC 시험본: 업데이트 적용이 차단되어 있습니다 (RELEASE_APPROVAL=BLOCKED). 전문가 모드에서 내려받기·검증까지만 할 수 있습니다.");
            return;
        }
        // The current version shown is the first space-separated token of AppVersion.
        if (!c.Confirm($"Zennerix {AgentPaths.AppVersion.Split(' ')[0]} → {newest} 로 업데이트합니다.\n\n"
                       + "서비스가 1~2분 멈췄다 다시 시작되며, 새 버전이 정상 동작하지 않으면 자동으로 이전 버전으로 되돌립니다.\n"
                       + "고객 설정(appsettings.json)은 바뀌지 않습니다.\n\n진행할까요?"))
        {
            c.Echo("업데이트하지 않았습니다.");
            return;
        }
        // The client receives the context's dry-run flag and writes its output through c.Echo.
        var update = new UpdateClient(_paths, new SystemClock(), c.DryRun, c.Echo);
        int code = await update.RunAsync(["update", "download", "--approve", SimpleApprover]);
        if (code != 0) { c.Echo("내려받기·검증에 실패해 업데이트하지 않았습니다."); return; }
        // Apply runs only after download and verification have returned exit code 0.
        code = await update.RunAsync(["update", "apply", "--approve", SimpleApprover]);
        if (code == 0)
            c.Echo("업데이트를 시작했습니다. 이 창을 닫으면 바로 교체가 진행됩니다 (닫지 않아도 2분 뒤 진행). "
                   + "다시 열면 새 버전입니다. 결과는 전문가 모드 [자산·업데이트] 또는 'DravoRia update status'.");
    }

    /// <summary>
    /// Each call builds a new SymptomCenter that uses the context's dry-run flag, echo and progress
    /// reporter.
    /// </summary>
    private SymptomCenter Symptoms(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo) { Progress = c.Progress };
}
