/*
 * Builds the main window's frame: a navy side column (page menu, update and about links), a white
 * header with the page title and the dry-run toggle, a bottom activity panel with a status strip
 * over a read-only log, and the central page area. BuildLayout ends by calling UpdateDryLook,
 * RebuildNav and ShowPage, so every field it styles must exist before it runs. The helper
 * factories give buttons and labels a shared look. NavButton records its buttons in _navButtons,
 * and ModeChoice records its buttons in _actions. _dryRun.Checked and _cts, which is non-null
 * while a job runs, decide when the mode may change and when the simple home is redrawn.
 */
namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// 창의 틀 — 왼쪽 메뉴(모드 전환·페이지·업데이트), 위 제목줄(모의 실행 단추), 아래 작업 기록, 가운데 페이지.
    /// </summary>
    private void BuildLayout()
    {
        // Layout is held until ResumeLayout at the end, so all the docking below is resolved in
        // one pass rather than after each Add.
        SuspendLayout();
        BackColor = Bg;

        // ── 왼쪽 메뉴 ──
        var side = new Panel { Dock = DockStyle.Left, Width = 212, BackColor = Navy };
        _nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Padding = new Padding(12, 8, 0, 0), BackColor = Navy,
        };
        var foot = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 132, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(9, 6, 0, 8), BackColor = Navy,
        };
        // 업데이트 서명 키를 읽지 못하면 UpdateClient 를 쓸 수 없다 — 창은 열고 이유만 알린다.
        try { AddUpdateSide(foot); }
        catch (TypeInitializationException e) when (e.InnerException is System.Security.Cryptography.CryptographicException)
        {
            // _updState is guarded because it can still be null when the exception was raised
            // before it was assigned.
            if (_updState is not null) _updState.Text = "업데이트 확인 불가";
            Echo("프로그램 업데이트를 쓸 수 없습니다: " + e.InnerException.Message);
        }
        // ShowAbout is synchronous, so the lambda returns a completed task to fit SideLink's
        // Func<Task> signature.
        foot.Controls.Add(SideLink("Zennerix 정보", () => { ShowAbout(); return Task.CompletedTask; }));
        var brand = new Label
        {
            Text = "Zennerix", Dock = DockStyle.Top, Height = 56, ForeColor = Color.White, BackColor = Navy,
            Font = F(15f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(16, 0, 0, 0),
        };
        // 채우는 칸을 먼저 넣어야 위·아래 칸이 먼저 자리를 잡는다.
        side.Controls.Add(_nav);
        side.Controls.Add(foot);
        side.Controls.Add(brand);

        // ── 위 제목줄 ── 오른쪽 위 = 모의 실행 / 실제 조치 단추
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.White };
        _dryRun.Appearance = Appearance.Button;
        _dryRun.FlatStyle = FlatStyle.Flat;
        _dryRun.AutoSize = false;
        _dryRun.Size = new Size(330, 38);
        _dryRun.TextAlign = ContentAlignment.MiddleCenter;
        _dryRun.Font = F(9.5f, FontStyle.Bold);
        _dryRun.Cursor = Cursors.Hand;
        _dryRun.Checked = true;   // 처음에는 모의 실행 (PC 를 바꾸지 않음)
        // The position comes from header.Width at build time; the right anchor then keeps the
        // button 20 px from the right edge as the header resizes.
        _dryRun.Location = new Point(header.Width - _dryRun.Width - 20, 18);
        _dryRun.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _dryTip.SetToolTip(_dryRun, DryHelp);
        // Every toggle restyles the button and writes the matching mode text to the log; the
        // simple home is rebuilt only when it is showing and no job is running.
        _dryRun.CheckedChanged += (_, _) =>
        {
            UpdateDryLook();
            Echo(_dryRun.Checked ? DryOnText : DryOffText);
            // 간편 홈은 모드 배너와 단추 글자가 바뀌므로 다시 그린다.
            if (_current == SimpleHome && _cts is null) ShowPage(SimpleHome);
        };
        header.Controls.Add(_pageTitle);
        header.Controls.Add(_pageSub);
        header.Controls.Add(_dryRun);

        // ── 아래 작업 기록 ── 진행바·지금 하는 일·중지 단추와 과정창
        _activity = new Panel { Dock = DockStyle.Bottom, Height = _simple ? 150 : 230, BackColor = Color.White };
        var strip = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.White };
        _running.AutoSize = false;
        _running.Text = "대기 중";
        _running.Location = new Point(16, 9);
        _running.Size = new Size(420, 20);
        _running.AutoEllipsis = true;
        _running.ForeColor = Ink2;
        _running.Font = F(9.5f, FontStyle.Bold);
        _running.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _busy.Size = new Size(240, 14);
        _busy.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _busy.MarqueeAnimationSpeed = 30;
        _pct.AutoSize = false;
        _pct.Size = new Size(48, 20);
        _pct.ForeColor = Mute;
        _pct.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _cancel.Text = "중지";
        _cancel.FlatStyle = FlatStyle.Flat;
        _cancel.Size = new Size(72, 28);
        _cancel.Enabled = false;
        _cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _cancel.FlatAppearance.BorderColor = Line;
        _cancel.Click += (_, _) =>
        {
            // With no job running there is nothing to cancel. Cancel only signals the token, so
            // the work stops when it next checks it, as the logged message says.
            if (_cts is null) return;
            _cts.Cancel();
            Echo("중지를 요청했습니다. 지금 하던 단계가 끝나면 멈춥니다.");
        };
        strip.Controls.AddRange(new Control[] { _running, _busy, _pct, _cancel });
        // Places the strip from right to left. With a strip 800 px wide, the cancel button goes at
        // 712, the percent label at 656 and the progress bar at 408, and the status label's width
        // becomes 380. The floor of 120 keeps the status label readable on narrow windows.
        void PlaceStrip()
        {
            _cancel.Location = new Point(strip.Width - _cancel.Width - 16, 4);
            _pct.Location = new Point(_cancel.Left - _pct.Width - 8, 9);
            _busy.Location = new Point(_pct.Left - _busy.Width - 8, 11);
            _running.Width = Math.Max(120, _busy.Left - _running.Left - 12);
        }
        strip.Resize += (_, _) => PlaceStrip();
        // Runs once now because the strip's first sizing may not raise Resize.
        PlaceStrip();
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.WordWrap = true;
        _log.Dock = DockStyle.Fill;
        _log.BorderStyle = BorderStyle.None;
        _log.BackColor = Color.FromArgb(250, 251, 252);
        _log.ForeColor = Ink;
        _log.Font = F(9.5f);
        // The log is added first so it fills what the strip and the separator leave. The 1 px line
        // is added last, so it docks first and sits at the very top.
        _activity.Controls.Add(_log);
        _activity.Controls.Add(strip);
        _activity.Controls.Add(new Label { Dock = DockStyle.Top, Height = 1, BackColor = Line });

        // ── 가운데 페이지 ── 폭이 바뀌면 줄 폭을 다시 맞춘다
        _content.Resize += (_, _) => FitRows();

        // 왼쪽 메뉴가 창 높이 전체를 쓰도록 나중에 넣는다 (나중에 넣은 것이 먼저 자리를 잡음).
        Controls.Add(_content);
        Controls.Add(header);
        Controls.Add(_activity);
        Controls.Add(side);

        // These run in this order: the toggle is styled first, then the menu is built, then the
        // first page is shown; the simple mode opens on SimpleHome and the full mode opens on
        // Home.
        UpdateDryLook();
        RebuildNav();
        ShowPage(_simple ? SimpleHome : Home);
        ResumeLayout();
    }

    /// <summary>왼쪽 메뉴의 페이지 단추. Tag = 페이지 이름 (ShowPage 가 지금 페이지를 표시할 때 읽음).</summary>
    private Button NavButton(string page, string icon)
    {
        var b = new Button
        {
            Text = icon + "  " + page, Tag = page, Width = 188, Height = 40,
            TextAlign = ContentAlignment.MiddleLeft, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Navy, ForeColor = SideText, Font = F(10.5f),
            Margin = new Padding(0, 0, 0, 4), Padding = new Padding(8, 0, 0, 0),
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Navy2;
        b.AccessibleName = page;
        // The click captures this button's page name, so each button always opens its own page.
        b.Click += (_, _) => ShowPage(page);
        // Every call appends to _navButtons, so the list grows by one for each button created.
        _navButtons.Add(b);
        return b;
    }

    /// <summary>왼쪽 메뉴 아래의 글자 단추.</summary>
    private LinkLabel SideLink(string text, Func<Task> onClick)
    {
        var link = new LinkLabel
        {
            Text = text, AutoSize = true, BackColor = Navy, Font = F(9f),
            LinkColor = Accent, ActiveLinkColor = Color.White, VisitedLinkColor = Accent,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(3, 4, 3, 0),
        };
        // The handler awaits the callback, so asynchronous work runs without blocking the UI
        // thread.
        link.LinkClicked += async (_, _) => await onClick();
        return link;
    }

    /// <summary>납작한 단추. primary = 진한 바탕에 흰 글자 (그 화면의 주 동작).</summary>
    private static Button FlatButton(string text, bool primary = false)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            MinimumSize = new Size(0, 34), Padding = new Padding(10, 0, 10, 0),
            Font = F(9.5f, primary ? FontStyle.Bold : FontStyle.Regular),
            BackColor = primary ? Navy2 : Color.White, ForeColor = primary ? Color.White : Ink,
        };
        // Primary buttons have no border and darken on hover; plain buttons keep a 1 px Line
        // border and take the Bg colour on hover.
        b.FlatAppearance.BorderSize = primary ? 0 : 1;
        b.FlatAppearance.BorderColor = Line;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(28, 88, 136) : Bg;
        return b;
    }

    /// <summary>크기가 정해진 글자 칸 (넘치는 글은 … 로 줄임).</summary>
    private static Label Lbl(string text, int x, int y, int w, int h, Color fore, Font font, AnchorStyles anchor) => new()
    {
        Text = text, AutoSize = false, Location = new Point(x, y), Size = new Size(w, h),
        ForeColor = fore, BackColor = Color.White, Font = font, Anchor = anchor, AutoEllipsis = true,
    };

    /// <summary>
    /// Each call returns a new Font object.
    /// </summary>
    private static Font F(float size, FontStyle style = FontStyle.Regular) => new("Malgun Gothic", size, style);

    /// <summary>
    /// Puts the card title at the default offset of 16, 12.
    /// </summary>
    private static Label CardTitle(string text) => CardTitle(text, 16, 12);

    /// <summary>간편 홈의 모의 실행 / 실제 조치 고르기 단추. 작업 중에는 바꾸지 않는다.</summary>
    private Button ModeChoice(string text, bool dry, int x)
    {
        // A choice is selected when the toggle already matches it. For example, with dry true and
        // the toggle checked, the button gets the "● " prefix, an amber text and border, and a 3
        // px border.
        bool selected = _dryRun.Checked == dry;
        var b = new Button
        {
            Text = (selected ? "● " : "○ ") + text,
            Location = new Point(x, 42),
            Size = new Size(450, 48),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = F(12f, FontStyle.Bold),
            BackColor = selected
                ? (dry ? Color.FromArgb(255, 243, 223) : Color.FromArgb(230, 246, 238))
                : Color.White,
            ForeColor = selected ? (dry ? Amber : Green) : Ink2,
        };
        b.FlatAppearance.BorderSize = selected ? 3 : 1;
        b.FlatAppearance.BorderColor = selected ? (dry ? Amber : Green) : Line;
        // Checked is written only when the window is idle and the value really differs; the
        // resulting CheckedChanged rebuilds the simple home and so replaces this button.
        b.Click += (_, _) =>
        {
            // 실제로 바뀔 때만 (바뀌면 CheckedChanged 가 간편 홈을 다시 그린다).
            if (_cts is null && _dryRun.Checked != dry) _dryRun.Checked = dry;
        };
        // The button is added to _actions together with the other action buttons.
        _actions.Add(b);
        return b;
    }

    /// <summary>페이지·메뉴 칸의 아이콘.</summary>
    private static string IconFor(string page) => page switch
    {
        RemedyPage => "✚",
        SymptomPage => "❓",
        SafetyPage => "⛨",
        HelpPage => "❔",
        HelperSection => "🔧",
        AiDiagPage => "🤖",
        AiSecPage => "🛡",
        IncidentsPage => "⚠",
        ChangesPage => "↺",
        ReplacePage => "⇄",
        "자산·업데이트" => "📦",
        "모니터링·보안" => "📈",
        "무료판 갱신" => "🎫",
        "서버·클라우드 연결" => "☁",
        "설치·업데이트" => "⬇",
        _ => "•",
    };

    /// <summary>화면 배율 (96 DPI = 1). Mono 에는 DeviceDpi 가 없어 그리기 표면에서 읽는다.</summary>
    private float DpiScale()
    {
        using var g = CreateGraphics();
        // For example, a DpiX of 144 gives a scale of 1.5; the using statement disposes the
        // Graphics once the value has been read.
        return g.DpiX / 96f;
    }
}
