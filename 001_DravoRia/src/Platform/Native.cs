using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace DravoRia.Platform;

/// <summary>
/// Windows 도구(powercfg, reagentc, winget, netsh …)를 창 없이 실행하고 종료 코드와 출력을 돌려준다.
/// 실행 파일은 받은 이름 그대로 시작해 PATH 에서 찾게 한다. 실행 파일이 없으면 Win32Exception 이
/// 그대로 나가고, 시간 안에 끝나지 않으면 프로세스를 끝내고 TimeoutException 을 던진다.
/// </summary>
public static class Native
{
    /// <summary>읽기 전용 명령의 결과: 종료 코드와 표준 출력·오류를 이어 붙인 글.</summary>
    public sealed record Output(int ExitCode, string Text);

    /// <summary>읽기 전용 명령은 시간 제한을 받지 않으므로 이 안에 끝나야 한다.</summary>
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// winget.exe 의 위치 — 앱 설치 관리자가 사용자별로 두는 실행 별칭(%LOCALAPPDATA%\Microsoft\WindowsApps)이
    /// 먼저이고, 없으면 PATH 에서 찾는다. 못 찾으면 빈 문자열(서비스·다른 계정에서는 별칭이 보이지 않는다).
    /// </summary>
    public static string WingetPath
    {
        get
        {
            var dirs = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps")
            };
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (var d in dirs.Select(d => d.Trim().Trim('"')).Where(d => d.Length > 0))
            {
                try
                {
                    var f = Path.Combine(d, "winget.exe");
                    if (File.Exists(f)) return f;
                }
                catch (ArgumentException) { }   // PATH 에 잘못된 문자가 든 항목
            }
            return "";
        }
    }

    /// <summary>시스템을 바꾸는 명령 — 종료 코드를 돌려준다. 변경 실행기 안에서만 부른다.</summary>
    public static async Task<int> RunChangeAsync(string exe, string args, TimeSpan timeout, CancellationToken ct) =>
        (await RunAsync(exe, args, timeout, ct).ConfigureAwait(false)).ExitCode;

    /// <summary>
    /// 조회만 하는 명령 — 종료 코드와 출력. replace 가 있으면 args 의 "{ID}" 자리에 한 개의 인자로 넣는다
    /// (공백·따옴표가 있어도 다른 인자로 갈라지지 않게 따옴표로 감싼다).
    /// </summary>
    public static Task<Output> RunReadOnlyAsync(string exe, string args, CancellationToken ct, string? replace = null) =>
        RunAsync(exe, replace is null ? args : args.Replace("{ID}", Quote(replace)), ReadTimeout, ct);

    private static async Task<Output> RunAsync(string exe, string args, TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var p = new Process
        {
            StartInfo = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            },
            EnableRaisingEvents = true,
        };
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        p.Exited += (_, _) => exited.TrySetResult(true);
        // Process.Start 의 Win32Exception(실행 파일 없음)은 호출자에게 그대로 간다.
        p.Start();
        // 입력을 기다리는 도구(확인 질문)가 멈춰 있지 않도록 입력은 바로 닫는다.
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();

        using (var limit = new CancellationTokenSource(timeout))
        using (limit.Token.Register(() => exited.TrySetResult(false)))
        using (ct.Register(() => exited.TrySetResult(false)))
        {
            if (!await exited.Task.ConfigureAwait(false))
            {
                Stop(p);
                ct.ThrowIfCancellationRequested();
                var limitText = timeout.TotalMinutes >= 1 ? $"{timeout.TotalMinutes:0.#}분" : $"{timeout.TotalSeconds:0.#}초";
                throw new TimeoutException($"{exe} {args}: {limitText} 안에 끝나지 않아 중지함");
            }
        }
        // Exited 뒤에도 출력 파이프는 마저 읽는다.
        p.WaitForExit();
        var text = await stdout.ConfigureAwait(false);
        var err = await stderr.ConfigureAwait(false);
        // 오류 출력은 표준 출력 뒤에 새 줄로 붙인다.
        var sep = text.Length == 0 || err.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal) ? "" : Environment.NewLine;
        return new Output(p.ExitCode, text + sep + err);
    }

    private static void Stop(Process p)
    {
        try { if (!p.HasExited) p.Kill(); }
        catch (Exception e) when (e is InvalidOperationException or Win32Exception) { }   // 그사이 끝났거나 끝낼 권한 없음
    }

    /// <summary>Windows 명령줄 규칙으로 인자 하나를 감싼다(따옴표 앞 역슬래시는 두 배로).</summary>
    private static string Quote(string s)
    {
        if (s.Length > 0 && s.IndexOfAny([' ', '\t', '"']) < 0) return s;
        var b = new StringBuilder("\"");
        int slashes = 0;
        foreach (var c in s)
        {
            if (c == '\\') { slashes++; continue; }
            b.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            b.Append(c);
        }
        return b.Append('\\', slashes * 2).Append('"').ToString();
    }
}
