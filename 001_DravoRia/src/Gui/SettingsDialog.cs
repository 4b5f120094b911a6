using Zennerix.Core.Settings;

namespace DravoRia.Gui;

/// <summary>
/// 기능설정 (한 화면): SettingsBoard.Defs 한 줄씩 묶음(Group)별로, 이름·고르는 칸·쉬운 설명.
/// 위에는 묶음 단추(권장·조심·수동만)와, 회사 콘솔의 제안이 있으면 받기·거절.
/// 값을 고르기만 하고 저장하지 않는다 — 검사·바뀌는 것 확인·승인은 부르는 쪽이 한다.
/// </summary>
public static class SettingsDialog
{
    /// <summary>
    /// Action: "save" (Values 로 저장), "revert" (직전 설정으로), "decline" (콘솔 제안 거절).
    /// FromProposal: 콘솔 제안을 받은 뒤 그대로 저장할 때 true.
    /// </summary>
    public sealed record Result(string Action, Dictionary<string, string> Values, bool FromProposal);

    /// <returns>고른 결과. 창을 닫으면 <c>null</c>.</returns>
    public static Result? Show(IWin32Window owner, Dictionary<string, string> current, bool hasPrevious,
        string? proposedPreset, string? proposedBy)
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — 기능설정",
            Font = new Font("Malgun Gothic", 10),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            Width = 700,
            Height = 720,
            MinimumSize = new Size(560, 420),
        };
        using var tip = new ToolTip();
        string action = "save";
        bool fromProposal = false;

        // ---- 설정 줄: 지금 값에 있는 항목만 (없는 항목은 부르는 쪽이 버림)
        var rows = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        var editors = new Dictionary<string, Control>();
        var noteFont = new Font("Malgun Gothic", 9f);
        int y = 8;
        foreach (var group in SettingsBoard.Defs.Where(d => current.ContainsKey(d.Id)).GroupBy(d => d.Group))
        {
            rows.Controls.Add(new Label
            {
                Text = group.Key, Location = new Point(12, y + 6), AutoSize = true,
                Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold), ForeColor = MainForm.Navy2,
            });
            y += 36;
            foreach (var d in group)
            {
                var value = current[d.Id];
                rows.Controls.Add(new Label { Text = d.Title, Location = new Point(24, y + 4), Size = new Size(330, 22), AutoEllipsis = true });
                Control editor;
                if (d.Kind == SettingKind.Hours)
                    editor = new TextBox { Text = value };
                else
                {
                    var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                    foreach (var ch in d.Choices ?? SettingsBoard.Bool) combo.Items.Add(ch);
                    // A stored value that is not a choice still shows as it is; checking it is the
                    // caller's job.
                    if (!combo.Items.Contains(value)) combo.Items.Add(value);
                    combo.SelectedItem = value;
                    editor = combo;
                }
                editor.Location = new Point(360, y);
                editor.Width = 180;
                editors[d.Id] = editor;
                rows.Controls.Add(editor);
                y += 30;
                if (d.Note.Length > 0)
                {
                    var h = TextRenderer.MeasureText(d.Note, noteFont, new Size(560, 0), TextFormatFlags.WordBreak).Height;
                    rows.Controls.Add(new Label
                    {
                        Text = d.Note, Location = new Point(24, y), Size = new Size(560, h + 2),
                        Font = noteFont, ForeColor = MainForm.Mute,
                    });
                    y += h + 8;
                }
                y += 6;
            }
        }

        Dictionary<string, string> Values() => editors.ToDictionary(p => p.Key,
            p => p.Value is ComboBox c ? (string)(c.SelectedItem ?? "") : p.Value.Text.Trim());
        void Fill(IReadOnlyDictionary<string, string> v)
        {
            foreach (var (id, editor) in editors)
            {
                if (!v.TryGetValue(id, out var val)) continue;
                if (editor is ComboBox c) { if (!c.Items.Contains(val)) c.Items.Add(val); c.SelectedItem = val; }
                else editor.Text = val;
            }
        }

        // ---- 묶음 단추
        var presets = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(10, 8, 10, 4) };
        presets.Controls.Add(new Label { Text = "묶음으로 한 번에:", AutoSize = true, Margin = new Padding(3, 8, 8, 3) });
        foreach (var name in SettingsBoard.Presets)
        {
            var b = new Button { Text = name, AutoSize = true };
            tip.SetToolTip(b, SettingsBoard.PresetNote(name));
            // Picking a preset by hand makes the values the user's own, not the console's proposal.
            b.Click += (_, _) => { Fill(SettingsBoard.ApplyPreset(name, Values())); fromProposal = false; };
            presets.Controls.Add(b);
        }

        // ---- 회사 콘솔 제안
        Panel? banner = null;
        if (proposedPreset is not null && SettingsBoard.Presets.Contains(proposedPreset))
        {
            banner = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Color.FromArgb(232, 246, 250), Padding = new Padding(10, 8, 10, 4) };
            var answer = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40 };
            var accept = new Button { Text = "제안 받기 (아래 값에 채움)", AutoSize = true };
            var decline = new Button { Text = "제안 거절", AutoSize = true };
            accept.Click += (_, _) => { Fill(SettingsBoard.ApplyPreset(proposedPreset, Values())); fromProposal = true; };
            decline.Click += (_, _) => { action = "decline"; f.DialogResult = DialogResult.OK; };
            answer.Controls.AddRange(new Control[] { accept, decline });
            banner.Controls.Add(answer);
            // Added after the buttons, so it is docked above them.
            banner.Controls.Add(new Label
            {
                Text = $"회사 콘솔{(proposedBy is { Length: > 0 } ? $"({proposedBy})" : "")}이 '{proposedPreset}' 묶음을 제안했습니다: {SettingsBoard.PresetNote(proposedPreset)}",
                Dock = DockStyle.Top, Height = 44,
            });
        }

        // ---- 아래 단추
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 10, 10, 6) };
        var close = new Button { Text = "닫기", DialogResult = DialogResult.Cancel, AutoSize = true };
        var save = new Button { Text = "저장 (바뀌는 것 확인)", AutoSize = true };
        var revert = new Button { Text = "직전 설정으로 되돌리기", AutoSize = true, Enabled = hasPrevious };
        save.Click += (_, _) => { action = "save"; f.DialogResult = DialogResult.OK; };
        revert.Click += (_, _) => { action = "revert"; f.DialogResult = DialogResult.OK; };
        bar.Controls.AddRange(new Control[] { close, save, revert });

        // The Fill panel is added first so the docked bars take their room before it.
        f.Controls.Add(rows);
        f.Controls.Add(presets);
        if (banner is not null) f.Controls.Add(banner);
        f.Controls.Add(bar);
        f.CancelButton = close;
        if (f.ShowDialog(owner) != DialogResult.OK) return null;
        return new Result(action, Values(), fromProposal);
    }
}
