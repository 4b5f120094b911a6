/*
 * Runs the licence, update, install and AiCenter commands against a fresh temporary data folder
 * under a temporary current folder. For each test, the constructor switches the current folder,
 * and Dispose kills any server process, restores the old folder and deletes the scratch tree.
 * Vendor(start) assigns the process returned by VendorStandIn.Point to _server. With start false
 * the tests expect no server to answer, and with true they expect a 403 refusal. All command
 * output lands in _out, and the tests check it either line by line or joined as Text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DravoRia;
using DravoRia.Platform;
using Zennerix.Core.Licensing;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

/// <summary>
/// The (licence) jobs: free, update, update-swap, install/uninstall and the AiCenter start, run through
/// their handlers with a scratch data folder. The renewal URL is read from appsettings.json in the
/// current folder, so these tests change the current folder and run alone.
/// </summary>
[CollectionDefinition(nameof(JobsLicenceTests), DisableParallelization = true)]
public class JobsLicenceCollection;

[Collection(nameof(JobsLicenceTests))]
public sealed class JobsLicenceTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance means every test gets its own folder, so state files such as
    /// free_license.json never carry over from one test to the next.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-j12-" + Guid.NewGuid().ToString("N"));
    private readonly string _oldCwd = Directory.GetCurrentDirectory();
    private readonly AgentPaths _p;
    private readonly SystemClock _clock = new();
    private readonly List<string> _out = [];
    /// <summary>
    /// Stays null unless Vendor was called; Dispose checks for that before touching it.
    /// </summary>
    private Process? _server;

    public JobsLicenceTests()
    {
        Directory.CreateDirectory(_dir);
        // This must run before any command does, so the commands resolve files relative to the
        // scratch folder.
        Directory.SetCurrentDirectory(_dir);
        _p = new AgentPaths(Path.Combine(_dir, "data"));
    }

    public void Dispose()
    {
        // The server is stopped before the folder is deleted, because a running process can keep
        // files in it open.
        if (_server is { HasExited: false }) { _server.Kill(); _server.WaitForExit(5000); }
        _server?.Dispose();
        // The old folder is restored first because Windows will not delete a process's current
        // directory, and Delete on the next line would then fail.
        Directory.SetCurrentDirectory(_oldCwd);
        Directory.Delete(_dir, true);
    }

    private void Vendor(bool start) => _server = VendorStandIn.Point(_dir, start);

    /// <summary>
    /// This overload answers yes to every consent question, so tests that don't care about consent
    /// need no callback.
    /// </summary>
    private Task<int> Free(params string[] a) => Free(_ => true, a);
    private Task<int> Free(Func<string, bool> approve, params string[] a) =>
        Commands.FreeAsync(_p, _clock, a, _out.Add, approve, CancellationToken.None);

    private string Text => string.Join("\n", _out);
    private string StateFile => Path.Combine(_p.BaseDir, "free_license.json");

    [Fact]
    public async Task Free_status_makes_the_install_id_on_first_run_and_shows_the_renewal_url()
    {
        // The first status call must create the install ID and write the state file, even when no
        // server is running.
        Vendor(start: false);
        Assert.Equal(0, await Free("status"));
        // The install ID is expected as I- followed by exactly 16 upper-case hex digits.
        Assert.Matches("설치 ID: I-[0-9A-F]{16}", Text);
        Assert.Contains("온라인 갱신: http://127.0.0.1:", Text);
        Assert.True(File.Exists(StateFile));
    }

    [Fact]
    public async Task Free_send_asks_consent_then_the_refusing_server_leaves_the_licence_as_it_was()
    {
        Vendor(start: true);
        var before = FreeLicense.Status(_p, _clock.Now).Until;
        string? asked = null;
        // Exit code 3 marks a refusal by the server. The callback records the consent question so
        // the test can check it names the install ID.
        Assert.Equal(3, await Free(q => { asked = q; return true; }, "send"));
        Assert.Contains("설치 ID", asked);
        Assert.Contains("갱신 서버가 받지 않았습니다 (403): 갱신 요청을 받지 않습니다", Text);
        // The expiry date read before and after the refused send must be equal, and no code may be
        // stored.
        Assert.Equal(before, FreeLicense.Status(_p, _clock.Now).Until);
        Assert.Equal("", FreeRenewal.Load(StateFile).Code);
    }

    [Fact]
    public async Task Free_send_with_stats_declined_sends_nothing()
    {
        Vendor(start: false);
        string? asked = null;
        // Declining consent must give exit code 1 before anything is sent. The question itself
        // must mention that statistics would be sent.
        Assert.Equal(1, await Free(q => { asked = q; return false; }, "send", "--stats"));
        Assert.Contains("보냄 (동의함)", asked);
        Assert.Contains("동의하지 않아 아무것도 보내지 않았습니다", Text);
        // A declined send must not fall back to writing a request file either; that fallback is
        // only for an unreachable server.
        Assert.DoesNotContain("요청 파일", Text);
    }

    [Fact]
    public async Task Free_send_with_the_server_unreachable_falls_back_to_a_request_file()
    {
        Vendor(start: false);
        // Exit code 4 marks an unreachable server. --no-stats keeps the consent question out of
        // this path.
        Assert.Equal(4, await Free("send", "--no-stats"));
        Assert.Contains("갱신 서버에 연결하지 못했습니다", Text);
        // The path of the request file is the rest of the single output line that starts with the
        // fixed prefix.
        var file = _out.Single(l => l.StartsWith("갱신 요청 파일을 만들었습니다: ", StringComparison.Ordinal))["갱신 요청 파일을 만들었습니다: ".Length..];
        // The file is removed in finally, so it is gone even when the prefix check fails.
        try { Assert.StartsWith("MTRF1.", File.ReadAllText(file)); }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task Free_request_writes_the_named_file_and_keeps_its_nonce_pending()
    {
        var file = Path.Combine(_dir, "req.mtrf");
        // An explicit path makes the command write the request there and return 0.
        Assert.Equal(0, await Free("request", file));
        var (r, why) = FreeRenewal.ParseRequest(File.ReadAllText(file));
        Assert.True(r is not null, why);
        // The nonce inside the written request must match the one kept as pending in the state,
        // which is what a later apply is checked against.
        Assert.Equal(FreeRenewal.Load(StateFile).PendingNonce, r!.Nonce);
    }

    [Fact]
    public async Task Free_apply_of_a_code_not_signed_by_the_vendor_leaves_an_expired_install_locked()
    {
        var st = FreeLicense.State(_p, _clock.Now);
        // Moving the first start back two years puts the install past its free period, so it
        // starts out locked.
        st.FirstStart = DateOnly.FromDateTime(_clock.Now.AddYears(-2));
        FreeRenewal.Save(StateFile, st);
        Assert.Equal(0, await Free("request", Path.Combine(_dir, "req.mtrf")));
        st = FreeRenewal.Load(StateFile);
        // A well-formed grant for this install and its pending request, signed by no vendor key.
        var grant = Encoding.UTF8.GetBytes($"{{\"version\":1,\"installId\":\"{st.InstallId}\",\"nonce\":\"{st.PendingNonce}\",\"until\":\"2099-01-01\",\"issued\":\"2026-01-01T00:00:00Z\"}}");
        // The code has three dot-separated parts after the prefix: the encoded grant, 64 random
        // bytes in place of a signature, and 64 'a' characters in the last part.
        var code = FreeRenewal.CodePrefix + B64(grant) + "." + B64(RandomNumberGenerator.GetBytes(64)) + "." + new string('a', 64);
        File.WriteAllText(Path.Combine(_dir, "code.mtrn"), code);
        // Exit code 3 and the message are expected even though the install ID and nonce match, so
        // the signer is what decides the result.
        Assert.Equal(3, await Free("apply", Path.Combine(_dir, "code.mtrn")));
        Assert.Contains("Zennerix 공급자가 발급한 코드가 아닙니다", Text);
        Assert.NotNull(FreeLicense.Locked(_p, _clock.Now));

        // Written straight into the state file, the code is still ignored.
        st = FreeRenewal.Load(StateFile);
        // Storing the code in the state file directly, without going through apply, must not
        // activate the licence; the status must still be inactive and the install still locked.
        st.Code = code;
        FreeRenewal.Save(StateFile, st);
        Assert.False(FreeLicense.Status(_p, _clock.Now).Active);
        Assert.NotNull(FreeLicense.Locked(_p, _clock.Now));
    }

    /// <summary>
    /// Base64url without padding: = is trimmed, + becomes - and / becomes _. For example, the bytes
    /// 0xFB 0xFF encode as +/8= and come out as -_8.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public async Task Free_ask_is_refused_by_the_server_and_no_request_is_kept()
    {
        Vendor(start: true);
        // A refused ask returns 3 and must leave RequestId empty, so a later check has nothing to
        // poll.
        Assert.Equal(3, await Free("ask", "--name", "kim", "--months", "4"));
        Assert.Contains("운영자 서버가 요청을 받지 않았습니다 (403)", Text);
        Assert.Equal("", FreeRenewal.Load(StateFile).RequestId);
    }

    [Fact]
    public async Task Free_check_keeps_a_sent_request_waiting_while_the_server_gives_no_answer()
    {
        Vendor(start: true);
        var st = FreeLicense.State(_p, _clock.Now);
        // A request ID and ticket are written in by hand, so check has a pending request to ask
        // about.
        st.RequestId = "R-1";
        st.RequestTicket = "t";
        FreeRenewal.Save(StateFile, st);
        // When the server gives no answer, check returns 0, reports that it is waiting, and keeps
        // the request ID.
        Assert.Equal(0, await Free("check"));
        Assert.Contains("요청 R-1 처리를 기다리는 중입니다", Text);
        Assert.Equal("R-1", FreeRenewal.Load(StateFile).RequestId);
    }

    /// <summary>Starts DravoRia.exe as a user does (under Mono here) for commands that touch no data folder.</summary>
    internal static (int Code, string[] Lines) Exe(string args)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "DravoRia.exe");
        // When the Mono runtime type is present, the exe is started through mono with its path
        // quoted as the first argument; otherwise it is started directly.
        var mono = Type.GetType("Mono.Runtime") is not null;
        using var p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {args}" : args)
        { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
        // All of standard output is read before WaitForExit, because a child that fills the pipe
        // would block while the parent waits for it to exit.
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Empty lines are dropped, and each line has trailing carriage returns and a byte-order
        // mark trimmed, so lines compare equal on any platform.
        return (p.ExitCode, text.Split(['\n'], StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim('\r', '\uFEFF')).ToArray());
    }

    [Fact]
    public void Version_prints_the_build()
    {
        var (code, lines) = Exe("version");
        Assert.Equal(0, code);
        // The whole output must be exactly one line, built from AgentPaths.AppVersion.
        Assert.Equal($"Zennerix {AgentPaths.AppVersion} · 정식판 (LORMEVAN Labs)", lines.Single());
    }

    [Fact]
    public void Rc5_safety_probe_prints_its_three_lines_and_exits_5_on_a_release_build()
    {
        var (code, lines) = Exe("rc5-safety-probe");
        Assert.Equal(5, code);
        // The three lines must come out in this order. On this build the probe exits 5 with two
        // FAIL lines and one PASS line.
        Assert.Equal(["RC_GUARD=FAIL", "DEFAULT_PATH=FAIL", "MARKER_ABSENT=PASS"], lines);
    }

    /// <summary>
    /// Each call builds a new client over the same data folder and output list. dry is passed
    /// straight to the client's dry-run flag.
    /// </summary>
    private UpdateClient Update(bool dry = false) => new(_p, _clock, dry, _out.Add);

    [Fact]
    public async Task Update_check_reads_nothing_deployed_then_stops_at_the_embedded_release_keys()
    {
        Vendor(start: true);
        // The check must first report that nothing is deployed and then throw a
        // CryptographicException whose message names KEY_ID.
        var e = await Assert.ThrowsAsync<CryptographicException>(() => Update().RunAsync(["update", "check"]));
        Assert.Contains("KEY_ID", e.Message);
        Assert.StartsWith("배포 중인 업데이트 없음", _out[0]);
    }

    [Fact]
    public async Task Update_tick_now_records_the_check_and_status_shows_it()
    {
        Vendor(start: true);
        Assert.Equal(0, await Update().RunAsync(["update", "tick", "--now"]));
        Assert.Equal(0, await Update().RunAsync(["update", "status"]));
        // The assertions expect the status line at index 2, after the lines the tick wrote. It
        // must show both the last-check time and that nothing is deployed.
        Assert.Contains("마지막 확인 ", _out[2]);
        Assert.Contains("배포 중인 업데이트 없음", _out[2]);
    }

    [Fact]
    public async Task Update_download_with_the_server_unreachable_fails()
    {
        Vendor(start: false);
        // A download with approval given still returns 1 when the server cannot be reached, and
        // its first output line says so.
        Assert.Equal(1, await Update().RunAsync(["update", "download", "--approve", "kim"]));
        Assert.StartsWith("업데이트 서버에 연결하지 못했습니다", _out[0]);
    }

    [Fact]
    public async Task Update_apply_only_on_an_installed_service()
    {
        // apply returns 1 with its message when not run from an installed service, even when
        // approval is given.
        Assert.Equal(1, await Update().RunAsync(["update", "apply", "--approve", "kim"]));
        Assert.StartsWith("설치된 Zennerix(서비스)에서만 적용합니다", _out[0]);
    }

    [Fact]
    public async Task Update_status_lists_an_unfinished_swap_and_recover_needs_approval()
    {
        // The work folder is put under the data folder's Updates\9.9.9, where status looks for
        // unfinished swaps.
        var work = Path.Combine(_p.BaseDir, "Updates", "9.9.9");
        Directory.CreateDirectory(work);
        // Hand-written swap.json in the Swapping state, with empty backup and added lists; this is
        // the unfinished state that status and recover detect.
        File.WriteAllText(Path.Combine(work, "swap.json"),
            "{\"Version\":\"9.9.9\",\"InstallDir\":\"x\",\"State\":\"Swapping\",\"WasRunning\":false,\"Backup\":{},\"Added\":[],\"StartedUtc\":\"2026-01-01T00:00:00Z\",\"UpdatedUtc\":\"2026-01-01T00:00:00Z\"}");
        Assert.Equal(0, await Update().RunAsync(["update", "status"]));
        Assert.Contains("끝나지 않은 교체: 9.9.9 (Swapping)", Text);
        // recover without --approve returns 4 and names the one unfinished swap.
        Assert.Equal(4, await Update().RunAsync(["update", "recover"]));
        Assert.Contains("끝나지 않은 교체 1건 (9.9.9)", Text);
    }

    [Fact]
    public async Task Update_auto_needs_approval_and_a_dry_run_saves_none()
    {
        // Turning auto on needs approval: without --approve the result is 4. A dry run with
        // approval returns 0 but leaves the saved setting off.
        Assert.Equal(4, await Update().RunAsync(["update", "auto", "on"]));
        Assert.Equal(0, await Update(dry: true).RunAsync(["update", "auto", "on", "--approve", "kim"]));
        Assert.False(UpdateClient.Summary(_p).Auto);
        Assert.Equal(0, await Update().RunAsync(["update", "auto", "on", "--approve", "kim"]));
        Assert.True(UpdateClient.Summary(_p).Auto);
        // Turning auto off needs no approval.
        Assert.Equal(0, await Update().RunAsync(["update", "auto", "off"]));
        Assert.False(UpdateClient.Summary(_p).Auto);
    }

    [Fact]
    public async Task Update_swap_refuses_a_start_without_a_work_folder_under_updates()
    {
        // With no arguments, and with a --work folder that is not under the data folder's Updates,
        // the swap entry point returns 2.
        Assert.Equal(2, await UpdateClient.SwapMainAsync(["update-swap"]));
        Assert.Equal(2, await UpdateClient.SwapMainAsync(["update-swap", "--work", Path.Combine(_dir, "9.9.9"), "--version", "9.9.9", "--by", "kim"]));
    }

    private Installer Installer(List<string> log) =>
        new(new ChangeExecutor(new CsvChangeLog(_p.ChangeLogFile, _clock), true, log.Add), log.Add);

    [Fact]
    public async Task Install_with_service_dry_run_logs_every_step_and_changes_nothing()
    {
        _p.Ensure();
        Assert.True(await Installer(_out).InstallAsync(true, CancellationToken.None));
        var log = File.ReadAllText(_p.ChangeLogFile);
        // Each named step must appear in the change log, even though none of them runs.
        foreach (var step in new[] { "프로그램 복사", "시스템 PATH에 추가", "서버 등록 파일(.mtr) 연결", "Windows 서비스 등록", "서비스 시작" })
            Assert.Contains(step, log);
        // The dry run must not create the real install folder.
        Assert.False(Directory.Exists(DravoRia.Platform.Installer.InstallDir));
    }

    [Fact]
    public async Task Uninstall_dry_run_keeps_the_data_folder()
    {
        _p.Ensure();
        // A dry uninstall reports success and says the check records, reports and change log were
        // kept.
        Assert.True(await Installer(_out).UninstallAsync(CancellationToken.None));
        Assert.Contains("점검 기록·보고서·변경 기록은 남겨 두었습니다", Text);
    }

    [Fact]
    public async Task AiCenter_starts_and_pack_check_reads_nothing_deployed()
    {
        Vendor(start: true);
        // The pack check must return 0 and say that no learning pack is deployed.
        Assert.Equal(0, await new AiCenter(_p, _clock, true, _out.Add).PackAsync(["ai", "pack", "check"]));
        Assert.Contains("배포 중인 학습팩이 없습니다", Text);
    }
}
