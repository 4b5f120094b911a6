using DravoRia.Platform;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;

namespace DravoRia.Gui;

/// <summary>
/// 창 화면의 입구. Main 은 async 라 MTA 스레드에서 돌므로, 창마다 STA 스레드를 따로 띄워
/// 그 안에서 WinForms 를 돌리고 끝날 때까지 기다린다 (클립보드·파일 대화상자는 STA 에서만 된다).
/// </summary>
public static class GuiHost
{
    /// <summary>주 화면.</summary>
    public static void Run() => OnSta(() => Application.Run(new MainForm()));

    /// <summary>
    /// 원격 점검 진행 창: 서비스가 쓰는 진행 파일을 0.5초마다 읽어 보여 준다. 파일이 없어지거나
    /// 오래되면(끝난 뒤 1분, 진행 중 10분 동안 소식 없음) 저절로 닫힌다.
    /// </summary>
    public static void RunRemoteProgress(string file) => OnSta(() =>
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — 원격 작업 진행",
            Font = new Font("Malgun Gothic", 10),
            FormBorderStyle = FormBorderStyle.FixedToolWindow,
            StartPosition = FormStartPosition.Manual,
            Width = 440,
            Height = 150,
        };
        // 화면 오른쪽 아래에 둔다.
        var area = Screen.PrimaryScreen.WorkingArea;
        f.Location = new Point(area.Right - f.Width - 16, area.Bottom - f.Height - 16);
        var head = new Label { Location = new Point(12, 10), Size = new Size(400, 24), Font = new Font("Malgun Gothic", 10, FontStyle.Bold), AutoEllipsis = true };
        var bar = new ProgressBar { Location = new Point(12, 40), Size = new Size(400, 18), Minimum = 0, Maximum = 100 };
        var detail = new Label { Location = new Point(12, 64), Size = new Size(400, 40), AutoEllipsis = true };
        f.Controls.AddRange(new Control[] { head, bar, detail });
        using var timer = new System.Windows.Forms.Timer { Interval = 500 };
        void Poll()
        {
            var p = RemoteProgress.Load(file);
            var now = DateTime.Now;
            if (p is null || p.Stale(now)) { timer.Stop(); f.Close(); return; }
            head.Text = p.Headline;
            bar.Value = RemoteProgress.Clamp(p.Percent);
            detail.Text = p.Detail(now);
        }
        timer.Tick += (_, _) => Poll();
        f.Load += (_, _) => { Poll(); timer.Start(); };
        Application.Run(f);
    });

    /// <summary>
    /// .mtr 등록 파일(두 번 눌러 열기)로 이 PC 를 서버에 등록한다. 확인은 예/아니오 창으로 묻고,
    /// 진행 줄과 결과를 작은 창에 보여 준다.
    /// </summary>
    public static void RunEnrollFile(string path) => OnSta(() => LogWindow("서버 등록", async (confirm, w) =>
    {
        if (path.Trim().Length == 0) { w("등록 파일이 주어지지 않았습니다. 콘솔 > PC 등록에서 받은 .mtr 파일을 두 번 눌러 여세요."); return; }
        await RemoteAgent.EnrollInteractiveAsync(new AgentPaths(), new SystemClock(), path, confirm, w, CancellationToken.None);
    }));

    /// <summary>
    /// 콘솔의 원클릭 서명 링크 <c>zennerix://sign/&lt;조치 ID&gt;</c>: 링크 끝의 조치 ID 로 서버에서 서명 요청을
    /// 받아, 내용을 보여 주고 확인을 받은 뒤 이 PC 의 관리자 서명 키로 서명해 보낸다.
    /// </summary>
    public static void RunSignUrl(string url) => OnSta(() => LogWindow("원격 조치 서명", async (confirm, w) =>
    {
        var id = ActionIdOf(url);
        if (id is null) { w("Zennerix 서명 링크가 아닙니다: " + url); return; }
        await RemoteAgent.SignFromConsoleAsync(new AgentPaths(), id, confirm, w, CancellationToken.None);
    }));

    /// <summary>링크의 조치 ID = 주소의 마지막 경로 조각 (질의·조각 부분은 뺌). 우리 링크가 아니면 null.</summary>
    private static string? ActionIdOf(string url)
    {
        var rest = url.Trim().Trim('"');
        const string scheme = "zennerix:";
        if (!rest.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return null;
        rest = rest[scheme.Length..];
        var cut = rest.IndexOfAny(['?', '#']);
        if (cut >= 0) rest = rest[..cut];
        rest = rest.TrimEnd('/');
        var id = Uri.UnescapeDataString(rest[(rest.LastIndexOf('/') + 1)..]);
        return id.Length > 0 ? id : null;
    }

    /// <summary>
    /// 일을 뒤에서 돌리며 그 줄을 보여 주는 작은 창. 확인 질문은 이 창 위의 예/아니오 창으로 묻는다.
    /// </summary>
    private static void LogWindow(string title, Func<Func<string, bool>, Action<string>, Task> work)
    {
        using var f = new Form
        {
            TopMost = true,
            Text = "Zennerix — " + title,
            Font = new Font("Malgun Gothic", 10),
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false,
            Width = 640,
            Height = 400,
        };
        var log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var close = new Button { Text = "닫기", AutoSize = true, Enabled = false, DialogResult = DialogResult.Cancel };
        bar.Controls.Add(close);
        f.Controls.Add(log);
        f.Controls.Add(bar);
        f.CancelButton = close;
        close.Click += (_, _) => f.Close();
        // The work runs on the thread pool, so both callbacks hop back to the window's thread.
        void W(string line) => f.BeginInvoke(new Action(() => log.AppendText(line + Environment.NewLine)));
        bool Confirm(string q) => (bool)f.Invoke(new Func<bool>(() =>
            MessageBox.Show(f, q, "Zennerix — " + title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
        f.Shown += async (_, _) =>
        {
            try { await Task.Run(() => work(Confirm, W)); }
            catch (Exception e) { W("오류: " + e.Message); }
            close.Enabled = true;
        };
        Application.Run(f);
    }

    /// <summary>STA 스레드에서 창을 돌리고 끝날 때까지 기다린다. 처리하지 못한 오류는 창으로 보여 준다.</summary>
    private static void OnSta(Action run)
    {
        var t = new Thread(() =>
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (_, e) => ShowError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (_, e) => ShowError(e.ExceptionObject as Exception);
            run();
        });
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        t.Join();
    }

    private static void ShowError(Exception? e)
    {
        var text = e?.ToString() ?? "알 수 없는 오류";
        Console.Error.WriteLine(text);
        MessageBox.Show(text, "Zennerix — 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
