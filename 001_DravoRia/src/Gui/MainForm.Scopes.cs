using DravoRia.Platform;
using Zennerix.Core.Remediation;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
#if CLOSURE_SCOPES // 다른 판 화면의 람다 클로저 — 어느 화면도 쓰지 않아 빌드에서 뺀다 (같은 일은 MainForm.Simple.cs·AutoRemedy.cs 가 함)
    private sealed class DashboardScope
    {
        public MainForm owner;

        public Card h;

        public System.Windows.Forms.Label lTitle;

        public System.Windows.Forms.Label lGrade;

        public System.Windows.Forms.Label lSum;

        public System.Windows.Forms.Label lLast;

        public System.Windows.Forms.Button go;

        public System.Windows.Forms.Label note;

        public System.Windows.Forms.FlowLayoutPanel tiles;

        public (string, System.Func<MainForm.Ctx, System.Threading.Tasks.Task>) guide;

        public System.Windows.Forms.FlowLayoutPanel bar;

        public Card m;

        public System.Windows.Forms.Label autoNote;

        internal async void GoClick(object a, System.EventArgs b)
            => await owner.RunAsync("점검하고 고치기", owner.OneClickAsync);

        internal void LayoutHeader()
        {
            int w = h.Width;
            bool wide = w >= 880;
            // The text column starts at 184, and wide headers keep 372 on the right for the button
            // and note. At w = 1000 the width is 444; at w = 800 (narrow) it is 596; it is never
            // below 200.
            int tw = System.Math.Max(200, wide ? w - 184 - 372 : w - 184 - 20);
            lTitle.SetBounds(184, 22, tw, 22);
            lGrade.SetBounds(184, 46, tw, 40);
            lSum.SetBounds(184, 92, tw, 24);
            lLast.SetBounds(184, 120, tw, 38);
            if (wide)
            {
                go.SetBounds(w - 352, 26, 330, 78); note.SetBounds(w - 352, 112, 330, 44);
                // Height is assigned only when it differs, so a Resize handler that calls back
                // here stops after one pass.
                if (h.Height != 176) h.Height = 176;
            }
            else
            {
                go.SetBounds(184, 164, System.Math.Min(330, w - 204), 66);
                note.SetBounds(184, 236, w - 204, 40);
                if (h.Height != 288) h.Height = 288;
            }
        }

        internal void HeaderResized(object a, System.EventArgs b)
        {
            LayoutHeader();
        }

        internal void AddTile(string title, string value, string sub, string tone)
        {
            var t = new Card { Width = 230, Height = 112, Margin = new System.Windows.Forms.Padding(0, 0, 16, 14), Tag = "quarter", Stripe = Tone(tone) };
            t.Controls.Add(Lbl(title, 20, 14, 190, 20, MainForm.Ink2, Rnd(9.5f, System.Drawing.FontStyle.Bold), System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top));
            // Values longer than six characters drop to a smaller font to fit the 194-wide line.
            t.Controls.Add(Lbl(value, 18, 36, 194, 36, Tone(tone), Rnd(value.Length > 6 ? 13f : 17f, System.Drawing.FontStyle.Bold), System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top));
            t.Controls.Add(Lbl(sub, 20, 74, 190, 32, MainForm.Mute, Rnd(8.5f, System.Drawing.FontStyle.Regular), System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right | System.Windows.Forms.AnchorStyles.Top));
            tiles.Controls.Add(t);
        }

        internal async void GuideClick(object a, System.EventArgs b)
            => await owner.RunAsync(guide.Item1, guide.Item2);

        internal async void OneClickTileClick(object a, System.EventArgs b)
            => await owner.RunAsync("점검하고 고치기", owner.OneClickAsync);

        internal void AddBarButton(string text, System.Func<System.Threading.Tasks.Task> run, bool lockWhileBusy = true)
        {
            var b = FlatButton(text, false);
            b.Margin = new System.Windows.Forms.Padding(0, 0, 10, 8);
            b.Click += async delegate { await run(); };
            // Pass false to keep the button out of _actions.
            if (lockWhileBusy) owner._actions.Add(b);
            bar.Controls.Add(b);
        }

        internal System.Threading.Tasks.Task RunFollowUp() => owner.RunAsync(FollowUpTitle, owner.FollowUpAsync);

        internal System.Threading.Tasks.Task OpenReport()
        {
            owner.ShowPage(ReportPage);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        internal System.Threading.Tasks.Task OpenSymptoms()
        {
            owner.ShowPage(SymptomPage);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        internal System.Threading.Tasks.Task SwitchToOtherMode()
        {
            owner.SwitchMode(false);
            return System.Threading.Tasks.Task.CompletedTask;
        }

        internal void LayoutBar()
        {
            bar.Width = m.Width - 32;
            // Height follows how the buttons wrap at the current width, never below 36. The card
            // then grows to fit the bar plus the note line.
            int hh = bar.GetPreferredSize(new System.Drawing.Size(bar.Width, 0)).Height;
            bar.Height = System.Math.Max(36, hh);
            autoNote.SetBounds(18, 44 + bar.Height + 2, System.Math.Max(200, m.Width - 36), 18);
            int want = 44 + bar.Height + 28;
            if (m.Height != want) m.Height = want;
        }

        internal void BarResized(object a, System.EventArgs b)
        {
            LayoutBar();
        }
    }

    private sealed class ModeScope
    {
        public bool on;

        public Card card;

        public System.Windows.Forms.Button bDry;

        public System.Windows.Forms.Button bReal;

        public MainForm.DashboardScope scope;

        internal System.Windows.Forms.Button ModeButton(string text, bool dry, int x)
        {
            bool selected = on == dry;
            var b = new System.Windows.Forms.Button
            {
                Text = (selected ? "● " : "○ ") + text,
                Location = new System.Drawing.Point(x, 42),
                Size = new System.Drawing.Size(450, 48),
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Cursor = System.Windows.Forms.Cursors.Hand,
                Font = Rnd(12f, System.Drawing.FontStyle.Bold),
                BackColor = selected
                    ? (dry ? System.Drawing.Color.FromArgb(255, 243, 223) : System.Drawing.Color.FromArgb(230, 246, 238))
                    : System.Drawing.Color.White,
                ForeColor = selected ? (dry ? MainForm.Amber : MainForm.Green) : MainForm.Ink2
            };
            b.FlatAppearance.BorderSize = selected ? 3 : 1;
            b.FlatAppearance.BorderColor = selected ? (dry ? MainForm.Amber : MainForm.Green) : MainForm.Line;
            b.Click += delegate
            {
                // The mode can change only while no run is in progress, that is, while _cts is
                // null.
                if (scope.owner._cts == null && scope.owner._dryRun.Checked != dry)
                    scope.owner._dryRun.Checked = dry;   // 실제로 바뀔 때만
            };
            scope.owner._actions.Add(b);
            return b;
        }

        internal void ModeCardResized(object a, System.EventArgs b)
        {
            // The two buttons share the width less 56 for the outer margins and the 16 gap, each
            // at least 300. At a card width of 1000 each is 472 and the second starts at 508.
            int node = System.Math.Max(300, (card.Width - 56) / 2);
            bDry.Width = node;
            bReal.Width = node;
            bReal.Left = 20 + node + 16;
        }
    }

    private sealed class StepsScope
    {
        public System.Windows.Forms.FlowLayoutPanel steps;

        public Card card;

        public System.Collections.Generic.List<string> labels;

        public System.Windows.Forms.Label stepNote;

        public MainForm.DashboardScope scope;

        internal void LayoutSteps()
        {
            steps.Width = card.Width - 32;
            // Columns are 158 wide, with at least one, and rows round up. At width 640 with 10
            // labels that gives 4 columns and 3 rows, so the steps are 126 high and the card is
            // 200.
            int cols = System.Math.Max(1, steps.Width / 158);
            int rows = (labels.Count + cols - 1) / cols;
            steps.Height = rows * 42;
            stepNote.SetBounds(18, 44 + steps.Height + 2, System.Math.Max(200, card.Width - 36), 20);
            int want = 44 + steps.Height + 30;
            if (card.Height != want) card.Height = want;
        }

        internal void StepsResized(object a, System.EventArgs b)
        {
            LayoutSteps();
        }
    }

    private sealed class StepScope
    {
        public int step;

        public MainForm.StepsScope stepsScope;

        internal void StepClick(object a, System.EventArgs b)
        {
            stepsScope.scope.owner._remedyStep = step;
            stepsScope.scope.owner._selRemedy = null;
            stepsScope.scope.owner.ShowPage(RemedyPage);
        }
    }

    private sealed class TileScope
    {
        public string tile;

        public MainForm.DashboardScope scope;

        internal bool IsTile((string, System.Func<MainForm.Ctx, System.Threading.Tasks.Task>) i)
            => i.Item1 == SafetyMenu.Canon(tile);
    }

    private sealed class TileItemScope
    {
        public (string, System.Func<MainForm.Ctx, System.Threading.Tasks.Task>) item;

        public MainForm.TileScope tileScope;

        internal System.Threading.Tasks.Task RunTile()
            => tileScope.scope.owner.RunAsync(tileScope.tile, item.Item2);
    }

    private sealed class RunScope
    {
        public System.Func<MainForm.Ctx, System.Threading.Tasks.Task> run;

        public MainForm.Ctx ctx;

        internal System.Threading.Tasks.Task RunWithContext() => run.Invoke(ctx);
    }

    private sealed partial class MenuScope
    {
        internal async void RunPrimaryClick(object? sender, System.EventArgs e)
            => await faz.RunAsync(list[0].Item1, list[0].Item2, false);

        internal async System.Threading.Tasks.Task RunSelectedAsync()
        {
            // With nothing selected there is nothing to run.
            if (box.SelectedIndex < 0) return;
            // The list's first entry is the primary action run by RunPrimaryClick, so each box
            // index maps to the list entry one past it.
            var (primary, run) = list[box.SelectedIndex + 1];
            await faz.RunAsync(primary, run, false);
        }
    }
#endif

    /// <summary>
    /// Returns false when cancelled, when the choice dialog gives no answer, or when the user
    /// stops. Returns true only after every entry has been offered.
    /// </summary>
    private async Task<bool> DoTodoAsync(Ctx c, List<RemedyItem> todo)
    {
        for (var n = 0; n < todo.Count; n++)
        {
            if (c.Ct.IsCancellationRequested) return false;

            // The item is looked up afresh in the current remedy on each pass, so entries that are
            // gone or no longer to-do are skipped without a message.
            var key = todo[n].Key;
            var i = CurrentRemedy()?.Items.FirstOrDefault(x => x.Key == key);
            if (i == null || !FollowUp.IsTodo(i)) continue;

            // An item already acted on is only reported, not offered again. Its result is expected
            // to show after a restart and a new check.
            if (i.ActedAt != null)
            {
                c.Echo($"▶ {n + 1}/{todo.Count} {i.Item} — 이미 실행함 ({i.ActedAt:MM-dd HH:mm} {MainForm.Clip(i.ActionNote, 60)}). PC 를 다시 시작한 뒤 [다시 점검]으로 확인하면 결과에 따라 다음 방법을 안내합니다.");
                continue;
            }

            bool bootItem = MainForm.IsBootItem(i);
            // Boot items get no helper kind and are offered the boot helper instead.
            var hk = (bootItem ? null : MainForm.HelperKind(i));
            List<(string, Func<Task>)> items = [];
            if (i.Kind == RemedyKind.Auto && i.Fix.HasValue)
            {
                items.Add(($"자동 조치: {i.FixTitle} (확인 창에서 승인)", () => AutoRemedyAsync(c, key)));
            }

            if (bootItem) items.Add(("부팅 도우미: 추천대로 끄기 (승인 · 되돌리기 가능)", () => BootFromRemedyAsync(c, key)));
            if (hk != null) items.Add(($"{MainForm.HelperButton(hk)} · 되돌리기 가능", () => HelperFromRemedyAsync(c, key, hk)));
            if (i.Kind == RemedyKind.User && i.Steps.Count > 0)
                items.Add(("따라하기 (단계별 안내 · 필요한 화면을 열고 끝나면 닫음)", () => GuideAsync(c, key)));
            if (i.Kind == RemedyKind.User)
                items.Add(("직접 했어요 (조치했음 표시)", () => MarkDoneAsync(c, key)));
            // This runs before skip and stop are appended, so only a real action can carry the
            // recommended mark.
            if (items.Count > 0) items[0] = ("★ 추천: " + items[0].Item1, items[0].Item2);
            items.Add(("건너뛰기 (다음 할 일)", () => Task.CompletedTask));
            items.Add(("그만하기 (요약으로)", () => Task.CompletedTask));

            string question = $"남은 할 일 {n + 1}/{todo.Count} — 위험한 것·자동으로 고칠 수 있는 것부터 (처음이면 ★ 추천을 고르세요)\n\n{FollowUp.Line(i)}\n지금 값: {MainForm.Clip(i.BeforeValue, 160)}";
            if (i.Summary.Length > 0) question += $"\n\n{MainForm.Clip(i.Summary, 200)}";
            // The step preview appears only when no helper or boot option covers the item. It
            // lists at most three steps, each clipped to 60 characters, with an ellipsis when more
            // exist.
            if (i.Steps.Count > 0 && hk == null && !bootItem)
                question += "\n\n해야 할 일: " + string.Join(" → ", i.Steps.Take(3).Select(x => MainForm.Clip(x, 60))) + (i.Steps.Count > 3 ? " …" : "");
            int? picked = Choose(question, [.. items.Select(o => o.Item1)]);
            if (!picked.HasValue) return false;

            int index = picked.GetValueOrDefault();
            // Stop is always the last option appended, so picking it ends the walk with false.
            // Skip, the one before it, runs a completed task and moves to the next entry.
            if (index == items.Count - 1) return false;

            c.Echo($"▶ {n + 1}/{todo.Count} {i.Item} — {items[index].Item1}");
            await items[index].Item2();

            // Windows opened by the chosen action are detached from the field before they are
            // closed, so the next entry starts with none recorded.
            DravoRia.Platform.OpenedWindows? openedWindows = _remedyWindows;
            if (openedWindows != null)
            {
                _remedyWindows = null;
                await MainForm.CloseOpenedAsync(c, openedWindows);
            }
        }

        return true;
    }
}
