using Zennerix.Core.AI;
using Zennerix.Core.Changes;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Results;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>조치 목록의 머리글이 시작하는 높이.</summary>
    private const int ContentTop = 16;

    /// <summary>왼쪽 목록의 폭 — 장애 관리 목록과 같다.</summary>
    private const int IncidentListWidth = 430;

    /// <summary>항목을 고르기 전 상세 칸의 글.</summary>
    private const string PickRemedy = "왼쪽 목록에서 항목을 고르면 점검 값 · 조치 방법 · 할 일 순서 · 지금 상태를 보여 줍니다.";

    /// <summary>조치 목록·상세·단추가 놓이는 카드 (BuildRemedy 가 만들고 BuildRemedyPage 가 채운다).</summary>
    private Card _remedyCard = new();

    /// <summary>
    /// 점검·조치 페이지 — 단계 단추(①~⑥), 지금 할 일, 고른 단계의 항목 목록과 상세·조치 단추, 그 밖의 점검·조치 기능.
    /// </summary>
    private void BuildRemedy()
    {
        var session = CurrentRemedy();
        bool ready = BackupReady();
        if (session is not null) FillHelperKinds(session);
        var rows = new List<FlowLayoutPanel>();

        // 단계 단추 — 누르면 그 단계의 항목만 목록에 보인다.
        var chips = Flow();
        var labels = RemedySteps.Labels(session, ready);
        for (int step = 0; step < labels.Count; step++)
        {
            bool current = step == _remedyStep;
            bool done = RemedySteps.Done(session, step, ready);
            var chip = new Button
            {
                Text = labels[step], AutoSize = false, Size = new Size(150, 36),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Margin = new Padding(0, 0, 8, 12),
                Font = F(9.5f, current ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = current || done ? Color.White : Ink2,
                BackColor = current ? Accent : done ? Navy2 : Color.FromArgb(226, 232, 239),
            };
            chip.FlatAppearance.BorderSize = 0;
            chip.Click += RemedyStepClick(step);
            chips.Controls.Add(chip);
        }
        rows.Add(chips);
        if (session is not null) rows.Add(NextBanner(session, ready));

        // 목록·상세·단추 — BuildRemedyPage 가 창 크기를 기준으로 자리를 잡으므로 카드에 맞게 줄인다.
        _remedyCard = new Card { Width = 980, Height = Height, Margin = new Padding(0, 0, 16, 16), Tag = "wide" };
        BuildRemedyPage();
        var list = _remedyCard.Controls.OfType<ListView>().First();
        var detail = _remedyCard.Controls.OfType<TextBox>().First();
        int cut = Math.Max(0, list.Height - 360);
        list.Height -= cut;
        detail.Height -= cut;
        foreach (var b in _remedyCard.Controls.OfType<Button>()) b.Top -= cut;
        _remedyCard.Height -= cut;
        detail.Width = _remedyCard.Width - detail.Left - 16;
        detail.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        var page = Flow();
        page.Controls.Add(_remedyCard);
        rows.Add(page);

        rows.Add(HeadRow("점검·조치 기능"));
        rows.Add(RemedyTiles());
        Stack(rows.ToArray());

        // 다시 그린 뒤에도 고른 항목을 이어서 보여 준다 (고르면 상세와 단추가 채워진다).
        if (_selRemedy is not null)
            foreach (ListViewItem row in list.Items)
                if ((string)row.Tag! == _selRemedy) { row.Selected = true; row.EnsureVisible(); break; }
    }

    /// <summary>조치 카드의 머리글 — 제목과 설명. 아래 칸은 돌려준 설명 줄의 Bottom 밑에 놓는다.</summary>
    private Control H(int top, string title, string sub)
    {
        _remedyCard.Controls.Add(new Label
        {
            Text = title, Location = new Point(28, top), AutoSize = true,
            Font = F(11f, FontStyle.Bold), ForeColor = Ink, BackColor = Color.White,
        });
        var note = new Label
        {
            Text = sub, Location = new Point(28, top + 26), Size = new Size(910, 36),
            ForeColor = Mute, BackColor = Color.White, AutoEllipsis = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        _remedyCard.Controls.Add(note);
        return note;
    }

    /// <summary>지금 단계(_remedyStep)의 조치 항목 목록. 줄의 Tag = 항목 키.</summary>
    private ListView RemedyListBox(int x, int y, int w, int h)
    {
        var view = new ListView
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle, Location = new Point(x, y), Size = new Size(w, h),
            Font = F(9.5f),
        };
        view.Columns.Add("상태", 78); view.Columns.Add("항목", 220); view.Columns.Add("조치", 126);
        var session = CurrentRemedy();
        if (session is not null)
        {
            bool ready = BackupReady();
            foreach (var item in RemedySteps.Filter(session, _remedyStep, ready))
            {
                var open = item.State != RemedyState.Resolved;
                view.Items.Add(new ListViewItem(new[] { StatusText.Korean(item.Before), item.Item, AutoCoverage.WayText(AutoCoverage.Way(item, ready)) })
                {
                    Tag = item.Key,
                    ForeColor = !open ? Mute : item.Before == Status.Danger ? Red : item.Before == Status.Warn ? Amber : Ink,
                });
            }
        }
        _remedyCard.Controls.Add(view);
        return view;
    }

    /// <summary>조치 카드의 단추 — 상세 칸 아래 첫 자리(500)에 놓고, 작업 중에는 꺼진다.</summary>
    private Button ActionButton(string text, int y, bool primaryButton = false)
    {
        var b = FlatButton(text, primaryButton);
        b.Location = new Point(500, y);
        _actions.Add(b);
        _remedyCard.Controls.Add(b);
        return b;
    }

    /// <summary>장애에 고친 내용(<paramref name="manualFix"/>) 또는 메모를 남긴다.</summary>
    private Task NoteAsync(Ctx c, bool manualFix)
    {
        var x = Selected(c);
        if (x is null) return Task.CompletedTask;
        var text = c.Ask(manualFix
            ? $"'{x.Title}' — 직접 어떻게 고쳤는지 적어 주세요 (예: 프린터 드라이버 다시 설치).\n7일 동안 다시 생기는지 보고 효과를 판정해 다음 추천에 씁니다."
            : $"'{x.Title}' — 남길 메모를 적어 주세요.");
        if (string.IsNullOrWhiteSpace(text)) { c.Echo("취소했습니다."); return Task.CompletedTask; }
        Commands.Incidents(_paths, _clock, [manualFix ? "fixed" : "note", x.Id, text.Trim()], c.Echo);
        return Task.CompletedTask;
    }

    /// <summary>고른 장애를 해결로 기록한다 (메모는 선택).</summary>
    private Task ResolveIncidentAsync(Ctx c)
    {
        var x = Selected(c);
        if (x is null) return Task.CompletedTask;
        if (!c.Confirm($"'{x.Title}'을(를) 해결로 기록할까요?\n해결 뒤 30일 안에 다시 생기면 '재발'로 표시합니다."))
        { c.Echo("취소했습니다."); return Task.CompletedTask; }
        var memo = c.Ask("해결 메모 (선택, 비워 두어도 됨)");
        if (memo is null) { c.Echo("취소했습니다."); return Task.CompletedTask; }
        Commands.Incidents(_paths, _clock, ["resolve", x.Id, memo.Trim()], c.Echo);
        return Task.CompletedTask;
    }

    /// <summary>공격 차단 규칙 목록의 [ ] 안 — 체크하면 어떻게 바꾸는지.</summary>
    private static string AdviceTag(AsrAdvice a) => a switch
    {
        AsrAdvice.BlockNow => "차단",
        AsrAdvice.StartAudit => "기록만",
        AsrAdvice.KeepAudit => "기록 유지",
        _ => "차단 중",
    };

    /// <summary>간편 모드 [점검하고 고치기]의 단계 — 점검과 분석. 나머지 단계는 MainForm.GuiSteps.cs.</summary>
    private sealed partial class GuiSteps(MainForm form, Ctx ctx)
    {
        private FixPlan? _plan;
        private List<int>? _chosen;
        private List<RemedyItem> _helpers = [];
        private bool _trusted;
        /// <summary>이번 실행에서 새로 생긴 보안 경고 — 판정 단계가 묻는다.</summary>
        private IEnumerable<SecurityIncident> _new = [];

        public async Task<DiagnoseInfo> DiagnoseAsync(CancellationToken ct)
        {
            ctx.Echo("점검 중... (시스템은 바꾸지 않습니다)");
            var report = await form.Engine(ctx).DiagnoseAsync(ct);
            form.StartRemedy(report.Results, ctx);
            var session = form.CurrentRemedy();
            var (auto, total, _) = session is null ? (0, 0, 0) : AutoCoverage.Rate(session, form.BackupReady());
            return new DiagnoseInfo(report.Results.Score, session?.Items.Count ?? 0, auto, total - auto);
        }

        public async Task<string> AnalyzeAsync(CancellationToken ct)
        {
            // 실시간 감시와 같은 길로 최근 하루를 한 번 본다 — 여기서 새로 생긴 경고만 판정 단계에서 묻는다.
            var before = form.Ai(ctx).Incidents().Select(i => i.Id).ToHashSet();
            await form.Sec(ctx, "watch-once", "1440");
            _new = form.Ai(ctx).Incidents().Where(i => !before.Contains(i.Id)).ToList();
            var session = form.CurrentRemedy();
            var verdict = session is null ? "점검 기록 없음" : Remedy.Conclusion(session);
            return _new.Any() ? $"{verdict} · 새 보안 경고 {_new.Count()}건" : verdict;
        }
    }
}
