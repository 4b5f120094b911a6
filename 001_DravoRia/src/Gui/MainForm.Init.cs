using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using DravoRia;
using DravoRia.Platform;
using Zennerix.Core;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;
using Zennerix.Core.Simple;

namespace DravoRia.Gui;

/// <summary>Zennerix 데스크톱 관리자 (Windows 전용).
/// 시스템을 바꾸는 작업은 실행 전에 확인을 묻고, 실시간 로그를 보여준다.</summary>
public sealed partial class MainForm : Form
{
    readonly AgentPaths _paths;
    readonly SystemClock _clock = new();
    readonly TextBox _log = new();
    readonly CheckBox _dryRun = new();
    readonly ToolTip _dryTip = new() { AutoPopDelay = 20000 };
    readonly ProgressBar _busy = new();
    readonly Label _pct = new();
    readonly Button _cancel = new();
    readonly Label _running = new();
    readonly List<Button> _actions = new();
    readonly HashSet<Button> _locked = new();
    readonly ToolTip _lockTip = new() { AutoPopDelay = 15000 };
    readonly List<(string Section, string Icon, (string Item, Func<Ctx, Task> Action)[] Items)> _sections = new();
    readonly Panel _content = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Bg };
    readonly Label _pageTitle = new() { AutoSize = true, Font = new Font("Malgun Gothic", 16f, FontStyle.Bold), ForeColor = Ink, Location = new Point(24, 12) };
    readonly Label _pageSub = new() { AutoSize = true, ForeColor = Mute, Location = new Point(26, 44) };
    readonly List<Button> _navButtons = new();

    string _current = Home;
    DashboardData _data = new();
    string? _remFile; string? _fix; DateTime? _applyAfter; int _remedyStep = 1;
    bool _simple = true;

    public MainForm() : this(new AgentPaths()) { }

    /// <summary>The window on the given data folder (tests use a scratch one).</summary>
    internal MainForm(AgentPaths paths)
    {
        _paths = paths;
        Text = $"{Edition()} — {AgentPaths.AppVersion}";
        try { var p = Environment.ProcessPath; if (p != null) Icon = Icon.ExtractAssociatedIcon(p); }
        catch (Exception e) when (e is ArgumentException or IOException) { /* 기본 아이콘 유지 */ }
        Font = new Font("Malgun Gothic", 10f);
        var scr = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Clamp the size to the working area of the screen under the cursor, so small displays
        // still fit the window and its minimum size.
        Width = Math.Min(1320, scr.Width); Height = Math.Min(900, scr.Height);
        MinimumSize = new Size(Math.Min(1040, scr.Width), Math.Min(680, scr.Height));
        StartPosition = FormStartPosition.CenterScreen;

        Section(RemedyPage,
            ("지금 점검", DiagnoseAsync),
            (FollowUpTitle, FollowUpAsync),
            ("수정 계획 보기·승인", PlanAsync));

        Section(HelperSection,
            (BootApplyTitle, c => BootApplyAsync(c)),
            (BootRevertTitle, BootRevertAsync),
            (BootStatusTitle, BootStatusAsync),
            (LoadTitle, async c => await LoadApplyAsync(c, Helper(c))),
            (MoveTitle, async c => await MoveApplyAsync(c, Helper(c))),
            (BrowserTitle, async c => await BrowserApplyAsync(c, Helper(c))),
            (SenseTitle, async c => await HelperApplyAsync(c, "sense")),
            (RestartTitle, async c => await RestartApplyAsync(c, Helper(c))),
            (AsrTitle, async c => await AsrApplyGuiAsync(c, Helper(c))),
            (LoggingTitle, async c => await HelperApplyAsync(c, "logging")),
            (CfaTitle, CfaGuiAsync),
            (CanaryWideTitle, CanaryWideAsync),
            ("자격 증명 보호 (LSA·WDigest)", async c => await HelperApplyAsync(c, "lsa")),
            (HelperRevertTitle, c => HelperRevertAsync(c)),
            (HelperStatusTitle, HelperStatusAsync));

        // ── 문제 고르기·원인 찾기·기록 ──
        Section(SymptomPage, SymptomTiles());
        Section(AiDiagPage, AiDiagTiles());
        Section(IncidentsPage, IncidentTiles());
        Section(ChangesPage, ChangeTiles());

        Section(ReplacePage, ReplaceTiles());
        Section(SafetyPage, SafetyTiles());
        // Safety menu help is keyed by the tile title, so each tile shows its what, when and
        // Windows text.
        foreach (var e in SafetyMenu.All)
            Help[e.Title] = $"{e.What} 언제: {e.When} ({e.Windows})";

        // ── 자산·업데이트 ──
        Section("자산·업데이트",
            ("Zennerix 업데이트 확인", c => new UpdateClient(_paths, new SystemClock(), c.DryRun, c.Echo).RunAsync(["update", "check"])),
            ("Zennerix 업데이트 내려받기", async c =>
            {
                if (!c.Confirm("서명된 업데이트 공지를 확인한 뒤 배포 파일을 받아 크기·SHA-256 을 확인합니다.\n(RC 시험본에서는 받기·검증까지만 하고 적용하지 않습니다)\n\n받을까요?"))
                { c.Echo("취소했습니다."); return; }
                // A null approver stops here without downloading.
                var who = Approver(c);
                if (who != null)
                    await new UpdateClient(_paths, new SystemClock(), c.DryRun, c.Echo).RunAsync(["update", "download", "--approve", who]);
            }),
            ("앱 업데이트 확인·설치", AppUpdatesAsync),
            ("Windows 업데이트 확인·설치", WinUpdateAsync),
            ("앱 설치 (허용 목록)", InstallAppsAsync),
            ("설치 허용 목록에 앱 추가", AddCatalogAppAsync));

        // ── 모니터링·보안 ──
        Section("모니터링·보안",
            ("최근 24시간 요약", c => { Commands.MonitorSummary(_paths, _clock, c.Echo); return Task.CompletedTask; }),
            ("자동 복구 설정", c =>
            {
                var cfg = AutoFixConfig.Load(MonitorService.AutoFixFile(_paths));
                // Dialogs and the clipboard must run on the UI thread, so these calls are
                // marshalled through Invoke from the action.
                var pick = Invoke(() => ChecklistDialog.Show(this, "자동 복구 설정",
                    "켠 항목만, 위험이 낮은 동작만 합니다. 모든 동작은 기록되고 실행 뒤 결과를 알립니다. 같은 동작은 24시간에 3번까지입니다.",
                    Commands.AutoFixItems, Commands.AutoFixFlags(cfg), "저장"));
                // A null pick means the dialog was cancelled, and nothing is written.
                if (pick == null) { c.Echo($"취소했습니다 (설정 그대로: {cfg.Describe()})"); return Task.CompletedTask; }
                var next = Commands.AutoFixFromFlags(pick);
                // The checklist flags carry no hours, so keep the saved window unless a new one is
                // entered below.
                next.MaintenanceHours = cfg.MaintenanceHours;
                if (next.MaintenanceRepair)
                {
                    var ask = c.Ask($"유지보수 시간대 (로컬 시각, 시작-끝, 쉼표로 여러 칸, 칸마다 12시간 이하)\n지금: {cfg.MaintenanceHours}  예) 12-13,19-23 · 22-6\n비워 두면 그대로 둡니다.");
                    if (!string.IsNullOrWhiteSpace(ask))
                    {
                        // A null result means the text did not parse, and the previous window
                        // stays in place.
                        var norm = MaintenanceRules.Normalize(ask);
                        if (norm == null) c.Echo($"시간대 형식이 맞지 않아 그대로 둡니다 ({cfg.MaintenanceHours})");
                        else next.MaintenanceHours = norm;
                    }
                }
                // The extra prompt appears only when maintenance repair goes from off to on.
                // Declining turns only that flag back off and still saves the rest.
                if (next.MaintenanceRepair && !cfg.MaintenanceRepair &&
                    !c.Confirm($"유지보수 시간대({next.MaintenanceHours}시, 로컬 시각)에 PC 를 쓰지 않으면(로그아웃·잠금 10분 이상) 시스템 파일 복구(DISM·SFC) 또는 Windows 업데이트 구성요소 초기화를 서비스가 직접 합니다.\n\n· 서로 다른 날 점검에서 2번 이상 나온 문제만, 한 번에 하나, 같은 조치는 7일에 한 번\n· 시작 전 복원 지점을 만들고 모두 기록\n· 재부팅은 하지 않고 알림만 (재시작은 [도구] → 재시작 예약)\n\n켤까요?"))
                    next.MaintenanceRepair = false;
                if (next.Enabled && !next.DryRun)
                {
                    // Only a switch from off or dry-run to real mode asks again. Declining here
                    // abandons the whole save, including the maintenance choice.
                    if (!cfg.Enabled || cfg.DryRun)
                    {
                        if (!c.Confirm("모의 모드 없이 켜면 체크한 동작을 서비스가 실제로 합니다 (모두 기록됨, 24시간에 3번까지).\n\n실제로 켤까요?"))
                        { c.Echo($"취소했습니다 (설정 그대로: {cfg.Describe()})"); return Task.CompletedTask; }
                    }
                }
                Commands.SaveAutoFix(_paths, _clock, next, c.Echo);
                return Task.CompletedTask;
            }),
            ("신뢰 자동 초기화", c => { if (c.Confirm("승인 창 없이 하던 조치(신뢰 자동)를 모두 지우고 다시 승인받게 할까요?")) Commands.TrustReset(_paths, _clock, c.Echo); else c.Echo("취소했습니다"); return Task.CompletedTask; }),
            ("장애 기록 (7일)", c => { c.Progress(null, "장애 기록 읽는 중"); Commands.HealthSummary(_clock, 7, c.Echo); return Task.CompletedTask; }),
            ("보안 기록 (24시간)", c => {
                c.Progress(null, "보안 기록 읽는 중");
                c.Echo("보안 기록 요약 (최근 24시간, 읽기만)");
                foreach (var l in SecurityRules.Summary(SecurityCollector.Collect(_clock.Now.AddHours(-24), full: true))) c.Echo(l);
                c.Echo("실시간 감시는 서비스가 5분마다 하며, 이상 징후가 있으면 화면 알림을 띄웁니다. 차단·격리는 Windows Defender가 합니다.");
                return Task.CompletedTask;
            }),
            ("알림 시험 (서비스)", async c => await Commands.ServiceTestAlertAsync(_paths, c.Echo, c.Ct)));

        Section(AiSecPage, AiSecTiles());

        // ── 무료판 갱신 ──
        Section("무료판 갱신",
            ("갱신 상태", async c => await Commands.FreeAsync(_paths, _clock, ["status"], c.Echo, _ => false, c.Ct)),
            ("온라인 갱신", c => FreeRenewAsync(c, true)),
            (FreeAskTitle, FreeAskAsync),
            ("연장 요청 결과 확인", async c =>
            {
                var st = FreeLicense.State(_paths, _clock.Now);
                // An empty RequestId means no extension request has been sent.
                if (st.RequestId.Length == 0) { c.Echo("보낸 연장 요청이 없습니다."); return; }
                // A null answer means the request is still pending.
                c.Echo(await FreeLicense.CheckAskAsync(_paths, _clock.Now, c.Ct)
                    ?? $"요청 {st.RequestId} 처리를 기다리는 중입니다 ({st.RequestAt?.ToLocalTime():MM-dd HH:mm} 보냄). 처리되면 자동으로 적용됩니다.");
            }),
            ("갱신 요청 파일 만들기", c => FreeRenewAsync(c, false)),
            ("갱신 코드 넣기", c =>
            {
                var raw = c.Ask("받은 갱신 코드(MTRN1.로 시작)를 붙여 넣거나, 코드 파일(.mtrn)의 전체 경로를 입력하세요.");
                if (string.IsNullOrWhiteSpace(raw)) { c.Echo("취소했습니다."); return Task.CompletedTask; }
                var err = FreeLicense.ApplyCode(_paths, raw, _clock.Now);
                c.Echo(err ?? $"갱신했습니다. {FreeLicense.Status(_paths, _clock.Now).Text}");
                return Task.CompletedTask;
            }));

        // ── 서버·클라우드 연결 ──
        Section("서버·클라우드 연결",
            ("서버 연결 (원격)", async c =>
            {
                var state = RemoteState.Load(RemoteAgent.StateFile(_paths));
                // Any saved state counts as connected. A fresh tick is sent instead of enrolling
                // again.
                if (state is { } connected)
                {
                    // 이미 연결돼 있으면 다시 등록하지 않고 지금 바로 보낸다.
                    c.Progress(null, "서버에 보내는 중");
                    c.Echo(await RemoteAgent.TickAsync(_paths, _clock, c.Ct, force: true) ?? "");
                }
                else
                {
                    // 첫 연결 — 등록 파일을 고르거나, 토큰 글자를 붙여 넣는다.
                    string? raw = null;
                    // Yes picks a .mtr file and No asks for pasted token text. Both paths end in
                    // raw.
                    if (c.Confirm("서버 콘솔에서 받은 '등록 파일(.mtr)'이 있나요?\n\n예: 파일을 고릅니다\n아니요: 토큰 글자(MTR1.)를 붙여 넣습니다"))
                        raw = Invoke(() =>
                        {
                            using var d = new OpenFileDialog { Title = "Zennerix 등록 파일 고르기", Filter = "Zennerix 등록 파일 (*.mtr)|*.mtr|모든 파일|*.*" };
                            return d.ShowDialog(this) == DialogResult.OK ? d.FileName : null;
                        });
                    else raw = c.Ask("서버 콘솔에서 받은 등록 토큰(MTR1.로 시작)을 붙여 넣으세요.");
                    // A closed file dialog or blank input both count as a cancel.
                    if (string.IsNullOrWhiteSpace(raw)) { c.Echo("취소했습니다."); return; }
                    c.Progress(null, "서버에 등록 중");
                    await RemoteAgent.EnrollInteractiveAsync(_paths, _clock, raw, c.Confirm, c.Echo, c.Ct, c.DryRun);
                }
                RemoteAgent.Status(_paths, c.Echo);
                c.Echo("다른 서버로 바꾸거나 새 등록 파일로 다시 연결하려면: 등록 파일을 더블클릭하세요 (기존 연결을 바꿀지 묻습니다).");
            }),
            ("새 원격 서명자 믿기", c =>
            {
                var fresh = Commands.NewSigners(_paths);
                if (fresh.Count == 0) { c.Echo("새 원격 서명자가 없습니다 (서버에 등록된 서명자를 이 PC 가 모두 믿고 있거나, 서버에 연결돼 있지 않음)."); return Task.CompletedTask; }
                var items = fresh.Select(k => $"{k.Desc} — 지문 {Commands.SplitFp(k.Fingerprint)}").ToList();
                var pick = Invoke(() => ChecklistDialog.Show(this, "새 원격 서명자 믿기",
                    "회사 콘솔에 새로 등록된 원격 조치 서명자입니다. 콘솔 [서명자] 화면에 나온 지문과 똑같은 것만 체크하세요.\n믿으면 그 서명자가 서명한 원격 요청(지금은 점검·증상 확인만)을 이 PC 가 받습니다.", items, null, "체크한 서명자 믿기"));
                // Both a cancelled dialog and an empty selection leave the trust list unchanged.
                if (pick == null || pick.Count == 0) { c.Echo("바꾸지 않았습니다."); return Task.CompletedTask; }
                var by = Approver(c);
                // With no approver, nothing is trusted.
                if (by == null) return Task.CompletedTask;
                // The pick holds indexes into fresh, so they map back to fingerprints in the same
                // order as the listed items.
                var n = Commands.TrustSigners(_paths, _clock, pick.Select(i => fresh[i].Fingerprint), by, c.Echo);
                c.Echo($"{n}명을 믿게 했습니다. 다음 상태 보고(최대 5분) 뒤 콘솔에도 반영됩니다.");
                return Task.CompletedTask;
            }),
            ("원격 조치 서명 (관리자)", async c =>
            {
                var key = AdminSigningKey.Open();
                if (key == null)
                {
                    // 키가 없으면 먼저 만든다.
                    if (!c.Confirm("이 PC에 원격 조치 서명 키가 없습니다. 지금 만들까요? (TPM에 내보낼 수 없게 만들고, 공개 키를 서버에 등록해야 합니다)"))
                    { c.Echo("취소했습니다."); return; }
                    await Commands.AdminKeyCreateAsync(_paths, _clock, c.Echo, c.Ct);
                    // Reopen after creation to read the new public key. If creation failed, made
                    // is null and nothing is copied.
                    using var made = AdminSigningKey.Open();
                    if (made != null)
                    {
                        // The key line is labelled machine-user, for example "PC01-kim".
                        var line = ActionSigning.KeyLine($"{Environment.MachineName}-{Environment.UserName}", made.PublicKey);
                        Invoke(() => Clipboard.SetText(line));
                        c.Echo("서버 등록 줄(MTRK1.)을 클립보드에 복사했습니다.");
                    }
                    return;
                }
                // The key was opened only to test that it exists. It is released before signing,
                // which is left to AdminSign.
                key.Dispose();
                var raw = c.Ask("콘솔의 '서명 요청'(MTRQ1.로 시작)을 붙여 넣으세요.");
                if (string.IsNullOrWhiteSpace(raw)) { c.Echo("취소했습니다."); return; }
                var resp = Commands.AdminSign(raw, c.Confirm, c.Echo);
                if (resp != null)
                {
                    Invoke(() => Clipboard.SetText(resp));
                    c.Echo("서명 응답을 클립보드에 복사했습니다. 콘솔의 '서명 붙여 넣기' 칸에 Ctrl+V 하세요.");
                }
            }));

        Section(HelpPage, HelpTiles());

        // RC 시험본이나 이미 설치된 사본에서는 설치 버튼을 만들지 않는다.
        if (!Installer.IsReleaseCandidate && !IsInstalledCopy())
        {
            var iv = Installer.VersionOf(Installer.InstalledExe);
            // No installed exe gives the install label. An older one gives the update label, for
            // example "1.2 → 1.3". Any other version gets the reinstall label.
            var label = iv is null ? "설치 + 서비스 등록"
                : iv < Installer.ThisVersion ? $"업데이트 ({iv} → {Installer.ThisVersion})"
                : "다시 설치 (같은 버전)";
            Section("설치·업데이트", (label, InstallAsync));
        }

        BuildLayout();
        Echo($"Zennerix {AgentPaths.AppVersion} · 데이터 위치 {_paths.BaseDir}");
        Echo("왼쪽 메뉴에서 기능을 고르세요. 시스템을 바꾸는 작업은 실행 전에 확인을 묻고, 모두 변경 기록에 남습니다.");
        // Status is refreshed first, and the update offer comes only after that, once the window
        // is visible.
        Shown += async (_, __) => { await RefreshStatusAsync(); await OfferUpdateAsync(); };
        // A non-null _cts means a task is still running. Declining keeps the form open. Accepting
        // only requests cancellation and then lets the form close without waiting for the task to
        // stop.
        FormClosing += (_, e) =>
        {
            if (_cts == null) return;
            if (MessageBox.Show(this, "작업이 진행 중입니다. 닫으면 중지를 요청합니다. 닫을까요?",
                "Zennerix", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            { e.Cancel = true; return; }
            _cts.Cancel();
        };
    }

    /// <summary>로그에 쓰고, 실행 중인 작업의 출력에도 남긴다.</summary>
    void Echo(string line)
    {
        // Take one read of the field into a local so that a reset to null between the check and
        // the lock cannot cause a throw. The lock is there because run output can be added from
        // more than one thread.
        var lines = _runLines;
        if (lines != null) { lock (lines) { lines.Add(line); } }
        EchoUi(line);
    }
}
