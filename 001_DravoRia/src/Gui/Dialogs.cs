using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Zennerix.Core.Planning;

namespace DravoRia.Gui;

/// <summary>한 줄 입력을 받는 단순 대화상자.</summary>
public static class InputDialog
{
    public static string? Show(IWin32Window owner, string question)
    {
        using var form = new Form
        {
            TopMost = true,
            Text = "Zennerix — 입력",
            Font = new Font("Malgun Gothic", 10),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            Width = 520,
            Height = 200,
        };
        var label = new Label { Text = question, Left = 14, Top = 14, Width = 480, Height = 48 };
        var text = new TextBox { Left = 14, Top = 66, Width = 476 };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Left = 314, Top = 106, Width = 84 };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Left = 406, Top = 106, Width = 84 };
        form.Controls.AddRange(new Control[] { label, text, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // text.Text is read before the form is disposed. OK with an empty box returns "", while
        // Esc or closing returns null.
        return form.ShowDialog(owner) == DialogResult.OK ? text.Text : null;
    }
}

/// <summary>입력칸 없이 고르기만 하는 대화상자. 더블클릭 또는 [선택]으로 고르고, 취소도 둔다.</summary>
public static class ChoiceDialog
{
    /// <returns>고른 항목의 번호. 안 고르면 <c>null</c>.</returns>
    public static int? Show(IWin32Window owner, string question, IReadOnlyList<string> items)
    {
        using var f = new Form
        {
            TopMost = true, Text = "Zennerix — 선택", Font = new Font("Malgun Gothic", 10),
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, Width = 760, Height = 300,
        };
        // 질문이 길면 줄바꿈된 높이만큼 창을 늘림.
        var h = TextRenderer.MeasureText(question, f.Font, new Size(f.Width - 50, 0),
            TextFormatFlags.WordBreak).Height;
        // The question's wrapped height plus 18 px of padding, kept between 34 and 440. For
        // example, h = 60 gives qh = 78.
        var qh = Math.Clamp(h + 18, 34, 440);
        // The form grows only by the extra beyond the base 34. With qh = 78 the height becomes 300
        // + 44 = 344.
        f.Height += qh - 34;
        var label = new Label { Text = question, Dock = DockStyle.Top, Height = qh,
                                Padding = new Padding(10, 10, 10, 0) };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        foreach (var it in items) list.Items.Add(it);
        // Preselecting makes Enter or [선택] return 0 at once. With no items the index stays -1 and
        // Show returns null.
        if (items.Count > 0) list.SelectedIndex = 0;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft,
                                        Padding = new Padding(8) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, AutoSize = true };
        var ok = new Button { Text = "선택", DialogResult = DialogResult.OK, AutoSize = true };
        bar.Controls.AddRange(new Control[] { cancel, ok });
        // Double-click closes only when a row is selected. Otherwise it does nothing.
        list.DoubleClick += (_, _) => { if (list.SelectedIndex >= 0) { f.DialogResult = DialogResult.OK; f.Close(); } };
        // Controls added later are docked first, so the Fill list is added first and gets only
        // what the label and bar leave.
        f.Controls.Add(list); f.Controls.Add(label); f.Controls.Add(bar);
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Reads SelectedIndex before the using disposes the form. The >= 0 test covers OK on an
        // empty list.
        return f.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0 ? list.SelectedIndex : null;
    }
}

/// <summary>
/// 체크리스트. 체크한 항목의 번호를 돌려주고, 필요하면 실행 전에 한 번 더 묻는다.
/// </summary>
public static class ChecklistDialog
{
    public static List<int>? Show(
        IWin32Window owner,
        string title,
        string help,
        IReadOnlyList<string> items,
        IReadOnlyList<bool>? initial = null,
        string okText = "체크한 항목 실행",
        bool settings = false,
        bool confirm = true
    )
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — " + title,
            Font = new Font("Malgun Gothic", 10),
            StartPosition = FormStartPosition.CenterParent,
            Width = 760,
            Height = 520,
            MinimizeBox = false,
        };
        var label = new Label
        {
            Text = help,
            Dock = DockStyle.Top,
            Height = 48,
            Padding = new Padding(10, 8, 10, 0),
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
        };
        // A missing, null or short initial leaves the remaining items unchecked.
        for (var i = 0; i < items.Count; i++)
            list.Items.Add(items[i], initial != null && i < initial.Count && initial[i]);

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        var cancel = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
        };
        var run = new Button
        {
            Text = okText,
            DialogResult = DialogResult.OK,
            AutoSize = true,
        };
        var all = new Button
        {
            Text = "모두 체크",
            AutoSize = true,
        };
        all.Click += (_, _) =>
        {
            for (var i = 0; i < list.Items.Count; i++)
                list.SetItemChecked(i, true);
        };
        // 설정 창에는 전체 체크 버튼을 두지 않음.
        if (settings)
            bar.Controls.AddRange(new Control[] { cancel, run });
        else
            bar.Controls.AddRange(new Control[] { cancel, run, all });

        f.Controls.Add(list);
        f.Controls.Add(label);
        f.Controls.Add(bar);
        f.CancelButton = cancel;

        if (f.ShowDialog(owner) != DialogResult.OK)
            return null;
        // CheckedIndices is ascending, so the result is in list order.
        var idx = list.CheckedIndices.Cast<int>().ToList();
        // 설정 창, 확인 생략, 선택 없음은 다시 묻지 않고 돌려줌.
        if (settings || !confirm || idx.Count == 0)
            return idx;
        // Button2 (No) is the default, so Enter or Esc on this box declines. Declining returns
        // null, the same as cancelling the list.
        return MessageBox.Show(
                owner,
                $"{idx.Count}개 항목을 실행합니다. 진행할까요?",
                "Zennerix — 확인",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2
            ) == DialogResult.Yes
            ? idx
            : null;
    }
}

/// <summary>
/// 수정 계획의 승인. 항목마다 이유·바뀌는 점을 보여 주고, 체크된 항목의 번호만 돌려줌.
/// 실행 전에 고른 항목을 한 번 더 보여 주고 묻는다.
/// </summary>
public static class PlanDialog
{
    public static List<int>? Show(IWin32Window owner, FixPlan plan)
    {
        using var f = new Form
        {
            TopMost = true,
            Text = $"수정 계획 승인 — 점검 {plan.Created} · {plan.Score}점",
            Font = new Font("Malgun Gothic", 10),
            StartPosition = FormStartPosition.CenterParent,
            Width = 760,
            Height = 560,
            MinimizeBox = false,
        };
        var label = new Label
        {
            Dock = DockStyle.Top,
            Height = 44,
            Padding = new Padding(10, 8, 10, 0),
            Text =
                "실행할 항목만 체크하세요. '중간' 위험 항목은 복원 지점을 먼저 만들고, 만들지 못하면 실행하지 않습니다. 재부팅은 하지 않습니다.",
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Top,
            Height = 230,
            CheckOnClick = true,
            IntegralHeight = false,
        };
        // Rows are added in plan.Items order, so the list index equals the plan index. The handler
        // below and the result mapping depend on this.
        foreach (var item in plan.Items)
            list.Items.Add(
                $"{item.No}. {item.Title}   [위험도 {FixCatalog.Korean(item.Risk)} · {item.Minutes}{(item.Reboot ? " · 재부팅 필요" : "")}]"
            );
        var detail = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.Color.White,
        };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedIndex < 0)
                return;
            var it = plan.Items[list.SelectedIndex];
            detail.Text = $"이유: {it.Reason}{Environment.NewLine}{Environment.NewLine}바뀌는 것: {it.Change}";
        };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 46,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        var cancel = new Button
        {
            Text = "취소",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
        };
        var run = new Button
        {
            Text = "체크한 항목 실행",
            DialogResult = DialogResult.OK,
            AutoSize = true,
        };
        var all = new Button
        {
            Text = "모두 체크",
            AutoSize = true,
        };
        all.Click += (_, _) =>
        {
            for (var i = 0; i < list.Items.Count; i++)
                list.SetItemChecked(i, true);
        };
        bar.Controls.AddRange(new Control[] { cancel, run, all });

        // Fill is added first so the top-docked list and label and the bottom bar claim their
        // space before it.
        f.Controls.Add(detail);
        f.Controls.Add(list);
        f.Controls.Add(label);
        f.Controls.Add(bar);
        f.CancelButton = cancel;
        // Setting the index before ShowDialog fires SelectedIndexChanged, so the detail box is
        // filled for the first item.
        if (plan.Items.Count > 0)
            list.SelectedIndex = 0;
        if (f.ShowDialog(owner) != DialogResult.OK)
            return null;
        // Returns each item's No rather than its list index, unlike ChecklistDialog. The mapping
        // relies on the list being filled in plan.Items order.
        var nos = list.CheckedIndices.Cast<int>().Select(i => plan.Items[i].No).ToList();
        if (nos.Count == 0)
            return nos;
        // n always comes from plan.Items, so First always finds a match. If two items share a No,
        // the first one's title is shown.
        var names = string.Join(Environment.NewLine, nos.Select(n => "  " + plan.Items.First(x => x.No == n).Title));
        return MessageBox.Show(
                owner,
                $"다음 {nos.Count}개 항목을 실행합니다:{Environment.NewLine}{names}{Environment.NewLine}{Environment.NewLine}진행할까요?",
                "Zennerix — 확인",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2
            ) == DialogResult.Yes
            ? nos
            : null;
    }
}

/// <summary>
/// 외부 전송 전용 — 보낼 내용을 보여 주고 <strong>명시 동의</strong>를 받는 진입점.
/// 동의 체크 전에는 보내기 버튼이 꺼져 있고, Esc/창닫기는 보내지 않음.
/// "다시 묻지 않기" 영구 동의는 두지 않음 — 동의는 보낼 때마다 새로 받음.
/// </summary>
public static class ApprovalDialog
{
    public static bool Show(IWin32Window owner, string title, string text, string okText)
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — " + title,
            Font = new Font("Malgun Gothic", 10),
            FormBorderStyle = FormBorderStyle.Sizable,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            Width = 820,
            Height = 640,
            MinimumSize = new Size(600, 420),
        };
        var label = new Label
        {
            Text = "아래 항목만 보냅니다. 내용을 확인한 뒤 동의하세요. 동의하지 않으면 아무것도 보내지 않습니다.",
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(12, 10, 12, 0),
        };
        var content = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Font = new Font("Malgun Gothic", 9.5f),
            BackColor = System.Drawing.Color.FromArgb(250, 251, 252),
        };
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(10, 10, 10, 6),
        };
        var agree = new CheckBox
        {
            Text = "보낼 항목을 확인했고, 보내는 데 동의합니다",
            AutoSize = true,
            Margin = new Padding(3, 6, 24, 3),
        };
        // Starts disabled and is never the AcceptButton, so Enter cannot send. Only the
        // CheckedChanged handler below enables it.
        var ok = new Button
        {
            Text = okText,
            DialogResult = DialogResult.OK,
            AutoSize = true,
            Enabled = false,
        };
        var cancel = new Button
        {
            Text = "동의하지 않음",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
        };
        // Unticking disables the button again, so consent can be withdrawn up to the last click.
        agree.CheckedChanged += (_, _) => ok.Enabled = agree.Checked;
        bar.Controls.AddRange(new Control[] { agree, ok, cancel });

        f.Controls.Add(content);
        f.Controls.Add(label);
        f.Controls.Add(bar);
        f.CancelButton = cancel;
        // Also checks agree.Checked, so a true result always means the box was ticked at the
        // moment of closing. Esc, the close box and "동의하지 않음" all give false.
        return f.ShowDialog(owner) == DialogResult.OK && agree.Checked;
    }
}

/// <summary>
/// 점검 결과 다음에 그 자리에서 고칠 수 있는 것만 띄우는 창.
/// [승인하고 실행] 한 번으로 체크된 항목을 승인한다. 창을 닫거나 "지금은 안 함"이면 아무것도 실행하지 않는다.
/// </summary>
public static class SimpleFixDialog
{
    /// <returns>실행하기로 한 번호들의 목록. 닫으면 <c>null</c>.</returns>
    public static List<int>? Show(IWin32Window owner, FixPlan plan, IReadOnlyList<int> shown)
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — 이렇게 고칩니다",
            Font = new Font("Malgun Gothic", 10),
            StartPosition = FormStartPosition.CenterParent,
            Width = 720,
            Height = 520,
            MinimizeBox = false,
            MaximizeBox = false,
        };
        var label = new Label
        {
            Dock = DockStyle.Top,
            Height = 104,
            Padding = new Padding(12, 10, 12, 0),
            Text =
                $"점검에서 찾은 문제 중 Zennerix 가 고칠 수 있는 {shown.Count}가지입니다. [승인하고 실행]을 누르면 PC 설정을 실제로 바꿉니다."
                + "\r\n'중간' 위험 항목은 복원 지점을 먼저 만들고, 만들지 못하면 하지 않습니다. 재부팅은 하지 않습니다. 모든 변경은 기록됩니다.",
        };
        // 기본은 전부 체크.
        var list = new CheckedListBox
        {
            Dock = DockStyle.Top,
            Height = 190,
            CheckOnClick = true,
            IntegralHeight = false,
        };
        foreach (var n in shown)
        {
            // shown holds indices into plan.Items, not No values.
            var it = plan.Items[n];
            list.Items.Add(
                $"{it.Title}   [위험도 {FixCatalog.Korean(it.Risk)} · {it.Minutes}{(it.Reboot ? " · 재부팅 필요" : "")}]",
                true
            );
        }
        var detail = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = System.Drawing.Color.White,
            Text = "항목을 누르면 이유와 바뀌는 것이 보입니다.",
        };
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedIndex < 0)
                return;
            // The list row is an index into shown, which in turn indexes plan.Items.
            var it = plan.Items[shown[list.SelectedIndex]];
            detail.Text = $"이유: {it.Reason}{Environment.NewLine}{Environment.NewLine}바뀌는 것: {it.Change}";
        };

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
        };
        var cancel = new Button
        {
            Text = "지금은 안 함",
            DialogResult = DialogResult.Cancel,
            AutoSize = true,
        };
        var run = new Button
        {
            Text = "승인하고 실행",
            DialogResult = DialogResult.OK,
            AutoSize = true,
            Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold),
        };
        bar.Controls.AddRange(new Control[] { cancel, run });

        f.Controls.Add(detail);
        f.Controls.Add(list);
        f.Controls.Add(label);
        f.Controls.Add(bar);
        // Enter approves the current ticks directly. This dialog asks no second confirmation.
        f.AcceptButton = run;
        f.CancelButton = cancel;

        if (f.ShowDialog(owner) != DialogResult.OK)
            return null;
        // Maps list index to shown index to plan index to No. Approving with every box unticked
        // returns an empty list, not null.
        return list.CheckedIndices.Cast<int>().Select(i => plan.Items[shown[i]].No).ToList();
    }
}

/// <summary>
/// 제품이 직접 바꾸지 않는 문제를 단계 순서대로 안내하는 따라하기 창.
/// 필요하면 해당 설정 화면을 여는 버튼을 둔다.
/// </summary>
public static class StepDialog
{
    /// <summary>
    /// 설정 화면을 자동으로 열지 않고 기본 완료 문구로 띄운다.
    /// </summary>
    public static bool Show(
        IWin32Window owner,
        string title,
        string summary,
        IReadOnlyList<string> steps,
        string openLabel,
        Action? open
    )
    {
        return Show(owner, title, summary, steps, openLabel, open, false, "다 했어요 — 조치했음 표시");
    }

    public static bool Show(
        IWin32Window owner,
        string title,
        string summary,
        IReadOnlyList<string> steps,
        string openLabel,
        Action? open,
        bool openAtStart,
        string doneText
    )
    {
        // With no steps, nothing is shown and the result is false, as if postponed.
        if (steps.Count == 0)
            return false;
        // It stays on top only when there is a settings window to follow alongside.
        using var f = new Form
        {
            Text = "Zennerix — 따라하기: " + title,
            Font = new Font("Malgun Gothic", 10.5f),
            StartPosition = FormStartPosition.CenterParent,
            Width = 680,
            Height = 420,
            MinimizeBox = false,
            MaximizeBox = false,
            TopMost = open != null,
        };
        if (open != null)
        {
            // 따라하기 화면은 설정 화면 **위**에 떠 있어야 함 — 화면 오른쪽 아래에 둔다.
            var wa = Screen.FromHandle(owner.Handle).WorkingArea;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(
                wa.Right - f.Width - 12,
                wa.Bottom - f.Height - 12
            );
            if (openAtStart)
                // 설정 화면을 연 다음에 따라하기 창이 그 위로 옴.
                f.Shown += (_, _) => { open(); _ = f.BeginInvoke(() => f.Activate()); };
        }
        var summaryLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 54,
            Padding = new Padding(14, 10, 14, 0),
            Text = summary.Length > 0 ? summary : title,
        };
        var no = new Label
        {
            Dock = DockStyle.Top,
            Height = 34,
            Padding = new Padding(14, 8, 14, 0),
            Font = new Font("Malgun Gothic", 11, FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(37, 99, 235),
        };
        var body = new Label { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 8), Font = new Font("Malgun Gothic", 12) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10) };
        var next = new Button { AutoSize = true };
        var prev = new Button { Text = "◀ 이전", AutoSize = true };
        var skip = new Button { Text = "나중에", AutoSize = true, DialogResult = DialogResult.Cancel };
        var openBtn = new Button { Text = (openAtStart ? "다시 열기: " : "이 화면 열기: ") + openLabel, AutoSize = true, Visible = open != null };
        bar.Controls.AddRange(new Control[] { next, prev, skip, openBtn });
        // k is the zero-based current step and stays within 0 to steps.Count - 1.
        var k = 0;
        void Render()
        {
            no.Text = $"단계 {k + 1} / {steps.Count}";
            body.Text = steps[k];
            prev.Enabled = k > 0;
            // Only the last step shows doneText. For example, 3 steps show "단계 3 / 3" with
            // doneText.
            next.Text = k == steps.Count - 1 ? doneText : "다음 ▶";
        }
        // Only Next pressed on the last step sets OK. Earlier presses just advance.
        next.Click += (_, _) => { if (k < steps.Count - 1) { k++; Render(); } else { f.DialogResult = DialogResult.OK; f.Close(); } };
        prev.Click += (_, _) => { if (k > 0) { k--; Render(); } };
        openBtn.Click += (_, _) => open?.Invoke();
        f.Controls.Add(body); f.Controls.Add(no); f.Controls.Add(summaryLabel); f.Controls.Add(bar);
        f.CancelButton = skip;   // Esc = 나중에. "완료"가 아니다.
        f.AcceptButton = next;
        // Render runs before ShowDialog so the first step is filled in when the form appears.
        Render();
        // 마지막 단계에서 완료를 누를 때만 참 — 그 밖에는 "나중에"와 같은 false.
        return f.ShowDialog(owner) == DialogResult.OK;
    }
}
