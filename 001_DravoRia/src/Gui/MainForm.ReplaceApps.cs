using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DravoRia.Platform;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    private (string Title, Func<Ctx, Task> Run)[] ReplaceTiles() => new (string Title, Func<Ctx, Task> Run)[]
    {
        ("교체 요청 만들기", async c =>
        {
            // Only the most recent check is used to find candidates.
            var entry = new Zennerix.Core.Reporting.HistoryStore(_paths.HistoryDir).LoadLatest();
            if (entry == null) { c.Echo("점검 기록이 없습니다. 먼저 '지금 점검'을 누르세요."); return; }
            var cands = Zennerix.Core.Replacement.Replacements.Candidates(entry.Results);
            if (cands.Count == 0) { c.Echo("마지막 점검(" + entry.Time + ")에 교체가 필요한 하드웨어 문제가 없습니다."); return; }
            var labels = cands.Select(x => $"[{x.Severity}] {x.Component} — {x.CheckKey.Replace("|", " · ")}: {x.Evidence}").ToList();
            // The dialog is shown through Invoke so it runs on the form's UI thread.
            var picked = Invoke<List<int>>(() => ChecklistDialog.Show(this,
                "교체 요청 만들기", "근거(점검 결과)를 붙인 교체 요청서를 만듭니다. '(점검 후)'가 붙은 것은 제조사 진단으로 확정한 뒤 교체하세요.",
                labels, okText: "요청서 만들기"));
            if (picked == null || picked.Count == 0) { c.Echo("만들지 않았습니다."); return; }
            // A cancelled prompt counts as an empty note. One note is shared by every picked
            // request.
            string note = (c.Ask("요청서에 넣을 메모 (증상·사용 기간 등, 비워도 됨)") ?? "").Trim();
            var cc = Changes(c);
            foreach (int i in picked)
            {
                // picked holds indexes into labels, which were built from cands in the same order,
                // so cands[i] is the chosen candidate.
                var (req, file) = cc.CreateRequest(cands[i], note);
                c.Echo($"{req.Id} · {req.Component} · 상태 {req.Status} — {file}");
                OpenPath(file);
            }
            c.Echo("서버에 연결된 PC는 다음 보고 때 서버 콘솔 '교체 요청'에 나옵니다. 교체 뒤 '지금 점검'에서 같은 항목이 정상이면 '재점검 확인'으로 바뀝니다.");
        }),
        ("교체 요청 목록", async c =>
        {
            var file = Changes(c).Replacements();
            if (file.Items.Count == 0) { c.Echo("교체 요청이 없습니다."); return; }
            foreach (var r in file.Items.OrderByDescending(x => x.Created))
            {
                c.Echo($"{r.Id} [{r.Status}] {r.Component} — {r.CheckKey.Replace("|", " · ")}: {r.Evidence}");
                // Only the last three history entries are shown for each request.
                c.Echo("    " + string.Join(" / ", r.History.TakeLast(3)));
            }
        }),
        ("요청 상태 바꾸기", async c =>
        {
            var cc = Changes(c);
            // Only requests in an open state can have their status changed.
            var open = cc.Replacements().Items.Where(x => Zennerix.Core.Replacement.ReplacementStates.IsOpen(x.Status))
                .OrderByDescending(x => x.Created).ToList();
            if (open.Count == 0) { c.Echo("진행 중인 교체 요청이 없습니다."); return; }
            int? i = Choose("상태를 바꿀 요청을 고르세요.", open.Select(x => $"{x.Id} [{x.Status}] {x.Component}").ToList());
            if (i == null) { c.Echo("취소했습니다."); return; }
            // The current status is left out, so any choice is a real change. j indexes opts, not
            // Manual.
            var opts = Zennerix.Core.Replacement.ReplacementStates.Manual.Where(s => s != open[i.Value].Status).ToList();
            int? j = Choose(open[i.Value].Id + "의 새 상태 ('재점검 확인'은 교체 뒤 점검에서 자동으로 바뀜)", opts);
            if (j == null) { c.Echo("취소했습니다."); return; }
            bool ok = cc.SetRequestStatus(open[i.Value].Id, opts[j.Value]);
            c.Echo(ok ? $"{open[i.Value].Id}: {open[i.Value].Status} → {opts[j.Value]}" : "바꾸지 못했습니다.");
            if (opts[j.Value] == "교체 완료")
            {
                c.Echo("교체했으면 '지금 점검'을 누르세요. 같은 항목이 정상이면 '재점검 확인'이 됩니다.");
            }
        }),
        ("요청서 열기", async c =>
        {
            var open = Changes(c).Replacements().Items.OrderByDescending(x => x.Created).ToList();
            if (open.Count == 0) { c.Echo("교체 요청이 없습니다."); return; }
            int? i = Choose("열 요청서를 고르세요.", open.Select(x => $"{x.Id} [{x.Status}] {x.Component}").ToList());
            if (i == null) return;
            var file = Path.Combine(_paths.ReportDir, Zennerix.Core.Replacement.Replacements.FileName(open[i.Value]));
            // The report is rewritten on every open, so it shows the current status and history.
            // Any file with the same name is overwritten.
            File.WriteAllText(file,
                Zennerix.Core.Replacement.Replacements.Html(open[i.Value], Environment.MachineName, AgentPaths.AppVersion),
                new System.Text.UTF8Encoding(true));   // BOM — 메모장에서도 한글 정상
            OpenPath(file);
        }),
    };

    private async Task InstallAppsAsync(Ctx c)
    {
        var cc = Changes(c);
        var cat = cc.Catalog();
        var labels = cat.Select(a => $"{a.Name}   [{a.Category}] {a.Id}" + (a.Note.Length > 0 ? " — " + a.Note : "")).ToList();
        var picked = Invoke<List<int>>(() => ChecklistDialog.Show(this,
            "앱 설치 (허용 목록)", "체크한 앱을 winget으로 '모든 사용자용'으로 설치합니다. 설치 전에 저장소에 있는지 확인합니다. 유료 앱의 라이선스 입력·로그인은 직접 하세요.",
            labels, okText: "체크한 앱 설치"));
        if (picked == null || picked.Count == 0) { c.Echo("설치하지 않았습니다."); return; }
        if (!c.Confirm($"{picked.Count}개 앱을 설치합니다:\n{string.Join("\n", picked.Select(i => "• " + cat[i].Name))}\n\n설치할까요?"))
        { c.Echo("취소했습니다."); return; }
        int ok = 0;
        // Success is counted by the result text starting with "성공". If InstallAppAsync changes its
        // wording, the total breaks. The ids come from the allow list shown above, so it is
        // required again here.
        foreach (int i in picked) { var r = await cc.InstallAppAsync(cat[i].Id, null, requireCatalog: true, ct: c.Ct); c.Echo("  " + cat[i].Name + ": " + r); if (r.StartsWith("성공", StringComparison.Ordinal)) ok++; }
        c.Echo($"결과: {ok}/{picked.Count}개 성공. 설치한 앱은 다음 '변경 확인'에서 '프로그램 설치'로 보이니, 일부러 설치한 것이면 '의도한 변경으로 승인'하세요.");
    }

    private Task AddCatalogAppAsync(Ctx c)
    {
        var id = c.Ask("추가할 앱의 winget ID (예: 7zip.7zip). 정확한 ID는 명령 프롬프트에서 'winget search 이름'으로 찾을 수 있습니다.");
        if (string.IsNullOrWhiteSpace(id)) { c.Echo("취소했습니다."); return Task.CompletedTask; }
        var name = c.Ask("목록에 보일 이름 (비우면 ID)") ?? "";
        // AddCustom returns null on success and error text otherwise. The id is trimmed here but
        // the name is passed as typed.
        var err = Zennerix.Core.Inventory.AppCatalog.AddCustom(_paths.AppCatalogFile, id.Trim(), name);
        c.Echo(err ?? "설치 허용 목록에 추가했습니다: " + id.Trim());
        return Task.CompletedTask;
    }

    private FlowLayoutPanel ConnectGuideCard((string Section, string Icon, (string Title, Func<Ctx, Task> Run)[] Actions) section)
    {
        var st = RemoteState.Load(RemoteAgent.StateFile(_paths));
        var steps = ConnectGuide.Steps(ConnectGuide.From(st,
            Commands.NewSigners(_paths).Count, _clock.Now));
        // The height is a 64 px header plus 62 px per step, so 4 steps give 312. This must match
        // the y step below.
        var card = new Card { Width = 980, Height = 64 + steps.Count * 62, Margin = new Padding(0, 0, 16, 14), Tag = "wide" };
        card.Controls.Add(CardTitle("따라하기 — 휴대폰으로 원격 점검까지", 16, 12));
        card.Controls.Add(new Label
        {
            Text = ConnectGuide.Summary(steps), Location = new Point(16, 38), Size = new Size(900, 20),
            ForeColor = MainForm.Navy, BackColor = Color.White, Font = new Font("Malgun Gothic", 9.5F, FontStyle.Bold),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        });
        int y = 64;
        foreach (var s in steps)
        {
            var col = s.State == ConnectGuide.State.Done ? Green : s.State == ConnectGuide.State.Ready ? Navy : Ink2;
            card.Controls.Add(new Label { Text = ConnectGuide.Mark(s.State), Location = new Point(16, y + 2), Size = new Size(28, 26),
                ForeColor = col, BackColor = Color.White, Font = new Font("Malgun Gothic", 13F, FontStyle.Bold) });
            card.Controls.Add(new Label { Text = $"{s.No}. {s.Title}", Location = new Point(48, y + 2), Size = new Size(200, 24),
                ForeColor = col, BackColor = Color.White, Font = new Font("Malgun Gothic", 10.5F, FontStyle.Bold) });
            card.Controls.Add(new Label { Text = s.Detail, Location = new Point(48, y + 26), Size = new Size(690, 34),
                ForeColor = Ink2, BackColor = Color.White, Font = new Font("Malgun Gothic", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right });
            if (s.Button is { } target)
            {
                var item = section.Actions.FirstOrDefault(i => i.Title == target);
                // FirstOrDefault on a tuple yields a default tuple whose Run is null when no
                // action has this title. In that case no button is added.
                if (item.Run != null)
                {
                    // For the server step, the label is "연결하기" when no remote state is saved and
                    // "지금 보내기" otherwise. Every other target gets "서명자 믿기". A Ready step is
                    // highlighted.
                    var b = FlatButton(target == "서버 연결 (원격)"
                        ? (st == null ? "연결하기" : "지금 보내기") : "서명자 믿기", s.State == ConnectGuide.State.Ready);
                    b.Location = new Point(card.Width - 200, y + 6); b.Size = new Size(180, 36);
                    b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                    // After the action runs, the page is rebuilt only if the user is still on this
                    // section. That refreshes the step states without pulling the user back from
                    // another page.
                    b.Click += async (_, _) => { await RunAsync(target, item.Run); if (_current == section.Section) ShowPage(section.Section); };
                    _actions.Add(b);
                    card.Controls.Add(b);
                }
            }
            y += 62;
        }
        var w = Flow(); w.Controls.Add(card);
        return w;
    }

    // 모의 실행 체크박스의 색과 글자 — 켜짐(앰버) / 꺼짐(녹색):
    // 글자만으로 구별이 되던 것을, 색으로도 즉시 알립니다.
    private void UpdateDryLook()
    {
        bool dry = _dryRun.Checked;
        _dryRun.Text = dry ? DryOnText : DryOffText;
        _dryRun.BackColor = dry ? Color.FromArgb(255, 243, 223) : Color.FromArgb(230, 246, 238);
        _dryRun.ForeColor = dry ? Amber : Green;
        _dryRun.FlatAppearance.BorderColor = dry ? Amber : Green;
        _dryRun.FlatAppearance.BorderSize = 2;
        // With the checked colour equal to BackColor, the checked state shows the amber or green
        // fill instead of a separate checked colour.
        _dryRun.FlatAppearance.CheckedBackColor = _dryRun.BackColor;
    }

    private long ChangeLogSize()
    { try { return new FileInfo(_paths.ChangeLogFile).Length; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; } }

    // 조치 버튼 제목 → 가드 이름("followup"·"batch"·"plan"·"tool:제목"), 해당 없으면 null.
    private static string? GateFor(string title) => title switch
    {
        FollowUpTitle => "followup",
        AutoBatchTitle => "batch",
        "수정 계획 보기·승인" => "plan",
        BrowserTitle or BootApplyTitle or "자격 증명 보호 (LSA·WDigest)" or LoadTitle or MoveTitle or SenseTitle
            or RestartTitle or AsrTitle or CanaryWideTitle or LoggingTitle or CfaTitle => "tool:" + title,
        _ => null,
    };

    // 이미 실행해 잠긴 조치면 버튼을 끄고 표시와 도움말을 붙입니다.
    private void Gate(Button b, string gate)
    {
        // This only ever disables. A button that is not locked keeps its current state.
        if (!Zennerix.Core.Remediation.Remedy.Locked(CurrentRemedy(), gate)) return;
        b.Enabled = false; _locked.Add(b);
        // The check stops the suffix from being added twice when Gate runs again on the same
        // button.
        if (!b.Text.Contains("다시 점검 후", System.StringComparison.Ordinal)) b.Text += " — 실행함 (다시 점검 후)";
        _lockTip.SetToolTip(b, Zennerix.Core.Remediation.Remedy.LockedText(b.Text));
    }
}
