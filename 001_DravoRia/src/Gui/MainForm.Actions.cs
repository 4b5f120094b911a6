using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DravoRia.Platform;
using Zennerix.Core.Insight;
using Zennerix.Core.Licensing;
using Zennerix.Core.Planning;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

public sealed partial class MainForm : Form
{
    /// <summary>과정창에 한 줄 보입니다. 다른 스레드에서 불려도 됩니다(화면 갱신은 화면 스레드에서).</summary>
    void EchoUi(string line)
    {
        // BeginInvoke does not wait, so a worker thread is never held up by screen updates.
        if (InvokeRequired) { BeginInvoke(() => EchoUi(line)); return; }
        _log.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// 조치 일지의 "시작" 한 줄 — 창·명령이 멎어도 시간 줄이 남도록 종료 기록보다 먼저 씁니다.
    /// </summary>
    void JournalStart(string title, string gate, bool dry, string runId) =>
        RunJournal.Write(_paths.LogDir, new RunEvent
        {
            At = DateTime.Now, RunId = runId, Source = "gui", Title = title,
            Mode = _simple ? "간편" : "전문가",
            Dry = dry, Gate = gate ?? "", Result = "시작", Session = CurrentRemedy()?.Id ?? "",
        });

    /// <summary>
    /// 조치 일지 한 줄 — 어디에서 했는지(source)와 화면과 같은 과정 줄(Lines, 빈 줄 제외)을 남깁니다.
    /// </summary>
    void Journal(string title, string gate, bool dry, string result, string? error, bool? changed,
                 double seconds, string session, List<string> lines, string runId = "") =>
        RunJournal.Write(_paths.LogDir, new RunEvent
        {
            At = DateTime.Now, RunId = runId, Source = "gui", Title = title, Mode = _simple ? "간편" : "전문가",
            Dry = dry, Gate = gate ?? "", Result = result, Error = error, Changed = changed,
            Seconds = Math.Round(seconds, 1), Session = session,
            Lines = lines.Where(l => l.Length > 0).ToList(),
        });

    /// <summary>창을 앞으로 꺼낸 채 묻습니다(트레이로 숨어 있어도 질문이 보이도록). 화면 스레드에서 불립니다.</summary>
    bool Confirm(string question)
    {
        // Invoke waits until the dialog closes, so the Yes/No answer comes back to the flow that
        // asked. The default button is No, so pressing Enter declines.
        return Invoke(() =>
        {
            ToFront();
            return MessageBox.Show(this, question, "Zennerix — 확인", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        });
    }

    /// <summary>한 줄을 입력창에서 받습니다.</summary>
    string? Ask(string question) => Invoke(() => { ToFront(); return InputDialog.Show(this, question); });

    /// <summary>고를 항목을 입력칸 없이 보여 줍니다.</summary>
    int? Choose(string question, IReadOnlyList<string> items) =>
        Invoke(() => { ToFront(); return ChoiceDialog.Show(this, question, items); });

    /// <summary>창을 앞으로(트레이에 숨어 있어도) 꺼내고 포커스를 줍니다.</summary>
    void ToFront()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        var top = TopMost;
        // Raising TopMost and then restoring the saved value brings the window above other apps
        // without leaving it pinned on top afterwards.
        TopMost = true;
        Activate();
        TopMost = top;
    }

    /// <summary>
    /// Each call builds a new instance that uses this run's dry-run flag, echo and progress.
    /// </summary>
    AgentEngine Engine(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo) { Progress = c.Progress };
    BackupCenter Center(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo, withPath: false) { Progress = c.Progress };
    AssetCenter Assets(Ctx c) => new(_paths, _clock, c.DryRun, c.Echo) { Progress = c.Progress };

    async Task AppUpdatesAsync(Ctx c)
    {
        var center = Assets(c);
        var (apps, sourceNote) = await center.ListUpdatesAsync(c.Ct);
        if (sourceNote != null) c.Echo(sourceNote);
        if (apps.Count == 0) return;
        c.Echo($"업데이트 가능한 앱 {apps.Count}개");
        AssetCenter.PrintUpdates(apps, c.Echo);
        var items = apps.Select(a => $"{a.Name}   {a.Version} → {a.Available}").ToList();
        var picked = Invoke(() => ChecklistDialog.Show(this, "앱 업데이트",
            "업데이트할 앱만 체크하세요. 해당 앱이 실행 중이면 닫히거나 다시 시작될 수 있습니다. 하나씩 순서대로 설치합니다.", items));
        if (picked == null || picked.Count == 0)
        {
            c.Echo("업데이트하지 않았습니다."); return;
        }
        // Each picked value is an index into apps, which is valid because the items were built
        // from apps in the same order.
        var done = await center.UpdateAsync(picked.Select(i => apps[i]).ToList(), c.Ct);
        c.Echo($"결과: {done}/{picked.Count}개 성공");
    }

    /// <summary>진행바를 갱신합니다. null = 진행률을 모를 때(흐르는 막대).</summary>
    void SetProgress(int? pct, string stage)
    {
        if (InvokeRequired) { BeginInvoke(() => SetProgress(pct, stage)); return; }
        if (pct != null)
        {
            // The style is switched back only when the bar was in marquee mode.
            if (_busy.Style != ProgressBarStyle.Continuous) _busy.Style = ProgressBarStyle.Continuous;
            // ProgressBar.Value throws outside its range, so the value is clamped. The label still
            // shows the raw number, e.g. 120 draws a full bar and "120%".
            _busy.Value = Math.Clamp(pct.Value, 0, 100);
            _pct.Text = $"{pct.Value}%";
        }
        else
        {
            _busy.Style = ProgressBarStyle.Marquee;
            _pct.Text = "";
        }
        _running.Text = stage;
    }

    static void Result(Ctx c, BackupRun r)
    {
        c.Echo("");
        // When no backup ran, only the summary is shown, without the result prefix.
        c.Echo(r.Ran ? "백업 결과: " + r.Summary : r.Summary);
    }

    // ----- 점검·수정 흐름(점검 → 승인 → 계획) -----

    async Task DiagnoseAsync(Ctx c)
    {
        c.Echo("점검 중... (시스템은 바꾸지 않습니다)");
        var report = await Engine(c).DiagnoseAsync(c.Ct);
        Commands.PrintDiagnosis(report, c.Echo);
        StartRemedy(report.Results, c);
        // 결과는 오른쪽 '점검·조치' 화면에 있습니다 — 그리로 옮겨 줍니다.
        BeginInvoke(() => ShowPage(RemedyPage));
    }

    async Task PlanAsync(Ctx c)
    {
        var plan = PlanStore.Load(_paths.PlanFile);
        if (plan == null || plan.Items.Count == 0)
        {
            c.Echo("승인 대기 중인 수정 계획이 없습니다. 먼저 '지금 점검'을 누르세요."); return;
        }
        var picked = Invoke(() => PlanDialog.Show(this, plan));
        if (picked == null || picked.Count == 0)
        {
            c.Echo("승인하지 않았습니다. 아무것도 바꾸지 않았습니다."); return;
        }
        if (c.DryRun) c.Echo("※ 모의 실행: 실제로는 아무것도 바꾸지 않고 기록만 남깁니다.");

        var run = await Engine(c).ApplyAsync(plan, picked, c.Ct);
        if (run.Blocked != null) { c.Echo(run.Blocked); return; }

        c.Echo("");
        c.Echo("수정 결과");
        foreach (var it in run.Plan.Items)
        {
            c.Echo($"  {it.No}. {it.Title}: {it.Status}");
        }
        if (run.NeedReboot)
        {
            c.Echo("재부팅해야 적용되는 항목이 있습니다. 열린 작업을 저장한 뒤 직접 재부팅하세요.");
        }
    }

    // ----- 무료판 갱신(사용자 확인 → 온라인 갱신 기본 → 파일 폴백) -----

    /// <summary>
    /// 운영자에게 무료 기간 연장 요청 — 무료판 갱신처럼 보낼 내용을 미리 보여 주고 동의를 받은 뒤 보냅니다.
    /// 이미 보낸 요청이 있으면 그 결과만 확인합니다.
    /// </summary>
    async Task FreeAskAsync(Ctx c)
    {
        if (FreeLicense.ServerManaged(_paths))
        {
            c.Echo("이 PC는 회사 서버·클라우드에 연결돼 있습니다. 이용 기간·PC 대수는 콘솔 › 라이선스에서 요청하세요."); return;
        }
        var state = FreeLicense.State(_paths, _clock.Now);
        if (state.RequestId.Length > 0)
        {
            // When the status check returns null, the locally stored request id and send time are
            // shown instead.
            c.Echo(await FreeLicense.CheckAskAsync(_paths, _clock.Now, c.Ct)
                   ?? $"이미 보낸 요청 {state.RequestId}이(가) 처리를 기다리고 있습니다 ({(state.RequestAt?.ToLocalTime()):MM-dd HH:mm} 보냄).");
            return;
        }
        c.Echo(FreeLicense.Status(_paths, _clock.Now).Text);
        var who = c.Ask("운영자에게 무료 기간 연장을 요청합니다.\n이름(또는 회사 이름)을 적어 주세요 (운영자가 누구인지 알 수 있게, 비워도 됨).");
        if (who == null) { c.Echo("취소했습니다."); return; }
        var contact = c.Ask("연락처(이메일 또는 전화)를 적어 주세요. 운영자가 확인이 필요할 때만 씁니다.");
        if (contact == null) { c.Echo("취소했습니다."); return; }
        // Indexes 0, 1 and 2 of the choice list map to 8, 12 and 24 months, so this array must
        // stay in the same order as the labels below.
        int[] choices = [8, 12, 24];
        var pick = Choose("연장 기간을 고르세요 (운영자가 확인하고 정합니다).", ["8개월 (기본)", "12개월", "24개월"]);
        if (pick == null) { c.Echo("취소했습니다."); return; }
        // Cancelling the note box does not abort; it becomes an empty note. Cancelling the name or
        // contact boxes above does abort, and an empty answer there is accepted.
        var note = c.Ask("운영자에게 남길 말 (선택, 예: 자동 갱신이 안 됩니다).") ?? "";

        // Passes false, so an extension request never includes the statistics that renewal can
        // add.
        var r = FreeLicense.Prepare(_paths, _clock.Now, false);
        // The privacy check runs before any preview, so nothing is shown or sent when it reports a
        // problem.
        var problem = FreeLicense.PrivacyProblem(r);
        if (problem != null) { c.Echo(problem); return; }
        var text = string.Join(Environment.NewLine, FreeRenewal.Preview(r))
            + Environment.NewLine + $"+ 이름: {who} · 연락처: {contact} · 원하는 기간: {choices[pick.Value]}개월 · 메모: {note}";
        var agreed = Invoke(() => ApprovalDialog.Show(this, "운영자에게 연장 요청 — 보낼 내용 확인", text, "동의하고 요청 보내기"));
        if (!agreed) { c.Echo("동의하지 않아 보내지 않았습니다."); return; }
        c.Progress(null, "운영자에게 요청 보내는 중");
        var sent = await FreeLicense.AskAsync(_paths, r, _clock.Now, who, contact, choices[pick.Value], note, c.Ct);
        c.Echo(sent ?? "운영자에게 연장 요청을 보냈습니다. 운영자가 처리하면 자동으로 적용됩니다 (하루 한 번 확인 · [연장 요청 결과 확인]으로 바로 확인).");
    }

    async Task FreeRenewAsync(Ctx c, bool online)
    {
        if (FreeLicense.ServerManaged(_paths))
        {
            c.Echo("이 PC는 회사 서버·클라우드에 연결돼 있어 무료판 갱신이 필요 없습니다."); return;
        }
        // With no online address configured, renewal falls back to writing a request file instead
        // of failing.
        if (online && FreeLicense.OnlineUrl().Length == 0)
        {
            c.Echo("온라인 갱신 주소가 아직 설정돼 있지 않아 '갱신 요청 파일 만들기'로 진행합니다.");
            online = false;
        }
        var stats = Choose("무료판 갱신 — 품질개선 통계 (선택)\n\n장애 유형별 건수와 조치 효과 통계(이름·경로 없는 숫자)를 함께 보내 Zennerix 조치 안내를 다듬는 데 쓰게 할까요?\n보내지 않아도 갱신과 모든 기본 기능은 그대로입니다. 보관 395일, 다음 갱신 때 '보내지 않음'을 고르면 철회됩니다.",
            ["보내지 않음 (기본)", "통계도 보냄 (동의)"]);
        if (stats == null) { c.Echo("취소했습니다. 아무것도 보내지 않았습니다."); return; }

        // Only the second item (index 1) means consent. Closing the chooser returns null and ends
        // the flow above.
        var report = FreeLicense.Prepare(_paths, _clock.Now, stats == 1);
        var problem = FreeLicense.PrivacyProblem(report);
        if (problem != null) { c.Echo(problem); return; }

        var text = string.Join(Environment.NewLine, FreeRenewal.Preview(report));
        var agreed = Invoke(() => ApprovalDialog.Show(this, "무료판 갱신 — 보낼 내용 확인", text, online ? "동의하고 보내기" : "동의하고 파일 만들기"));
        if (!agreed) { c.Echo("동의하지 않아 아무것도 보내지 않았습니다. 점검·안내·감시 알림은 계속 쓸 수 있습니다."); return; }

        if (online)
        {
            c.Progress(null, "공급자 서버로 보내는 중");
            var (err, soft) = await FreeLicense.SendAsync(_paths, report, _clock.Now, c.Ct);
            if (err == null) { c.Echo("보냈고 갱신했습니다. " + FreeLicense.Status(_paths, _clock.Now).Text); return; }
            c.Echo(err);
            // Only a soft failure goes on to the request file, reusing the same report the user
            // just approved. A hard failure stops after its message.
            if (!soft) return;
            c.Echo("온라인 갱신이 안 돼 '갱신 요청 파일 만들기'로 이어서 진행합니다 (방금 동의한 같은 내용, 이 PC 에만 저장).");
        }

        // The save dialog has to be shown on the UI thread, so it goes through Invoke.
        var file = Invoke(() =>
        {
            var name = FreeLicense.DefaultRequestFile(_clock.Now);
            using var dlg = new SaveFileDialog
            {
                Title = "갱신 요청 파일 저장",
                Filter = "Zennerix 갱신 요청 (*.mtrf)|*.mtrf",
                FileName = Path.GetFileName(name),
                InitialDirectory = Path.GetDirectoryName(name),
            };
            return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        });
        if (file == null) { c.Echo("저장을 취소했습니다."); return; }
        // The request file is written only after a path was chosen and the user agreed to its
        // contents.
        await Task.Run(() => FreeLicense.WriteRequest(file, report), c.Ct);
        c.Echo("갱신 요청 파일을 만들었습니다: " + file);
        c.Echo("이 파일을 Zennerix 공급자(받은 곳)에게 이메일로 보내세요. 받은 갱신 코드(MTRN1.… 또는 .mtrn 파일)를 'DravoRia free apply <코드|파일>' 또는 창의 '갱신 코드 넣기'로 넣으면 8개월 연장됩니다. 요청을 새로 만들면 이전 요청의 코드는 쓸 수 없습니다.");
    }

    // ----- 통합 백업 흐름 -----

    async Task ImageBackupAsync(Ctx c)
    {
        // The space preview runs off the UI thread before the confirmation that shows it.
        var check = await Task.Run(() => Center(c).ImageSpacePreview(), c.Ct);
        if (!c.Confirm("설정·파일 백업 뒤 시스템 이미지를 만듭니다. 30분~수 시간 걸립니다.\n\n" + check
            + "\n\n끝날 때까지 외장 드라이브를 뽑거나 포맷하지 마세요. 노트북은 충전기를 연결하세요.\n\n시작할까요?"))
        {
            c.Echo("취소했습니다."); return;
        }
        Result(c, await Center(c).BackupAsync(manual: true, image: true, c.Ct));
    }

    async Task RestoreFilesAsync(Ctx c)
    {
        var center = Center(c);
        await center.RestoreAsync(null, c.Confirm, c.Ct);   // 어떤 폴더가 백업돼 있는지 보여 줌
        var folder = c.Ask("꺼낼 폴더 이름을 입력하세요 (위 목록 중 하나, 예: Documents):");
        // A blank name is treated as a cancel. The name is trimmed before the restore.
        if (string.IsNullOrWhiteSpace(folder)) { c.Echo("취소했습니다."); return; }
        await center.RestoreAsync(folder.Trim(), c.Confirm, c.Ct);
    }

    /// <summary>
    /// 이 파일이 설치된 버전보다 새 것이면 — 설치된 PC를 이 새 버전으로 업데이트할지 묻습니다.
    /// </summary>
    async Task OfferUpdateAsync()
    {
        if (Installer.IsReleaseCandidate || IsInstalledCopy()) return;   // RC는 운영 설치처럼 흉내내지 않음
        var installed = Installer.VersionOf(Installer.InstalledExe);
        var running = Installer.ThisVersion;
        // Offers nothing when either version is unknown, including when no installed copy exists,
        // or when the running file is not newer.
        if (installed is null || running is null || running <= installed) return;
        if (MessageBox.Show(this, $"설치된 Zennerix는 {installed}, 지금 연 파일은 {running} (새 버전)입니다.\n\n이 버전으로 업데이트할까요?\n· 서비스를 잠깐 멈췄다가 다시 시작합니다\n· 설정·점검 기록·서버 연결은 그대로입니다",
                "Zennerix — 업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            Echo($"업데이트하지 않았습니다. 나중에 왼쪽 '업데이트 ({installed} → {running})' 버튼으로 할 수 있습니다.");
            return;
        }
        await RunAsync("업데이트", async c =>
        {
            // Ensure runs before the change log is opened on ChangeLogFile.
            _paths.Ensure();
            var exec = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), c.DryRun, c.Echo);
            // Reinstalls the service only if one already exists. A first install from the button
            // always registers it.
            var ok = await new Installer(exec, c.Echo).InstallAsync(Installer.ServiceExists(), c.Ct);
            c.Echo(ok ? $"업데이트 완료: {Installer.VersionOf(Installer.InstalledExe)}. 이 창을 닫고 바탕화면의 Zennerix 아이콘으로 다시 여세요."
                      : "업데이트 중 일부가 실패했습니다. 변경 기록을 확인하세요: " + _paths.ChangeLogFile);
        });
    }

    async Task InstallAsync(Ctx c)
    {
        if (Installer.IsReleaseCandidate) { c.Echo("RC 시험본에서는 운영 설치·업데이트를 사용할 수 없습니다."); return; }
        if (!c.Confirm(Installer.InstallDir + " 에 설치하고 Windows 서비스(주간 점검·모니터링·자동 백업)를 등록합니다. 시작 메뉴와 바탕화면에 Zennerix 아이콘을 만듭니다.\n\n진행할까요?"))
        {
            c.Echo("취소했습니다."); return;
        }
        _paths.Ensure();
        var exec = new ChangeExecutor(new CsvChangeLog(_paths.ChangeLogFile, _clock), c.DryRun, c.Echo);
        var ok = await new Installer(exec, c.Echo).InstallAsync(withService: true, c.Ct);
        c.Echo(ok ? "설치 완료. 이 창을 닫고 바탕화면의 Zennerix 아이콘으로 다시 여세요."
                  : "설치 중 일부가 실패했습니다. 변경 기록을 확인하세요: " + _paths.ChangeLogFile);
    }

    void OpenLatestReport(Ctx c)
    {
        var dir = new DirectoryInfo(_paths.ReportDir);
        // GetFiles throws when the folder is missing, so a missing folder is treated as having no
        // reports. The newest file is chosen by last write time.
        var latest = Directory.Exists(_paths.ReportDir)
            ? dir.GetFiles("점검보고서_*.html").OrderByDescending(x => x.LastWriteTime).FirstOrDefault()
            : null;
        if (latest == null)
        {
            c.Echo("점검 보고서가 없습니다. 먼저 '지금 점검'을 누르세요."); return;
        }
        c.Echo("보고서 열기: " + latest.FullName);
        OpenPath(latest.FullName);
    }

    static void OpenPath(string path)
    {
        // UseShellExecute lets Windows open the file with its associated program. When no program
        // is associated, or the start fails, nothing happens.
        try { using var _ = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    // ----- 보조 -----

    string Edition() => "Zennerix PC · " + Zennerix.Core.Brand.PcConnection(
        Zennerix.Core.Remote.RemoteState.Load(RemoteAgent.StateFile(_paths)) is { Rejected: false } state ? state.ServerUrl : null);

    /// <summary>
    /// Trailing backslashes are trimmed and case is ignored, so "C:\X\" and "c:\x" match. A null
    /// ProcessPath never matches.
    /// </summary>
    static bool IsInstalledCopy() =>
        string.Equals(Path.GetDirectoryName(Environment.ProcessPath)?.TrimEnd('\\'),
            Installer.InstallDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
}
