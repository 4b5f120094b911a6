using DravoRia.Platform;
using Zennerix.Core.Backup;
using Zennerix.Core.Reporting;
using Zennerix.Core.Remediation;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

/// <summary>
/// 메인 창. 왼쪽 메뉴로 고른 페이지(홈·점검·조치·보고서·백업·복구·도구)를 오른쪽 큰 화면에 그린다.
/// </summary>
public sealed partial class MainForm : Form
{
    internal void ShowPage(string title)
    {
        _current = title;
        _locked.Clear();
        foreach (var button in _navButtons)
        {
            // The Tools button also stays highlighted while one of its sub-sections is open, so
            // the user can see which menu the page belongs to.
            var selected = (string)button.Tag! == title || ((string)button.Tag! == ToolsPage && IsToolSection(title));
            button.BackColor = selected ? Navy2 : Navy;
            button.ForeColor = selected ? Color.White : SideText;
            button.Font = new Font("Malgun Gothic", 10.5f, selected ? FontStyle.Bold : FontStyle.Regular);
        }

        // Layout is suspended until FitRows has sized every row, so the page is laid out once, at
        // its final widths.
        _content.SuspendLayout();
        foreach (Control control in _content.Controls.Cast<Control>().ToList())
        {
            control.Dispose();
        }
        _content.Controls.Clear();
        // A new page starts at the top: rows are placed in client coordinates, so a scroll offset
        // left from the previous page would push them down below an empty band.
        _content.AutoScrollPosition = Point.Empty;
        // _actions collects buttons across pages. Dropping the disposed ones leaves only this
        // page's buttons for the Enabled loop at the end.
        _actions.RemoveAll(b => b.IsDisposed);

        if (title == SimpleHome)
        {
            _pageTitle.Text = "홈";
            _pageSub.Text = "[점검하고 고치기] 한 번으로 점검 → 조치 → 결과 보고 → 업데이트 확인까지 합니다";
            BuildSimpleHome();
        }
        else if (title == Home)
        {
            _pageTitle.Text = "홈";
            _pageSub.Text = "이 PC의 상태를 한눈에 보고, 필요한 일을 바로 실행합니다";
            BuildHome();
        }
        else if (title == ReportPage)
        {
            _pageTitle.Text = ReportPage;
            _pageSub.Text = "큰 단추 = 최근 점검·조치 결과 보고서 · 다른 보고서는 목록에서 골라 엽니다 (읽기만 함)";
            BuildReports();
        }
        else if (title == SafetyPage)
        {
            _pageTitle.Text = SafetyPage;
            _pageSub.Text = "백업 = 미리 복사 · 복구 = 고장 뒤 다시 살리기 · 되돌리기 = 방금 바꾼 것 취소 (카드의 → 는 함께 쓰는 기능)";
            BuildSafety();
        }
        else if (title == ToolsPage)
        {
            _pageTitle.Text = ToolsPage;
            _pageSub.Text = "점검·조치 밖의 기능 (장애 관리·변경 추적·AI·자산·연결 등). 백업·복구·되돌리기는 왼쪽 [백업·복구]";
            BuildTools();
        }
        else
        {
            // First throws if the title matches no section, so any title that is not a named page
            // must exist in _sections.
            var section = _sections.First(x => x.Item1 == title);
            _pageTitle.Text = section.Item1;
            // The remedy and incidents pages build their own layout. Each one repeats the closing
            // steps (fit, resume, enable) and returns before the generic tile grid.
            if (title == RemedyPage)
            {
                _pageSub.Text = "① 점검 → ② 문제 보고 → ③ 자동 조치 → ④ 수동 조치 → ⑤ 미조치(남은 할 일) → 다시 점검 (조치 전·후 보고서)";
                BuildRemedy();
                FitRows();
                _content.ResumeLayout();
                foreach (var button in _actions)
                {
                    // Action buttons are enabled only while _cts is null.
                    button.Enabled = _cts is null;
                }
                return;
            }

            if (title == IncidentsPage)
            {
                _pageSub.Text = "장애 발생 → 원인 분석 → 추천 수리 → 조치 기록 → 효과 학습 → 재발 예방 (규칙·통계, 외부 AI 없음)";
                BuildIncidents();
                FitRows();
                _content.ResumeLayout();
                foreach (var button in _actions)
                {
                    button.Enabled = _cts is null;
                }
                return;
            }

            // A PC that FreeLicense reports as server-managed gets a "no renewal needed" line
            // instead of the licence status text.
            _pageSub.Text = section.Item1 == "서버·클라우드 연결"
                ? "회사 서버나 Zennerix 클라우드에 연결할 때 씁니다 (연결하지 않아도 다른 기능은 모두 동작)"
                : section.Item1 == "무료판 갱신"
                    ? FreeLicense.ServerManaged(_paths)
                        ? "서버·클라우드에 연결된 PC — 갱신 필요 없음"
                        : FreeLicense.Status(_paths, DateTime.Now).Text + " · 갱신 때 설치 번호·버전만 보냅니다 (통계는 선택, 보낼 항목 확인 후 동의)"
                    : "카드를 눌러 실행합니다. 시스템을 바꾸는 작업은 실행 전에 확인을 묻고 모두 기록됩니다";

            // Split groups the section's action names under headings. An empty heading means the
            // group is shown with no heading row.
            var groups = MenuGuide.Split(section.Item1, section.Item3.Select(i => i.Item1));
            var rows = new List<FlowLayoutPanel>();
            if (section.Item1 == "서버·클라우드 연결")
            {
                rows.Add(ConnectGuideCard(section));
                rows.Add(HeadRow("기능"));
            }

            foreach (var (head, names) in groups)
            {
                if (head.Length > 0)
                {
                    rows.Add(HeadRow(head));
                }

                var flow = Flow();
                foreach (var name in names)
                {
                    // First throws if Split returns a name that is not among the section's
                    // actions.
                    var action = section.Item3.First(i => i.Item1 == name);
                    flow.Controls.Add(ActionTile(action.Item1, action.Item2, false));
                }
                rows.Add(flow);
            }

            Stack(rows.ToArray());
        }

        // FitRows must run after all rows are added and before layout resumes, or the rows keep
        // their default width.
        FitRows();
        _content.ResumeLayout();
        foreach (var button in _actions)
        {
            button.Enabled = _cts is null;
        }
    }

    /// <summary>
    /// Wrapping only takes effect because FitRows caps each row's MaximumSize. Without that cap, an
    /// auto-sized row grows sideways forever.
    /// </summary>
    private static FlowLayoutPanel Flow() => new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        WrapContents = true,
        BackColor = Bg,
        Margin = new Padding(0)
    };

    private void Stack(params FlowLayoutPanel[] rows)
    {
        var stack = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Bg,
            Location = new Point(24, 18),
            Margin = new Padding(0)
        };
        foreach (var row in rows)
        {
            stack.Controls.Add(row);
        }
        _content.Controls.Add(stack);
    }

    private void FitRows()
    {
        const int minWidth = 320;
        // With a 1048 px client area, rows are 1000 px wide. Below 368 px, rows stay at 320 and
        // the content overflows.
        var width = Math.Max(minWidth, _content.ClientSize.Width - 48);
        // Every child of _content is expected to be a stack built by Stack, holding rows.
        foreach (Control stack in _content.Controls)
        {
            foreach (Control row in stack.Controls)
            {
                // Equal minimum and maximum width give every row the same wrap edge. Height 0
                // leaves height unconstrained.
                row.MaximumSize = new Size(width, 0);
                row.MinimumSize = new Size(width, 0);
                var quarters = row.Controls.Cast<Control>().Count(c => c.Tag is "quarter");
                // This is measured before the loop below resizes anything, so it uses each
                // control's width from before this pass. Only "rest" controls are left out.
                var used = row.Controls.Cast<Control>()
                    .Where(c => c.Tag is not "rest")
                    .Sum(c => c.Width + c.Margin.Horizontal);
                foreach (Control item in row.Controls)
                {
                    switch (item.Tag as string)
                    {
                        case "wide":
                            item.Width = Math.Max(760, width - 16);
                            break;
                        case "fluid":
                            item.Width = Math.Max(480, width - 16);
                            break;
                        case "quarter":
                            // 16 is each tile's right margin. At width 1000 with four quarters,
                            // each is (1000 - 64) / 4 = 234. At width 700 that would be 159, so
                            // tiles fall back to two per line at (700 - 32) / 2 = 334.
                            var each = (width - 16 * quarters) / quarters;
                            item.Width = each >= 200 ? each : Math.Max(180, (width - 32) / 2);
                            break;
                        case "rest":
                            // On the home page at width 1000, the quick card takes 300 + 16, so
                            // the to-do card gets 1000 - 316 - 16 = 668, never less than 420.
                            item.Width = Math.Max(420, width - used - item.Margin.Horizontal);
                            break;
                    }
                }
            }
        }
    }

    private Control ActionTile(string text, Func<Ctx, Task> run, bool primary = false)
    {
        var card = new Card
        {
            Width = 300,
            Height = 128,
            Margin = new Padding(0, 0, 16, 16),
            Padding = new Padding(16, 14, 16, 12)
        };
        // 268 is the 300 px card minus 16 px padding on each side.
        var name = new Label
        {
            Text = text,
            AutoSize = false,
            Width = 268,
            Height = 26,
            Font = new Font("Malgun Gothic", 11, FontStyle.Bold),
            ForeColor = Ink,
            Location = new Point(16, 12),
            BackColor = Color.White
        };
        var help = new Label
        {
            Text = Help.GetValueOrDefault(text, ""),
            AutoSize = false,
            Width = 268,
            Height = 40,
            ForeColor = Mute,
            Location = new Point(16, 40),
            BackColor = Color.White
        };
        var button = FlatButton("실행", primary);
        button.Location = new Point(16, 88);
        var gate = GateFor(text);
        button.Click += async (_, _) => await RunAsync(text, run, null, gate);
        // Registered so ShowPage can disable it while a run is in progress.
        _actions.Add(button);
        if (gate is not null)
        {
            Gate(button, gate);
        }

        card.Controls.AddRange(new Control[] { name, help, button });
        return card;
    }

    private void BuildHome()
    {
        // The data is read once into a local, so every card on the page shows the same data.
        var data = _data;
        var top = Flow();
        var scoreCard = new Card { Width = 260, Height = 150, Margin = new Padding(0, 0, 16, 16) };
        // A null score means there is no scan record. The cards below show placeholders in that
        // case.
        scoreCard.Controls.Add(new ScoreRing { Score = data.Score, Location = new Point(14, 14), Size = new Size(120, 120) });
        scoreCard.Controls.Add(new Label
        {
            Text = "건강 점수",
            Location = new Point(146, 28),
            AutoSize = true,
            ForeColor = Ink2,
            BackColor = Color.White,
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold)
        });
        scoreCard.Controls.Add(new Label
        {
            Text = data.Score is null ? "점검 기록 없음" : data.Grade,
            Location = new Point(146, 54),
            AutoSize = true,
            ForeColor = Tone(data.ScoreTone),
            BackColor = Color.White,
            Font = new Font("Malgun Gothic", 12, FontStyle.Bold)
        });
        scoreCard.Controls.Add(new Label
        {
            Text = data.ScanTime ?? "",
            Location = new Point(146, 84),
            Size = new Size(108, 40),
            ForeColor = Mute,
            BackColor = Color.White
        });
        top.Controls.Add(scoreCard);
        top.Controls.Add(Kpi("위험 · 주의",
            data.Score is null ? "-" : $"{data.Danger} · {data.Warn}",
            data.Score is null ? "점검 후 표시" : "위험 항목 · 주의 항목",
            data.Danger > 0 ? "red" : data.Warn > 0 ? "amber" : "green"));
        top.Controls.Add(Kpi("수정 계획",
            data.PlanItems == 0 ? "없음" : $"{data.PlanItems}건",
            data.PlanItems == 0 ? "승인 대기 없음" : "승인 대기 중",
            data.PlanItems > 0 ? "blue" : "gray"));
        top.Controls.Add(Kpi("백업", data.BackupValue, data.BackupSub, data.BackupTone));
        top.Controls.Add(Kpi("서비스", data.ServiceValue, data.ServiceSub, data.ServiceTone));
        top.Controls.Add(Kpi("서버 연결", data.RemoteValue, data.RemoteSub, data.RemoteTone));

        var middle = Flow();
        var quick = new Card { Width = 300, Height = 236, Margin = new Padding(0, 0, 16, 16) };
        quick.Controls.Add(CardTitle("빠른 실행", 16, 12));
        var y = 48;
        foreach (var (text, run) in QuickActions())
        {
            // Only the first button (y == 48) is drawn as primary.
            var button = FlatButton(text, y == 48);
            button.AutoSize = false;
            button.Size = new Size(268, 36);
            button.TextAlign = ContentAlignment.MiddleLeft;
            button.Location = new Point(16, y);
            button.Click += async (_, _) => await RunAsync(text, run, null, null);
            _actions.Add(button);
            quick.Controls.Add(button);
            // 44 = 36 px button + 8 px gap. Four actions end at 180 + 36 = 216, inside the 236 px
            // card.
            y += 44;
        }
        middle.Controls.Add(quick);

        // Tagged "rest" so FitRows stretches it to the leftover width. The right-anchored labels
        // (476 = 560 - 68 - 16) stretch with it.
        var todo = new Card { Width = 560, Height = 236, Margin = new Padding(0, 0, 16, 16), Tag = "rest" };
        todo.Controls.Add(CardTitle("지금 할 일", 16, 12));
        if (data.Todo.Count == 0)
        {
            todo.Controls.Add(new Label
            {
                Text = data.Score is null
                    ? "아직 점검 기록이 없습니다. [지금 점검]을 누르세요."
                    : "위험·주의 항목이 없습니다. 이 상태를 유지하세요.",
                Location = new Point(16, 52),
                AutoSize = true,
                ForeColor = Mute,
                BackColor = Color.White
            });
        }

        var rowY = 48;
        // At most five rows fit. The fifth starts at 48 + 4 × 36 = 192, and its detail ends at
        // 226, inside the 236 px card.
        foreach (var (level, title, detail) in data.Todo.Take(5))
        {
            todo.Controls.Add(new Label
            {
                Text = level,
                AutoSize = false,
                Size = new Size(44, 22),
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(16, rowY + 2),
                Font = new Font("Malgun Gothic", 8.5f, FontStyle.Bold),
                ForeColor = level == "위험" ? Red : Amber,
                BackColor = level == "위험" ? Color.FromArgb(253, 236, 235) : Color.FromArgb(255, 243, 223)
            });
            todo.Controls.Add(new Label
            {
                Text = title,
                Location = new Point(68, rowY),
                AutoSize = false,
                Size = new Size(476, 18),
                ForeColor = Ink,
                BackColor = Color.White,
                Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold),
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });
            todo.Controls.Add(new Label
            {
                Text = detail,
                Location = new Point(68, rowY + 18),
                AutoSize = false,
                Size = new Size(476, 16),
                ForeColor = Mute,
                BackColor = Color.White,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            });
            rowY += 36;
        }
        middle.Controls.Add(todo);

        var today = TodayRow();
        if (today is null)
        {
            Stack(top, middle);
            return;
        }

        // The today row, when there is one, goes between the indicators and the quick actions.
        Stack(top, today, middle);
    }

    private static Label CardTitle(string text, int x, int y) => new()
    {
        Text = text,
        Location = new Point(x, y),
        AutoSize = true,
        Font = new Font("Malgun Gothic", 11, FontStyle.Bold),
        ForeColor = Ink,
        BackColor = Color.White
    };

    private (string, Func<Ctx, Task>)[] QuickActions() =>
    [
        FindAction("지금 점검"),
        FindAction("오류별 조치 안내"),
        FindAction("지금 백업 (설정·파일)"),
        FindAction("수정 계획 보기·승인")
    ];

    private static Control Kpi(string title, string value, string sub, string tone)
    {
        var card = new Card
        {
            Width = 200,
            Height = 150,
            Margin = new Padding(0, 0, 16, 16),
            Stripe = Tone(tone)
        };
        card.Controls.Add(new Label
        {
            Text = title,
            Location = new Point(18, 16),
            AutoSize = true,
            ForeColor = Ink2,
            BackColor = Color.White,
            Font = new Font("Malgun Gothic", 9.5f, FontStyle.Bold)
        });
        card.Controls.Add(new Label
        {
            Text = value,
            Location = new Point(16, 44),
            AutoSize = false,
            Size = new Size(176, 44),
            ForeColor = Tone(tone),
            BackColor = Color.White,
            Font = new Font("Malgun Gothic", value.Length > 7 ? 14 : 20, FontStyle.Bold),
            AutoEllipsis = true
        });
        card.Controls.Add(new Label
        {
            Text = sub,
            Location = new Point(18, 94),
            AutoSize = false,
            Size = new Size(172, 44),
            ForeColor = Mute,
            BackColor = Color.White
        });
        return card;
    }

    /// <summary>
    /// Unknown tone names, such as "gray", fall back to the muted colour.
    /// </summary>
    internal static Color Tone(string tone) => tone switch
    {
        "green" => Green,
        "amber" => Amber,
        "red" => Red,
        "blue" => Blue,
        _ => Mute
    };

    private void ShowAbout()
    {
        MessageBox.Show(this,
            $"{Edition()} {AgentPaths.AppVersion} — PC 유지보수\n"
            + "개발: Contoso Works (콘토소웍스, FABRIKAM 그룹)\n"
            + $"데이터 위치: {_paths.BaseDir}\n\n"
            + "무료판: 이 PC 혼자 점검·수정·백업·모니터링·조치 안내 (기능 제한 없음)\n"
            + "서버 관리판(유료): 회사 서버에 연결해 여러 PC를 한 화면에서 관리·원격 조치\n\n"
            + "시스템을 바꾸는 작업은 모두 확인 후 실행되고 변경 기록에 남습니다.\n"
            + "명령 프롬프트: DravoRia help\n\n"
            + "© 2026 Contoso Works",
            "Zennerix 정보", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static FlowLayoutPanel HeadRow(string text)
    {
        var row = Flow();
        row.Controls.Add(new Label
        {
            Text = text,
            AutoSize = true,
            Font = new Font("Malgun Gothic", 11.5f, FontStyle.Bold),
            ForeColor = Ink2,
            BackColor = Bg,
            Margin = new Padding(2, 6, 0, 8)
        });
        return row;
    }

    private List<MenuGuide.TodayItem> TodayList(int planItems)
    {
        try
        {
            var remedy = CurrentRemedy();
            var unresolved = remedy is not null
                ? remedy.Items.Count(i => FollowUp.InStage(i, RemedyStage.미조치))
                : 0;
            var proposal = SettingsCenter.LoadProposal(_paths);
            var backupConfig = BackupConfig.Load(System.IO.Path.Combine(_paths.BaseDir, "backup_config.json"));
            var backupState = BackupState.Load(System.IO.Path.Combine(_paths.BaseDir, "backup_state.json"));
            var since = DateTime.Now.AddDays(-7);
            // This counts only alerts from the last 7 days that need a person. Rows with fewer
            // than 2 columns, or with an unparseable time, are skipped.
            var alerts = SimpleCsv.Read(System.IO.Path.Combine(_paths.LogDir, "monitor_alerts.csv")).Count(r =>
                r.Length >= 2
                && (r[1] is "사람 확인 필요" or "반복되는 문제 — 원인 확인 필요")
                && DateTime.TryParse(r[0], out var at)
                && at >= since);
            // A backup counts as set up only when a config exists with a non-empty DriveId.
            var hasBackup = backupConfig is not null && backupConfig.DriveId.Length > 0;
            // A preset is passed on only while the proposal is still unanswered.
            var preset = proposal is not null && proposal.Answer is null ? proposal.Preset : null;
            var newSigners = Commands.NewSigners(_paths).Count;
            // Whole days since the last file backup, rounded down: 2.9 days gives 2.
            int? backupAgeDays = hasBackup && backupState.LastFiles is { } lastFiles
                ? (int)Math.Floor((_clock.Now - lastFiles).TotalDays)
                : null;
            var input = new MenuGuide.TodayInput(unresolved, planItems, preset, proposal?.By, newSigners,
                backupAgeDays, backupConfig?.IntervalDays ?? 7, hasBackup, alerts,
                SettingsCenter.ScheduleOf(_paths).Next(_clock.Now));
            return MenuGuide.Today(input);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return [];
        }
    }
}
