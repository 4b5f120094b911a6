using DravoRia.Platform;
using Zennerix.Core.Changes;
using Zennerix.Core.Diagnostics;
using Zennerix.Core.Incidents;
using Zennerix.Core.Planning;
using Zennerix.Core.Remediation;
using Zennerix.Core.Safety;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

#pragma warning disable CA1416 // Windows 전용 UI
namespace DravoRia.Gui;

/// <summary>
/// Zennerix 메인 창.
/// </summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns true only when the backup ran and the restore drill passed. Cancelling, failed
    /// setup, a dry run, a missing drill result and a failed drill all return false.
    /// </summary>
    private async Task<bool> BackupWizardAsync(Ctx c)
    {
        var center = Center(c);
        // Drive setup is offered only when no configuration exists yet. Otherwise the wizard goes
        // straight to the backup step.
        if (center.LoadConfig() is null)
        {
            if (!c.Confirm("① 백업할 외장 드라이브가 아직 등록되지 않았습니다.\n" + "외장 하드·USB 를 꽂은 뒤 [예]를 누르면 드라이브를 고르는 창이 나옵니다 (드라이브를 지우거나 포맷하지 않음).\n\n" + "등록할까요?"))
            {
                c.Echo("취소했습니다 (바꾼 것 없음).");
                return false;
            }
            var setup = await center.SetupAsync(null, c.Confirm, c.Ask, c.Ct, Choose);
            if (!setup)
            {
                c.Echo("백업 드라이브를 등록하지 못해 여기서 멈춥니다.");
                return false;
            }
        }
        if (!c.Confirm("② 지금 백업합니다: Windows 설정·설치 앱 목록·개인 파일(문서·바탕 화면·사진 등)을 백업 드라이브로 복사합니다.\n" + "원본은 바꾸지 않습니다. 파일이 많으면 시간이 걸릴 수 있습니다.\n\n시작할까요?"))
        {
            c.Echo("취소했습니다.");
            return false;
        }
        var run = await center.BackupAsync(true, false, c.Ct);
        Result(c, run);
        if (c.DryRun) return false;   // 모의 실행은 기록하지 않으므로 확인할 것도 없다
        c.Echo("③ 복원 검증: 백업한 파일 중 일부를 끝까지 읽어 원본과 같은지 확인합니다 (바꾸지 않음)...");
        var drill = await center.DrillAsync(c.Ct);
        if (drill is null) { c.Echo("복원 검증을 하지 못했습니다 — [백업 상태]에서 확인하세요."); return false; }
        if (!drill.Passed) { c.Echo("※ 복원 검증 실패: 백업 드라이브 상태를 확인하고 [지금 백업] 뒤 다시 검증하세요."); return false; }
        c.Echo("백업과 복원 검증까지 끝났습니다. 앞으로는 서비스가 주기적으로 복원 검증을 합니다.");
        return true;
    }

    private async Task RestoreWizardAsync(Ctx c)
    {
        var center = Center(c);
        // 순서: 파일 꺼내기 → 앱 다시 설치 → 드라이버 다시 설치 → 복구 키
        int? pick = Choose("무엇을 되살릴까요? (모두 백업 드라이브에서 가져옵니다. 지금 PC 의 파일을 덮어쓰지 않습니다)", new[]
        {
            "지운 파일·예전 파일 꺼내기 → 바탕 화면의 새 폴더로 복사",
            "새 PC·초기화 뒤 앱 다시 설치 (백업한 앱 목록 중 없는 것만)",
            "새 PC·초기화 뒤 드라이버 다시 설치 (복원 지점 먼저)",
            "BitLocker 복구 키 보기 (복구 키를 묻는 화면이 나올 때)" });
        // A closed dialog gives null, which falls to the default branch.
        switch (pick)
        {
            case 0: await RestoreFilesAsync(c); break;
            case 1: await center.RestoreAppsAsync(c.Confirm, c.Ct); break;
            case 2: await center.RestoreDriversAsync(c.Confirm, c.Ct); break;
            case 3: await center.ShowKeyAsync(c.Confirm, c.Ct); break;
            default: c.Echo("취소했습니다."); break;
        }
    }

    // 조치 항목의 따라하기 단계를 보여 주고, 끝까지 따라 했으면 '조치함'으로 표시한다
    private Task GuideAsync(Ctx c, string key)
    {
        var rem = CurrentRemedy();
        var item = rem?.Items.FirstOrDefault(x => x.Key == key);
        if (rem is null || item is null) return Task.CompletedTask;
        // An empty SettingsUri means the step dialog gets no open-settings action.
        Action? open = item.SettingsUri.Length == 0 ? null : () =>
        {
            // Start tracking on the first open only, then record every settings page opened while
            // following steps.
            _remedyWindows ??= OpenedWindows.Begin();
            OpenPath(item.SettingsUri);
            _remedyWindows.Opened(item.SettingsUri);
        };
        var done = Invoke(() => StepDialog.Show(this, item.KbTitle.Length > 0 ? item.KbTitle : item.Item, item.Summary, item.Steps, item.SettingsLabel, open));
        if (!done) { c.Echo("따라하기를 멈췄습니다. 나중에 이어서 하세요 (바꾼 것 없음)."); return Task.CompletedTask; }
        var note = $"따라하기 {item.Steps.Count}단계 완료";
        Remedy.MarkUserDone(rem, key, note, _clock.Now, _simple ? SimpleApprover : "사용자", source: "manual");
        SaveRemedy(rem);
        // Only items tied to a KB type add a note, and only to the first open incident of that
        // type. The lambda returns false when none is open.
        if (item.KbId.Length > 0)
            IncidentRecorder.Update(_paths, f =>
            {
                var inc = f.Items.FirstOrDefault(x => x.IsOpen && x.TypeId == item.KbId);
                return inc is not null && IncidentEngine.AddNote(f, inc.Id, note, DateTime.UtcNow, true);
            });
        c.Echo($"'{item.Item}' — {note}. 해결 여부는 [다시 점검해서 결과 확인]에서 실제 값으로 판정합니다.");
        return Task.CompletedTask;
    }

    // ---- 장애조치 설정 도우미 되돌리기 -------------------------------------------------

    private async Task HelperRevertAsync(Ctx c, string? kind = null)
    {
        var helper = Helper(c);
        var al = helper.Active();

        // Keep each change's index in the unfiltered list, because the filtering by kind would
        // otherwise lose it.
        var idx = al.Select((x, n) => (Ch: x, N: n)).Where(t => kind is null || t.Ch.Kind == kind).ToList();
        if (idx.Count == 0) { c.Echo("설정 도우미로 바꾼 것이 없습니다."); return; }
        var picked = Invoke(() => ChecklistDialog.Show(this, HelperRevertTitle, "체크한 것을 바꾸기 전 상태로 되돌립니다 (UAC 는 재부팅 뒤 적용 · 닫은 프로그램은 다시 열기).",
            idx.Select(t => SettingHelper.Describe(t.Ch)).ToList(), idx.Select(_ => true).ToList(), "체크한 것 되돌리기", false, true));
        if (picked is null || picked.Count == 0) { c.Echo("취소했습니다."); return; }
        var approver = BootApprover(c);
        if (approver is null) return;
        // Dialog row k maps back through idx to the item's position N in the full Active() list,
        // and N + 1 is what gets sent. For example, with Active() = [uac, restart, uac] and kind
        // "uac", idx holds N = 0 and 2, so checking the second row sends 3.
        await helper.RevertAsync(picked.Select(k => idx[k].N + 1).ToHashSet(), approver, c.Ct);
    }

    private Task HelperStatusAsync(Ctx c) { Helper(c).Status(); return Task.CompletedTask; }

    private async Task HelperFromRemedyAsync(Ctx c, string key, string kind)
    {
        var ok = await HelperApplyAsync(c, kind);
        if (!ok || c.DryRun) return; // 취소 또는 모의 실행 — 현재 조치 판정은 그대로 둔다
        if (CurrentRemedy() is not { } rem) return;
        var approver = _simple ? SimpleApprover : "설정 도우미";
        Remedy.MarkUserDone(rem, key, $"설정 도우미: {SettingHelper.KindTitle(kind)} (되돌리기 가능)", _clock.Now, approver, source: $"helper:{kind}");
        SaveRemedy(rem);
        // These kinds take effect only after a restart, so the user is told to restart before
        // rechecking.
        c.Echo(kind is "uac" or "restart" or "lsa"
            ? "'조치함'으로 표시했습니다. PC 를 다시 시작한 뒤 [다시 점검해서 결과 확인]에서 실제 값으로 판정합니다."
            : "'조치함'으로 표시했습니다. 해결 여부는 [다시 점검해서 결과 확인]에서 실제 값으로 판정합니다.");
    }

    // ---- 장애 대응 --------------------------------------------------
    // 예방 제안·조치 학습·전체 장애 기록은 CLI 인자를 그대로 넘기는 타일이다.
    private (string Text, Func<Ctx, Task> Run)[] IncidentTiles() => new (string, Func<Ctx, Task>)[]
    {
        ("재발 예방 제안", c => { Commands.Incidents(_paths, _clock, new[] { "prevent" }, c.Echo); return Task.CompletedTask; }),
        ("조치 효과 학습 결과", c => { Commands.Incidents(_paths, _clock, new[] { "learn" }, c.Echo); return Task.CompletedTask; }),
        ("전체 장애 기록", c => { Commands.Incidents(_paths, _clock, new[] { "all" }, c.Echo); return Task.CompletedTask; }),
    };
    /// <summary>
    /// Builds the incidents page: KPI row, incident list with detail pane and actions, then the
    /// CLI-backed tiles.
    /// </summary>
    private void BuildIncidents()
    {
        var now = DateTime.UtcNow;
        var doc = IncidentRecorder.Read(_paths);
        var fleet = IncidentRecorder.FleetStats(_paths);
        var open = doc.Items.Where(i => i.IsOpen).ToList();
        var stats = IncidentEngine.Learn(doc, now);
        int tried = stats.Sum(s => s.N), worked = stats.Sum(s => s.Worked);
        // Only episodes in the last 30 days that fall strictly after FirstSeen count, so the first
        // occurrence is never a recurrence. Episodes at FirstSeen, day -20 and day -5 give 2.
        int recurs = doc.Items.Sum(i => i.Episodes.Count(t => t >= now.AddDays(-30) && t > i.FirstSeen));
        var prevs = IncidentEngine.Prevent(doc, now, fleet);

        var kpis = Flow();
        kpis.Controls.Add(Kpi("열린 장애", open.Count.ToString(), open.Count == 0 ? "지금 처리할 장애 없음" : $"위험·긴급 {open.Count(i => i.Severity is "위험" or "긴급")}건",
            open.Count == 0 ? "green" : open.Any(i => i.Severity is "위험" or "긴급") ? "red" : "amber"));
        kpis.Controls.Add(Kpi("30일 재발", recurs.ToString(), "해결 뒤 30일 안에 다시 생긴 횟수", recurs == 0 ? "green" : "amber"));
        kpis.Controls.Add(Kpi("조치 효과", tried == 0 ? "-" : $"{(double)worked / tried:P0}", tried == 0 ? "판정된 조치 없음 (조치 뒤 7일 관찰)" : $"효과 {worked} / 판정 {tried}건",
            tried == 0 ? "gray" : worked * 2 >= tried ? "green" : "amber"));
        kpis.Controls.Add(Kpi("예방 제안", prevs.Count.ToString(), prevs.Count == 0 ? "반복되는 장애 없음" : "90일 안에 반복된 장애 유형",
            prevs.Count == 0 ? "gray" : "blue"));

        var list = new Card { Width = 980, Height = 470, Margin = new Padding(0, 0, 16, 16), Tag = "wide" };
        list.Controls.Add(CardTitle("장애 목록", 16, 12));
        var view = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
            BorderStyle = BorderStyle.FixedSingle, Location = new Point(16, 44), Size = new Size(IncidentListWidth, 360),
            Font = new Font("Malgun Gothic", 9.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom };
        view.Columns.Add("상태", 92); view.Columns.Add("장애", 190); view.Columns.Add("횟수", 48); view.Columns.Add("마지막", 92);
        // 처리 중이던 장애를 먼저, 최근 30일 안에 해결된 것을 나중에 보낸다(그 밖의 오래된 해결 기록은 여기에 보이지 않음)
        var rows = doc.Items
            .Where(i => i.IsOpen || (i.ResolvedAt is { } r && r >= now.AddDays(-30)))
            .OrderByDescending(i => i.IsOpen).ThenByDescending(i => i.LastSeen).ToList();
        foreach (var x in rows)
        {
            var item = new ListViewItem(new[] { x.StateText, x.Title, x.Count.ToString(), x.LastSeen.ToLocalTime().ToString("MM-dd HH:mm") })
            {
                // The incident id is read back by the selection handler and by the reselect at the
                // end of the build.
                Tag = x.Id,
                ForeColor = !x.IsOpen ? Mute : x.Severity is "위험" or "긴급" ? Red : x.Recurrences > 0 ? Amber : Ink,
            };
            view.Items.Add(item);
        }
        var detail = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true,
            BackColor = Color.FromArgb(250, 251, 252), BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(462, 44), Size = new Size(502, 360), Font = new Font("Malgun Gothic", 9.5f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            Text = rows.Count == 0
                ? "기록된 장애가 없습니다.\r\n\r\n실시간 감시 알림, '지금 점검'의 위험·주의 항목이 생기면 여기에 장애로 모입니다.\r\n"
                  + "같은 종류는 하나로 묶고, 해결 뒤 30일 안에 다시 생기면 '재발'로 표시합니다."
                : "왼쪽에서 장애를 고르면 원인 분석 · 추천 수리 · 조치 순서 · 조치 기록 · 재발 예측을 보여 줍니다."
        };
        // 장애 목록에서 행을 고르면 같은 창에 분석이 나온다(바꾸지 않음)
        view.SelectedIndexChanged += (_, _) =>
        {
            if (view.SelectedItems.Count == 0) return;
            _selIncident = (string)view.SelectedItems[0].Tag!;
            // Re-read the records on each selection instead of using the doc from page build, so
            // actions taken since then show up.
            var doc = IncidentRecorder.Read(_paths);
            var x = IncidentEngine.Find(doc, _selIncident);
            detail.Text = x is null ? "" : string.Join("\r\n",
                IncidentEngine.Render(doc, x, DateTime.UtcNow, IncidentRecorder.FleetStats(_paths), ChangeAnalysis.Causes(ChangeCenter.Read(_paths))));
        };
        list.Controls.Add(view); list.Controls.Add(detail);

        // 선택한 장애에 대한 액션 — 추천 수리 · 직접 고친 내용 기록 · 메모 · 해결
        int bx = 16;
        foreach (var (text, run, primary) in new (string, Func<Ctx, Task>, bool)[]
        {
            ("추천 수리 실행", RunRecommendedAsync, true),
            ("직접 고친 내용 기록", c => NoteAsync(c, true), false),
            ("메모", c => NoteAsync(c, false), false),
            ("해결 처리", ResolveIncidentAsync, false),
        })
        {
            var b = FlatButton(text, primary);
            b.Location = new Point(bx, 418); b.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Rebuild the page after the action so the list and KPIs reflect it, but only if the
            // user is still on this page.
            b.Click += async (_, _) => { await RunAsync(text, run); if (_current == IncidentsPage) ShowPage(IncidentsPage); };
            _actions.Add(b); list.Controls.Add(b);
            // Buttons are laid out left to right with a 24 px gap, and the label follows the last
            // one.
            bx += b.PreferredSize.Width + 24;
        }
        list.Controls.Add(new Label { Text = "판단 = 규칙·통계 (이 PC와 서버 기록만, 외부 AI 없음)", AutoSize = true, ForeColor = Mute, BackColor = Color.White, Location = new Point(bx + 8, 426), Anchor = AnchorStyles.Bottom | AnchorStyles.Left });

        var row1 = Flow(); row1.Controls.Add(list);
        var row2 = Flow();
        foreach (var (text, run) in IncidentTiles()) row2.Controls.Add(ActionTile(text, run, false));
        Stack(kpis, row1, row2);
        // Selecting the row raises SelectedIndexChanged, which refills the detail box after a
        // rebuild. An incident hidden from rows (resolved over 30 days ago) stays in _selIncident,
        // and Selected() still finds it.
        if (_selIncident is not null)
            foreach (ListViewItem item in view.Items)
                if ((string)item.Tag! == _selIncident) { item.Selected = true; item.EnsureVisible(); break; }
    }

    /// <summary>
    /// Returns null, after telling the user to choose, when nothing is selected or the selected id
    /// no longer exists in the records.
    /// </summary>
    private Incident? Selected(Ctx c)
    {
        var doc = IncidentRecorder.Read(_paths);
        var x = _selIncident is null ? null : IncidentEngine.Find(doc, _selIncident);
        if (x is null) c.Echo("먼저 장애 목록에서 장애를 고르세요.");
        return x;
    }

    private async Task RunRecommendedAsync(Ctx c)
    {
        var x = Selected(c);
        if (x is null) return;
        var doc = IncidentRecorder.Read(_paths);
        var options = IncidentEngine.Recommend(doc, x, DateTime.UtcNow, IncidentRecorder.FleetStats(_paths));
        // Prefer the first option that has not failed on this PC; if every option failed here,
        // fall back to the first one anyway. No options gives null.
        var pick = options.FirstOrDefault(o => !o.FailedHere) ?? options.FirstOrDefault();
        if (pick is null)
        {
            c.Echo($"'{x.Title}'은(는) Zennerix가 대신 할 수 있는 수리가 없습니다. 상세의 [조치 순서]를 따라 직접 조치한 뒤 '직접 고친 내용 기록'을 누르세요.");
            return;
        }
        // Manual returns null for fixes the program cannot perform, such as a reboot.
        var plan = FixPlanBuilder.Manual(pick.Fix.ToString(), _clock.Now, AgentPaths.AppVersion);
        if (plan is null)
        {
            c.Echo($"'{pick.Title}'은(는) 직접 해야 합니다 (예: 재부팅은 작업을 저장한 뒤 직접). 한 뒤 '직접 고친 내용 기록'을 누르세요.");
            return;
        }
        var item = plan.Items[0];
        if (!c.Confirm($"장애: {x.Title}\n추천 수리: {item.Title} (위험도 {FixCatalog.Korean(item.Risk)}, {item.Minutes})\n추천 이유: {pick.Basis}\n\n바뀌는 것: {item.Change}\n\n실행할까요?")) { c.Echo("취소했습니다. 아무것도 바꾸지 않았습니다."); return; }
        if (c.DryRun) c.Echo("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");
        // Applies item 1 only, which is the plan.Items[0] shown in the confirmation.
        var run = await Engine(c).ApplyAsync(plan, [1], c.Ct, true);
        // A blocked run reports only the reason and no item status.
        if (run.Blocked is not null) { c.Echo(run.Blocked); return; }
        c.Echo($"{item.Title}: {run.Plan.Items[0].Status}");
        c.Echo("결과를 장애 조치 기록에 남겼습니다. 24시간 동안 다시 생기지 않으면 자동으로 '해결', 7일 뒤 효과를 판정해 다음 추천에 반영합니다.");
        if (run.NeedReboot) c.Echo("재부팅해야 적용됩니다. 열린 작업을 저장한 뒤 직접 재부팅하세요.");
    }
}
#pragma warning restore CA1416
