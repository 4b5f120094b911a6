using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using DravoRia.Gui;
using DravoRia.Platform;
using Microsoft.Win32;
using Zennerix.Core.Planning;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Simple;

namespace Zennerix.Tests;

/// <summary>
/// The window's own jobs (issue 16): each page opened and its tiles clicked through MainForm's own code
/// (FindAction + RunAsync, as the 실행 buttons do), with every dialog answered as a user would. The window
/// needs a display, so these run only when DISPLAY is set (.ci/run wraps the tests in xvfb-run). They run
/// in dry-run mode (the window's start) unless a test switches to 실제 조치, and with a scratch data folder.
/// </summary>
[Collection(JobsRegistryInput.Name)]
public sealed class JobsWindowTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-j16-" + Guid.NewGuid().ToString("N"));
    private readonly Window _w;

    public JobsWindowTests()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is not { Length: > 0 }) { _w = null!; return; }
        _w = new Window(Path.Combine(_dir, "data"));
    }

    public void Dispose()
    {
        _w?.Dispose();
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [WindowFact]
    public async Task Simple_home_one_click_checks_approves_fixes_rechecks_and_the_home_shows_the_result()
    {
        Assert.Contains("점검하고 고치기 (모의)", _w.Page);
        // The approval window lists what the check found that Zennerix can fix; the follow-up choice is left.
        _w.Then(f => Window.Click(f, "승인하고 실행"));
        var log = await _w.RunAsync("점검하고 고치기", _w.Action("OneClickAsync"));

        Assert.Contains("Zennerix 가 고칠 수 있는", _w.Dialogs[0]);
        Assert.Contains("✔ 조치 확인", log);
        Assert.Contains("✔ 다시 점검", log);
        Assert.Contains("■ 완료: 점검하고 고치기", log);
        var saved = OneClickStore.Load(Path.Combine(_w.Paths.LogDir, "간편_최근결과.json"))!;
        Assert.Equal(OneClickFlow.Order.Length, saved.Steps.Count);
        // The home page is drawn again from the new records: score, last one-click result, remaining items.
        Assert.Contains("마지막 [점검하고 고치기]", _w.Page);
        Assert.Contains("⑥ 미조치", _w.Page);
    }

    [WindowFact]
    public async Task Mode_switch_opens_the_full_home_and_its_plan_tile_applies_the_approved_plan()
    {
        PlanStore.Save(FixPlanBuilder.Manual("RestorePoint", DateTime.Now, "t")!, _w.Paths.PlanFile);
        _w.OnUi(() => _w.Call("SwitchMode", false));
        await _w.RefreshAsync();
        Assert.Equal("홈", _w.Title);
        Assert.Contains("수정 계획", _w.Page);
        Assert.Contains("1건", _w.Page);
        Assert.Contains("도구", _w.Nav);

        _w.Check("체크한 항목 실행", 0).Yes();
        var log = await _w.RunAsync("수정 계획 보기·승인");

        Assert.Contains("1. 복원 지점 만들기: 성공 (모의)", log);
        _w.OnUi(() => _w.Call("SwitchMode", true));
        Assert.DoesNotContain("도구", _w.Nav);
    }

    [WindowFact]
    public async Task Symptom_typed_and_picked_runs_the_quick_check_its_ordered_steps_and_the_verify()
    {
        _w.Show(MainForm.SymptomPage);
        // Typed words → closest symptom → causes with their steps (the startup-app step checked) → the step
        // window to its end → "later" for the result.
        _w.Type("컴퓨터가 너무 느려요").Pick(0).CheckWhere("체크한 조치 실행", s => s.Contains("시작 앱")).Steps().Pick(2);
        var log = await _w.RunAsync("증상 입력해서 원인 찾기");
        Assert.Contains("1. [가능성만] ", log);
        Assert.Contains("✔ 확인함: [열기] 시작 앱 설정 열기", log);
        // The step window opens its settings screen as it appears (its first step says so), and offers to open it again.
        Assert.Contains(_w.Dialogs, d => d.Contains("'시작 앱 설정' 화면을 열었습니다") && d.Contains("[다시 열기: 시작 앱 설정 열기]"));

        _w.Pick(0);
        log = await _w.RunAsync("조치 결과 확인 (다시 점검)");
        Assert.Contains("점검 근거가 정상으로 돌아왔습니다", log);
        Assert.Equal("해결 확인", DravoRia.SymptomCenter.Read(_w.Paths).Sessions.Single().Result);
    }

    [WindowFact]
    public async Task Changes_page_finds_a_new_startup_item_and_reverting_it_turns_it_off()
    {
        const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        const string approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        _w.Show(MainForm.ChangesPage);
        Assert.Contains("처음이라 지금 상태를 기준점으로 저장했습니다", await _w.RunAsync("변경 확인 (기준점과 비교)"));
        try
        {
            using (var k = Registry.LocalMachine.CreateSubKey(run)) k.SetValue("ZxWindowTest", @"C:\Tools\helper.exe /tray");
            Assert.Contains("시작 프로그램 추가: ZxWindowTest", await _w.RunAsync("변경 확인 (기준점과 비교)"));

            // The user picks 실제 조치 on the home banner, then checks the change and confirms.
            _w.OnUi(() => ((CheckBox)_w.Field("_dryRun")).Checked = false);
            _w.Check("체크한 변경 되돌리기", 0).Yes().Yes();
            var log = await _w.RunAsync("변경 되돌리기");

            Assert.Contains("✔ 시작 프로그램 추가: ZxWindowTest: 성공", log);
            using var a = Registry.LocalMachine.OpenSubKey(approved);
            Assert.Equal(3, ((byte[])a!.GetValue("ZxWindowTest")!)[0]);   // 3 = 사용 안 함
        }
        finally
        {
            using (var k = Registry.LocalMachine.OpenSubKey(run, true)) k?.DeleteValue("ZxWindowTest", false);
            using (var k = Registry.LocalMachine.OpenSubKey(approved, true)) k?.DeleteValue("ZxWindowTest", false);
        }
    }

    [WindowFact]
    public async Task Replacement_request_is_made_from_the_last_check_and_its_status_changed()
    {
        var rs = new ResultSet();
        rs.Add("하드웨어", "배터리", Status.Warn, "설계 용량의 55%", "배터리 교체를 검토하세요");
        new HistoryStore(_w.Paths.HistoryDir).Save(rs, DateTime.Now, "t");
        _w.Show(MainForm.ReplacePage);

        _w.Check("요청서 만들기", 0).Yes().Type("2년 사용");
        var log = await _w.RunAsync("교체 요청 만들기");
        Assert.Contains("· 배터리 · 상태 요청 — ", log);

        _w.Pick(0).Pick(0);
        Assert.Contains(": 요청 → 승인", await _w.RunAsync("요청 상태 바꾸기"));
        var req = new DravoRia.ChangeCenter(_w.Paths, new Zennerix.Core.Safety.SystemClock(), true, _ => { }).Replacements().Items.Single();
        Assert.Equal("승인", req.Status);
        Assert.True(File.Exists(Path.Combine(_w.Paths.ReportDir, Zennerix.Core.Replacement.Replacements.FileName(req))));
    }

    [WindowFact]
    public async Task Tools_page_opens_every_section_and_the_side_links_end_in_their_own_messages()
    {
        _w.OnUi(() => _w.Call("SwitchMode", false));
        _w.Show("도구");
        var sections = ((System.Collections.IEnumerable)_w.Field("_sections")).Cast<ITuple>().Select(t => (string)t[0]!).ToList();
        foreach (var s in sections)
        {
            _w.Show(s);
            Assert.Equal(s, _w.Title);
        }
        // 지금 업데이트: no update server is set here, so it ends in its own message; 자동 업데이트: "끄기" picked.
        Assert.Contains("업데이트 서버 주소가 없습니다", await _w.RunAsync("지금 업데이트", _w.Action("UpdateNowAsync")));
        _w.Pick(1);
        Assert.Contains("자동 업데이트를 껐습니다", await _w.RunAsync("자동 업데이트", _w.Action("AutoUpdateChoiceAsync")));
    }

    /// <summary>
    /// Opens MainForm on its own STA thread and clicks it as a user would: pages through ShowPage, tiles
    /// through FindAction + RunAsync, and each dialog a run opens is answered by the next scripted answer (a
    /// dialog with no answer left is cancelled, so a run never hangs).
    /// </summary>
    private sealed class Window : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public MainForm Form { get; private set; } = null!;
        public readonly AgentPaths Paths;
        /// <summary>The text of every dialog the runs opened, in order.</summary>
        public readonly List<string> Dialogs = [];
        private readonly ConcurrentQueue<Action<Form>> _answers = new();
        private readonly HashSet<Form> _seen = [];
        private readonly Thread _ui;
        private readonly bool _autoInstall;

        public Window(string baseDir)
        {
            Paths = new AgentPaths(baseDir);
            // Mono's WindowsFormsSynchronizationContext posts every continuation to the thread that made the
            // process's first control, so the awaits of a second window thread (one per test) would never
            // finish. This window's thread gets a context that posts to its own form instead.
            _autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using var ready = new ManualResetEventSlim();
            Exception? failed = null;
            _ui = new Thread(() =>
            {
                try
                {
                    Form = new MainForm(Paths);
                    SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (_, _) => Answer();
                    Form.Shown += (_, _) => { timer.Start(); ready.Set(); };
                }
                catch (Exception e) { failed = e; ready.Set(); return; }
                Application.Run(Form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.Start();
            if (!ready.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("MainForm did not open");
            if (failed is not null) throw failed;
        }

        private sealed class FormContext(Control c) : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object? state) => c.BeginInvoke(d, state);
            public override void Send(SendOrPostCallback d, object? state) => c.Invoke(d, state);
            public override SynchronizationContext CreateCopy() => this;
        }

        public Window Then(Action<Form> answer) { _answers.Enqueue(answer); return this; }
        public Window Yes() => Then(f => Click(f, "Yes", "예"));
        public Window Type(string text) => Then(f => { All<TextBox>(f).First(t => !t.ReadOnly).Text = text; Click(f, "확인"); });
        public Window Pick(int index) => Then(f => { All<ListBox>(f).First().SelectedIndex = index; Click(f, "선택"); });
        public Window Check(string ok, int item) => CheckWhere(ok, (_, i) => i == item);
        public Window CheckWhere(string ok, Func<string, bool> item) => CheckWhere(ok, (s, _) => item(s));
        private Window CheckWhere(string ok, Func<string, int, bool> item) => Then(f =>
        {
            var list = All<CheckedListBox>(f).First();
            for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, item(list.Items[i].ToString()!, i));
            Click(f, ok);
        });
        /// <summary>Steps through a StepDialog to its last step and presses its done button.</summary>
        public Window Steps() => Then(f =>
        {
            while (!All<Button>(f).Any(b => b.Text.StartsWith("다 했어요", StringComparison.Ordinal))) Click(f, "다음");
            Click(f, "다 했어요");
        });

        /// <summary>Runs a tile by its title as its 실행 button does, and returns the lines the run wrote.</summary>
        public Task<string> RunAsync(string title)
        {
            var (name, action) = (ValueTuple<string, Func<MainForm.Ctx, Task>>)OnUi(() => Form.FindAction(title))!;
            return RunAsync(name, action);
        }

        /// <summary>Runs one of MainForm's own actions (a Func&lt;Ctx, Task&gt;) through RunAsync.</summary>
        public async Task<string> RunAsync(string title, Func<MainForm.Ctx, Task> action)
        {
            var before = Log.Length;
            var run = (Task)OnUi(() => Call("RunAsync", title, action, null, Call("GateFor", title)))!;
            if (await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(5))) != run) throw new TimeoutException(title + " did not finish");
            await run;
            // Answers the run did not use are dropped, so the next run starts clean.
            while (_answers.TryDequeue(out _)) Dialogs.Add("(answer not used)");
            return Log[before..];
        }

        /// <summary>One of MainForm's own actions (a method that takes a Ctx).</summary>
        public Func<MainForm.Ctx, Task> Action(string method) =>
            (Func<MainForm.Ctx, Task>)Delegate.CreateDelegate(typeof(Func<MainForm.Ctx, Task>), Form, typeof(MainForm).GetMethod(method, Any)!);

        public Task RefreshAsync() => (Task)OnUi(() => Call("RefreshStatusAsync"))!;
        public void Show(string page) => OnUi(() => Form.ShowPage(page));
        public string Title => (string)OnUi(() => ((Label)Field("_pageTitle")).Text)!;
        public string Log => (string)OnUi(() => ((TextBox)Field("_log")).Text)!;
        /// <summary>The labels and buttons of the page now shown.</summary>
        public string Page => (string)OnUi(() => string.Join("\n", All<Control>((Control)Field("_content"))
            .Where(c => c is Label or ButtonBase && c.Text.Length > 0).Select(c => c.Text)))!;
        public string Nav => (string)OnUi(() => string.Join("\n", All<Button>((Control)Field("_nav")).Select(b => b.Text)))!;
        public object Field(string name) => typeof(MainForm).GetField(name, Any)!.GetValue(Form)!;
        public object? Call(string name, params object?[] args)
        {
            var m = typeof(MainForm).GetMethods(Any).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            return m.Invoke(m.IsStatic ? null : Form, args);
        }
        public object? OnUi(Func<object?> f) => Form.Invoke(f);
        public void OnUi(Action f) => Form.Invoke(f);

        public static IEnumerable<T> All<T>(Control c) where T : Control =>
            c.Controls.Cast<Control>().SelectMany(x => (x is T t ? [t] : Array.Empty<T>()).Concat(All<T>(x)));

        public static void Click(Form f, params string[] texts) =>
            All<Button>(f).First(b => texts.Any(t => b.Text.Replace("&", "").Contains(t))).PerformClick();

        private void Answer()
        {
            foreach (var f in Application.OpenForms.Cast<Form>().ToList())
            {
                if (f == Form || !f.Visible || !_seen.Add(f)) continue;
                Dialogs.Add(string.Join("\n", All<Control>(f).Where(c => c is Label or ListBox or Button).Select(c =>
                    c is ListBox l ? string.Join("\n", l.Items.Cast<object>().Select(i => "  - " + i)) : c is Button ? $"[{c.Text}]" : c.Text)));
                try
                {
                    if (_answers.TryDequeue(out var a)) { a(f); continue; }
                    Dialogs.Add("(no answer left: cancelled)");
                }
                catch (Exception e) { Dialogs.Add("(answer did not fit: " + e.Message + ")"); }
                f.DialogResult = DialogResult.Cancel;
                f.Close();
            }
        }

        public void Dispose()
        {
            if (_ui.IsAlive) Form.BeginInvoke(new Action(() => { Form.Dispose(); Application.ExitThread(); }));
            _ui.Join(TimeSpan.FromSeconds(30));
            WindowsFormsSynchronizationContext.AutoInstall = _autoInstall;
        }
    }
}

/// <summary>A test that needs the window: skipped where there is no display.</summary>
public sealed class WindowFactAttribute : FactAttribute
{
    public WindowFactAttribute()
    {
        if (Environment.GetEnvironmentVariable("DISPLAY") is not { Length: > 0 }) Skip = "창 시험은 화면(DISPLAY)이 있을 때만 (xvfb-run)";
    }
}

