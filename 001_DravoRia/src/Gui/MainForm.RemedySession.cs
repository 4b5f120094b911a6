using Zennerix.Core.Remediation;
using Zennerix.Core.Results;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private FlowLayoutPanel? TodayRow()
    {
        var todo = _data.Today;
        // Returns null when there is nothing to do, so callers must skip the row.
        if (todo.Count == 0) return null;
        var r = Flow();
        // Only the first six items are shown, and the card grows 34 px per row after a 52 px
        // header. For example, 9 items gives 52 + 34 × 6 = 256.
        var card = new Card { Width = 980, Height = 52 + 34 * Math.Min(todo.Count, 6), Margin = new Padding(0, 0, 16, 14), Tag = "fluid" };
        card.Controls.Add(CardTitle("오늘 할 일", 16, 12));
        var top = 46;
        foreach (var item in todo.Take(6))
        {
            var b = new Button
            {
                Text = item.Title + "  —  " + item.Hint,
                TextAlign = ContentAlignment.MiddleLeft,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                Location = new Point(16, top),
                Size = new Size(940, 30),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Tone(item.Tone),
                BackColor = Color.White,
                Font = new Font("Malgun Gothic", 10f, item.Tone is "red" or "amber" ? FontStyle.Bold : FontStyle.Regular),
            };
            b.FlatAppearance.BorderSize = 0;
            var target = item.Target;
            b.Click += async (_, _) => await OpenTarget(target);
            _actions.Add(b);
            card.Controls.Add(b);
            top += 34;
        }
        r.Controls.Add(card);
        return r;
    }

    /// <summary>보고서 문장을 앱의 페이지나 기능으로 연결한다.</summary>
    private async Task OpenTarget(string target)
    {
        // Canonicalize first, because the comparisons below match exact titles, section names and
        // item names.
        target = SafetyMenu.Canon(target);
        if (target == FeatureSettingsTitle)
        {
            await RunAsync(FeatureSettingsTitle, SettingsAsync, false, null); return;
        }
        // Section names win over item names when a target matches both.
        if (_sections.Any(s => s.Section == target)) { ShowPage(target); return; }
        var act = _sections.SelectMany(s => s.Items).FirstOrDefault(i => i.Item == target);
        // A miss yields a default tuple whose Action is null, so unknown targets are ignored
        // silently.
        if (act.Action != null) await RunAsync(act.Item, act.Action, gate: GateFor(act.Item));
    }

    private FlowLayoutPanel[] ToolsTop()
    {
        // Main pages are left out of the search list.
        var all = _sections
            .Where(s => !MainPages.Contains(s.Section))
            .SelectMany(s => s.Items.Select(i => (Section: s.Section, Item: i.Item,
                Help: Help.GetValueOrDefault(i.Item, ""))))
            .ToList();

        var find = Flow();
        var box = new Card { Width = 980, Height = 64, Margin = new Padding(0, 0, 16, 10), Tag = "fluid" };
        box.Controls.Add(new Label { Text = "🔍 기능 찾기", Location = new Point(16, 21), AutoSize = true, Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold), ForeColor = Ink, BackColor = Color.White });
        var q = new TextBox { Location = new Point(128, 17), Size = new Size(520, 30), Font = new Font("Malgun Gothic", 11f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        box.Controls.Add(q);
        find.Controls.Add(box);

        var results = Flow();
        q.TextChanged += (_, _) =>
        {
            results.SuspendLayout();
            // Controls.Clear does not dispose removed controls, so old tiles are disposed
            // explicitly first.
            foreach (Control c in results.Controls.Cast<Control>().ToList()) c.Dispose();
            results.Controls.Clear();
            var hits = MenuGuide.Search(all, q.Text, 12);
            // The "no match" message appears only for non-blank text. Blank text shows whatever
            // Search returns.
            if (q.Text.Trim().Length > 0 && hits.Count == 0)
            {
                results.Controls.Add(new Label { Text = "맞는 기능이 없습니다. 다른 낱말로 찾아보세요.", AutoSize = true, ForeColor = Mute, BackColor = Bg, Margin = new Padding(4, 0, 0, 12) });
            }
            foreach (var (sec, item) in hits)
            {
                // First cannot miss here, because every hit comes from `all`, which is built from
                // _sections.
                var act = _sections.First(s => s.Section == sec).Items.First(i => i.Item == item);
                var tile = ActionTile(act.Item, act.Action, false);
                tile.Controls.Add(new Label { Text = sec, AutoSize = true, ForeColor = Blue, BackColor = Color.White, Location = new Point(120, 96), Font = new Font("Malgun Gothic", 8.5f) });
                results.Controls.Add(tile);
                // While _cts is set, every button in _actions is disabled again, so the new tiles
                // follow the current run state.
                if (_cts != null) foreach (var b in _actions) b.Enabled = false;
            }
            results.ResumeLayout();
            FitRows();
        };
        var left = new List<FlowLayoutPanel> { find, results };
        // The settings title is offered as a candidate even though it is in no section. OpenTarget
        // handles it separately.
        var take = MenuGuide.Top(MenuGuide.LoadUsage(_paths.LogDir), all.Select(a => a.Item).Append(FeatureSettingsTitle), 5);
        if (take.Count > 0)
        {
            left.Add(HeadRow("자주 쓴 기능"));
            var fr = Flow();
            foreach (var name in take)
            {
                var b = FlatButton(name, false);
                b.Margin = new Padding(0, 0, 10, 12);
                b.Click += async (_, _) => await OpenTarget(name);
                _actions.Add(b);
                fr.Controls.Add(b);
            }
            left.Add(fr);
        }
        return left.ToArray();
    }

    /// <summary>
    /// Fixed file name, so the log folder holds only one current session.
    /// </summary>
    private string RemedyFile => Path.Combine(_paths.LogDir, "조치세션_현재.json");
    private RemedySession? CurrentRemedy() => Remedy.Load(RemedyFile);

    /// <summary>저장 실패는 로그에만 남기지 않고 화면에 알린다.</summary>
    private void SaveRemedy(RemedySession s)
    {
        // Only I/O and access errors are caught and shown. Any other exception propagates.
        try { Remedy.Save(RemedyFile, s); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Echo("조치 기록을 저장하지 못했습니다: " + ex.Message);
        }
    }

    private FlowLayoutPanel NextBanner(RemedySession s, bool ready)
    {
        var (text, label, action) = AutoCoverage.Next(s, ready);
        var card = new Card { Width = 980, Height = 76, Margin = new Padding(0, 0, 16, 12), Tag = "wide", BackColor = Color.FromArgb(232, 246, 250) };
        card.Controls.Add(new Label { Text = "지금 할 일", Location = new Point(16, 10), AutoSize = true, ForeColor = Navy, BackColor = card.BackColor, Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold) });
        card.Controls.Add(new Label { Text = text, Location = new Point(16, 34), Size = new Size(690, 36), ForeColor = Ink, BackColor = card.BackColor, Font = new Font("Malgun Gothic", 9.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
        var b = FlatButton(label, true);
        b.Size = new Size(240, 44);
        // Keeps the button 16 px from the right edge: 980 − 256 = 724.
        b.Location = new Point(card.Width - 256, 16);
        b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        b.Click += RemedyActionClick(action);
        _actions.Add(b);
        // Only "auto" and "guide" buttons are gated, with "batch" and "followup" respectively.
        if (action is "auto" or "guide") Gate(b, action == "auto" ? "batch" : "followup");
        card.Controls.Add(b);
        var r = Flow();
        r.Controls.Add(card);
        return r;
    }

    private FlowLayoutPanel RemedyTiles()
    {
        var r = Flow();
        var items = _sections.First(x => x.Section == RemedyPage).Items
            .Where(i => i.Item != "지금 점검" && i.Item != FollowUpTitle);
        foreach (var (item, action) in items)
            r.Controls.Add(ActionTile(item, action, false));
        return r;
    }

    private void StartRemedy(ResultSet results, Ctx c)
    {
        var s = Remedy.Create(results, _paths.SystemLetter, _clock.Now, Environment.MachineName, RemedyLedger.Load(_paths.LogDir));
        var boot = AutoCoverage.BootKind(s);
        // Items flagged NoHelper keep their helper fields untouched. Boot items take the
        // session-wide boot kind.
        foreach (var item in s.Items.Where(x => !x.NoHelper))
        {
            item.Helper = IsBootItem(item) || HelperKind(item) != null;
            item.HelperKind = IsBootItem(item) ? boot : HelperKind(item) ?? "";
        }
        SaveRemedy(s);
        // The selection is cleared because it pointed into the replaced session.
        _selRemedy = null;
        c.Echo("");
        c.Echo("■ 문제 보고: " + Remedy.Conclusion(s));
        foreach (var item in s.Items)
        {
            c.Echo($"  [{StatusText.Korean(item.Before)}] {item.Item} → {Remedy.GroupText(item, item.Helper)}{(item.Kind == RemedyKind.Auto ? " (" + item.FixTitle + ")" : "")}");
        }
        var (fixable, total, rate) = AutoCoverage.Rate(s, BackupReady());
        // The rate line is printed only when there are items.
        if (s.Items.Count > 0)
        {
            c.Echo($"자동 처리율 {rate}% (Zennerix 가 고칠 수 있는 문제 {fixable} / {total}건). [자동 조치 한 번에] → [④ 수동 조치] 안내 → [다시 점검] 순서로 진행하세요.");
        }
    }

    private bool AdvancePending(RemedySession s, Action<string> echo)
    {
        // Advance runs only after a verification and only if some acted, fixable item failed or
        // recurred.
        if (s.VerifiedAt == null
            || !s.Items.Any(i => i.ActedAt != null && !i.NoFix && i.State is RemedyState.AutoFailed or RemedyState.Remaining))
            return false;
        var steps = Remedy.Advance(s, RemedyLedger.Load(_paths.LogDir), _clock.Now);
        if (steps.Count == 0) return false;
        var boot = AutoCoverage.BootKind(s);
        // Only pending manual items with no helper kind yet are filled in, so earlier assignments
        // are kept.
        foreach (var item in s.Items.Where(x => x.State == RemedyState.Open && x.Kind == RemedyKind.User && x.HelperKind.Length == 0))
        {
            item.Helper = IsBootItem(item) || HelperKind(item) != null;
            item.HelperKind = IsBootItem(item) ? boot : HelperKind(item) ?? "";
        }
        SaveRemedy(s);
        echo("■ 같은 조치는 다시 실행하지 않음 → 다음 방법");
        foreach (var step in steps) echo("  · " + step);
        return true;
    }

    private void AdvanceRemedy(Ctx c, RemedySession s)
    {
        // Unlike AdvancePending, this skips the verification check, fills helpers even when no
        // step results, and does not save the session.
        var steps = Remedy.Advance(s, RemedyLedger.Load(_paths.LogDir), _clock.Now);
        var boot = AutoCoverage.BootKind(s);
        foreach (var item in s.Items.Where(x => x.State == RemedyState.Open && x.Kind == RemedyKind.User && x.HelperKind.Length == 0))
        {
            item.Helper = IsBootItem(item) || HelperKind(item) != null;
            item.HelperKind = IsBootItem(item) ? boot : HelperKind(item) ?? "";
        }
        if (steps.Count == 0) return;
        c.Echo("■ 같은 조치는 다시 실행하지 않음 → 다음 방법");
        foreach (var step in steps) c.Echo("  · " + step);
    }

    private static void EchoFinal(Ctx c, RemedySession s)
    {
        var (done, notDone, howTo) = Remedy.Final(s);
        c.Echo($"■ 조치 {done.Count}건");
        foreach (var line in done) c.Echo("  · " + line);
        c.Echo($"■ 미조치 {notDone.Count}건");
        foreach (var line in notDone) c.Echo("  · " + line);
        // The how-to header is printed only when there are lines. The done and not-done headers
        // always print, even at 0.
        if (howTo.Count > 0)
        {
            c.Echo("■ 해결 방법");
            foreach (var line in howTo) c.Echo("  · " + line);
        }
    }

    private Task AutoRemedyAllAsync(Ctx c) => AutoRemedyAsync(c, null);
}
