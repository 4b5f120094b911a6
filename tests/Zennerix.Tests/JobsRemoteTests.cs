using System.Security.Cryptography.X509Certificates;
using DravoRia;
using DravoRia.Platform;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;

namespace Zennerix.Tests;

/// <summary>
/// The remote jobs as Program.cs runs them — enroll, remote status|send|leave|trust-new|address,
/// admin-key, admin-sign, the enroll-file / sign-url / remote-progress starts and RemoteQuickService's
/// 30-second check — on a scratch data folder. The only server address is a loopback port with nothing
/// listening. Under Mono CNG/ECDSA are missing, so the device and admin keys end in the code's refusals.
/// </summary>
public class JobsRemoteTests : IDisposable
{
    private sealed class Clock(DateTime now) : IClock { public DateTime Now { get; set; } = now; }

    /// <summary>Enrolment must never touch the device key before the server's CA has been checked.</summary>
    private sealed class UntouchedKey : IDeviceKey
    {
        public byte[] CreateSigningRequest(string subject) => throw new InvalidOperationException("key used");
        public X509Certificate2 Attach(X509Certificate2 certificate) => throw new InvalidOperationException("key used");
        public string Storage => "test";
    }

    private const string Unreachable = "https://127.0.0.1:1";
    /// <summary>A self-signed RSA test certificate standing for the server CA (its key was not kept).</summary>
    private const string CaPem = """
        -----BEGIN CERTIFICATE-----
        MIIDFzCCAf+gAwIBAgIUfysFHkLIK8zR6Rmiu0Lf0E6YQAEwDQYJKoZIhvcNAQEL
        BQAwGzEZMBcGA1UEAwwQWmVubmVyaXggVGVzdCBDQTAeFw0yNjEyMTUxNDE3NTNa
        Fw0zNjEyMTIxNDE3NTNaMBsxGTAXBgNVBAMMEFplbm5lcml4IFRlc3QgQ0EwggEi
        MA0GCSqGSIb3DQEBAQUAA4IBDwAwggEKAoIBAQDM8ZAR4tiAIMtYTZvfdwvMoB/a
        yAT2iuHh+6iZ/CIkhZGNh2zHLlpnFG3BU7190EqemNyNBUXGd18L1/Sj6T/Yv8Av
        I1xFyGSqOzXBta2q5nBUnl2t01svP6Z8VvKwwwceVF0sa4InTUV/TgdYhjORZ/JA
        FlMiEiaGNNmzTNBLcbtUB2tF1kpr1vCkcVov7PCYMFSiZEjjY5JO3rDzkTmpHNpI
        woSaJUFa9jFBc9lU4CWWlP4Zgg5ntg3sFLtYuyiel92En0ciEkCtQXusO6lLQXNj
        A/rYV5s9OQ0LXxNvcNhDS7Q5h+XOtglIP5pj5tRCqmPSjmielrURG4f4wwDtAgMB
        AAGjUzBRMB0GA1UdDgQWBBS3G+OHhg7AoLRDbsF34wFljvEBIzAfBgNVHSMEGDAW
        gBS3G+OHhg7AoLRDbsF34wFljvEBIzAPBgNVHRMBAf8EBTADAQH/MA0GCSqGSIb3
        DQEBCwUAA4IBAQBCp/DCb6Ucmt3dJdPd4qI29Jd2/hRtFq9WwrcKp3iTemsa1eIL
        neq0jbvkhkcMVMe3rEi3QIqwycgj7vnafhib0d6MhLtf3A4YsAUnCYqNexENWiVO
        FUKQWtXmhieDYEX6dxlORDWlmCxrZvnZH6ZfFMkdfhOU9vRbV8x8JdRYswRUmVjb
        FsPPKPxCZZ2vkZkagfTnRPJ3pUKRBKZahxY4BkGbncVu8UHNUtuKcBk52qNSsbUE
        v3TSduiWSm6Z013N+ptWjcG+BAhCM+066EWBFerkA1S0UjMrTA92Mj5qr5Jhsea5
        bfMAAUG7erluXey2FOMYN7hjWD3eH9hxvmPA
        -----END CERTIFICATE-----
        """;

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-jobs-remote-" + Guid.NewGuid().ToString("N"));
    private readonly AgentPaths _paths;
    private readonly Clock _clock = new(DateTime.Now);
    private readonly List<string> _out = [];

    public JobsRemoteTests() => _paths = new AgentPaths(_dir);

    public void Dispose()
    {
        // A report starts the Windows Update cache scan in the background; it may still be writing its file.
        for (var i = 0; Directory.Exists(_dir); i++)
            try { Directory.Delete(_dir, true); }
            catch (IOException) when (i < 20) { Thread.Sleep(100); }
    }

    private string StateFile => RemoteAgent.StateFile(_paths);
    private string Log => File.ReadAllText(_paths.ChangeLogFile);

    private static string CaSha256()
    {
        using var ca = X509Certificate2.CreateFromPem(CaPem.AsSpan());
        return RemoteClient.Sha256Hex(ca);
    }

    private static EnrollToken Token() => new(Unreachable, "code-1", CaSha256());

    private ChangeExecutor Exec(bool dryRun = false) => new(new CsvChangeLog(_paths.ChangeLogFile, _clock), dryRun, _out.Add);

    /// <summary>A PC enrolled at the unreachable address; its device key is not in this PC's key store.</summary>
    private RemoteState Enrolled(Action<RemoteState>? edit = null)
    {
        Directory.CreateDirectory(_dir);
        var st = new RemoteState
        {
            ServerUrl = Unreachable, DeviceId = "dev-1", CaCertPem = CaPem, ClientCertPem = CaPem,
            KeyName = "Zennerix-Device-j11test", KeyStorage = "software", EnrolledAt = _clock.Now,
            TrustedSigners = [new string('a', 64)],
        };
        edit?.Invoke(st);
        st.Save(StateFile);
        return st;
    }

    private static string Request(DateTime expires) => ActionSigning.Request(ActionSigning.PayloadBytes(
        new ActionPayload(1, "act-1", "dev-1", "PC-1", ActionKinds.Scan, [], "점검", "admin", DateTime.UtcNow, expires)));

    // enroll <MTR1.token> --yes : the failure is a RemoteException (Program: "등록 실패", exit 7) and no connection is kept.
    [Fact]
    public async Task Enroll_that_fails_leaves_no_connection_and_logs_the_key_step()
    {
        await Assert.ThrowsAsync<RemoteException>(() => RemoteAgent.EnrollAsync(_paths, Exec(), _clock, Token(), _out.Add, default));
        Assert.False(File.Exists(StateFile));
        Assert.Contains("원격 연결용 기기 키 만들기", Log);
    }

    // enroll <MTR1.token> --dry-run
    [Fact]
    public async Task Enroll_dry_run_makes_no_key_and_saves_no_connection()
    {
        await RemoteAgent.EnrollAsync(_paths, Exec(dryRun: true), _clock, Token(), _out.Add, default);
        Assert.Contains("모의 실행: 키를 만들지 않고 서버에도 연결하지 않았습니다.", _out);
        Assert.False(File.Exists(StateFile));
    }

    [Fact]
    public async Task Enroll_is_refused_while_the_PC_is_connected()
    {
        Enrolled();
        var ex = await Assert.ThrowsAsync<RemoteException>(() => RemoteAgent.EnrollAsync(_paths, Exec(), _clock, Token(), _out.Add, default));
        Assert.Contains("이미 서버에 연결돼 있습니다 (" + Unreachable + ")", ex.Message);
        Assert.False(File.Exists(_paths.ChangeLogFile));   // no key was made
    }

    // The network step of enrolment: a server that cannot be reached is a RemoteException before the key is used.
    [Fact]
    public async Task Enroll_network_failure_is_reported_before_the_device_key_is_used()
    {
        var ex = await Assert.ThrowsAsync<RemoteException>(() =>
            RemoteClient.EnrollAsync(Token(), new UntouchedKey(), "k", "PC-1", "1.0.0", _clock.Now));
        Assert.StartsWith("서버에 연결하지 못했습니다 (" + Unreachable + ")", ex.Message);
    }

    // remote status
    [Fact]
    public void Status_shows_not_connected_then_the_server_and_its_trusted_signers()
    {
        RemoteAgent.Status(_paths, _out.Add);
        Assert.StartsWith("원격 서버: 연결 안 됨", _out.Single());
        _out.Clear();
        Enrolled(s => s.LastError = "보고 실패: 시험");
        RemoteAgent.Status(_paths, _out.Add);
        Assert.Equal("원격 서버: " + Unreachable, _out[0]);
        Assert.Contains("  마지막 오류: 보고 실패: 시험", _out);
        Assert.Contains("  믿는 원격 조치 서명자: " + new string('a', 16) + "…", _out);
    }

    // remote send
    [Fact]
    public async Task Send_that_fails_is_kept_as_the_last_error()
    {
        Enrolled();
        var line = await RemoteAgent.TickAsync(_paths, _clock, default, force: true);
        Assert.StartsWith("보고 실패: ", line);
        var st = RemoteState.Load(StateFile)!;
        Assert.Equal((_clock.Now, line!["보고 실패: ".Length..], false), (st.LastAttempt!.Value, st.LastError, st.Rejected));
        Assert.Null(st.LastSuccess);
    }

    // remote leave [--yes] (and --dry-run)
    [Fact]
    public async Task Leave_keeps_remote_json_in_dry_run_and_removes_it_without_the_device_key()
    {
        Enrolled();
        await RemoteAgent.LeaveAsync(_paths, Exec(dryRun: true), _out.Add, default);
        Assert.True(File.Exists(StateFile));
        await RemoteAgent.LeaveAsync(_paths, Exec(), _out.Add, default);
        Assert.False(File.Exists(StateFile));
        Assert.Contains("기기 키가 이미 없습니다 (설정 파일만 지움).", _out);
        Assert.Equal("연결을 해제했습니다.", _out[^1]);
    }

    // remote trust-new [--approve name]
    [Fact]
    public void TrustNew_trusts_only_signers_the_server_offered()
    {
        Enrolled();
        Assert.Empty(Commands.NewSigners(_paths));
        var stranger = new string('b', 64);
        Assert.Equal(0, Commands.TrustSigners(_paths, _clock, [stranger], "kim", _out.Add));
        Assert.Equal("목록에 없는 지문이라 건너뜀: " + stranger[..16] + "…", _out.Single());
        Assert.DoesNotContain(stranger, RemoteState.Load(StateFile)!.TrustedSigners);
    }

    // remote address <https://host:port>
    [Fact]
    public async Task Address_change_that_cannot_reach_the_new_address_keeps_the_old_one()
    {
        Enrolled();
        var asked = new List<string>();
        var ok = await RemoteAgent.ChangeAddressAsync(_paths, _clock, "https://127.0.0.1:2/", q => { asked.Add(q); return true; }, _out.Add, default);
        Assert.False(ok);   // Program: exit 3
        Assert.Contains("새 주소: https://127.0.0.1:2", asked.Single());
        Assert.Contains(_out, l => l.StartsWith("새 주소로 연결하지 못해 바꾸지 않았습니다: ", StringComparison.Ordinal));
        Assert.Equal(Unreachable, RemoteState.Load(StateFile)!.ServerUrl);
    }

    // remote address <file>: an address file carries the server's CA fingerprint.
    [Fact]
    public async Task Address_file_of_another_server_is_refused_and_the_same_address_needs_no_change()
    {
        Enrolled();
        var file = Path.Combine(_dir, "주소.txt");
        File.WriteAllText(file, new ServerAddress("https://127.0.0.1:2", new string('c', 64)).Encode() + "\r\n");
        Assert.False(await RemoteAgent.ChangeAddressAsync(_paths, _clock, File.ReadAllText(file).Trim(), _ => true, _out.Add, default));
        Assert.StartsWith("이 파일은 이 PC가 등록된 서버의 것이 아닙니다", _out.Single());
        Assert.True(await RemoteAgent.ChangeAddressAsync(_paths, _clock,
            new ServerAddress(Unreachable, CaSha256()).Encode(), _ => throw new InvalidOperationException("asked"), _out.Add, default));
        Assert.Equal("이미 이 주소를 쓰고 있습니다: " + Unreachable, _out[^1]);
    }

    // admin-key create: with no usable key store the key step fails and is logged.
    [Fact]
    public async Task AdminKey_create_without_a_key_store_reports_and_logs_the_failure()
    {
        await Commands.AdminKeyCreateAsync(_paths, _clock, _out.Add, default);
        Assert.Equal("서명 키를 만들지 못했습니다 (change_log.csv 참고).", _out[^1]);
        Assert.Contains("실패: 서명 키를 만들지 못했습니다", Log);
    }

    // admin-sign <malformed> : exit 1 without asking.
    [Fact]
    public void AdminSign_refuses_a_malformed_request()
    {
        Assert.Null(Commands.AdminSign("MTRQ1.not-json", _ => throw new InvalidOperationException("asked"), _out.Add));
        Assert.StartsWith("서명 요청 형식이 아닙니다", _out.Single());
    }

    // admin-sign <MTRQ1…> on a PC without the admin key.
    [Fact]
    public void AdminSign_of_a_valid_request_needs_the_admin_key()
    {
        Assert.Null(Commands.AdminSign(Request(DateTime.UtcNow.AddHours(1)), _ => throw new InvalidOperationException("asked"), _out.Add));
        Assert.Equal("이 PC에 서명 키가 없습니다. 먼저 'admin-key create'.", _out.Single());
    }

    // enroll-file <path>: the window asks with the server address, then shows the failure.
    [Fact]
    public async Task EnrollFile_asks_for_the_server_then_reports_the_failed_enrolment()
    {
        var file = Path.Combine(Directory.CreateDirectory(_dir).FullName, "등록.mtr");
        File.WriteAllText(file, Token().Encode() + "\n");
        var asked = new List<string>();
        var st = await RemoteAgent.EnrollInteractiveAsync(_paths, _clock, "\"" + file + "\"", q => { asked.Add(q); return true; }, _out.Add, default);
        Assert.Null(st);
        Assert.Contains("서버: " + Unreachable, asked.Single());
        Assert.StartsWith("등록 실패: ", _out[^1]);
        Assert.False(File.Exists(StateFile));
    }

    // sign-url zennerix://sign/<id>: the request is fetched with the device key, which this PC cannot open.
    [Fact]
    public async Task SignUrl_on_an_enrolled_PC_without_its_device_key_sends_nothing()
    {
        Enrolled();
        Assert.False(await RemoteAgent.SignFromConsoleAsync(_paths, "act-1", _ => throw new InvalidOperationException("asked"), _out.Add, default));
        Assert.StartsWith("보내지 못했습니다: ", _out.Single());
    }

    // remote-progress: the window reads the file the remote action writes, and closes once it is stale.
    [Fact]
    public void RemoteProgress_window_reads_the_agents_progress_file()
    {
        var now = DateTime.Now;
        new RemoteProgress { Id = "act-1", Kind = ActionKinds.Scan, Title = ActionKinds.Korean(ActionKinds.Scan), From = RemoteProgress.HostOf(Unreachable),
            Step = "점검 중", Percent = 40, Started = now.AddSeconds(-72), Updated = now }.Save(RemoteProgress.FileIn(_paths.BaseDir));
        var p = RemoteProgress.Load(RemoteProgress.FileIn(_dir))!;
        Assert.Equal($"원격 {ActionKinds.Korean(ActionKinds.Scan)} · 127.0.0.1 요청", p.Headline);
        Assert.Equal("40% · 점검 중 · 1분 12초", p.Detail(now));
        Assert.False(p.Stale(now.AddMinutes(9)));
        p.State = "완료";
        Assert.True(p.Stale(now.AddMinutes(2)));
    }

    // RemoteQuickService's 30-second round, first step: a rejected PC is not asked, and a key error stays quiet and changes nothing.
    [Fact]
    public async Task QuickCheck_skips_rejected_PCs_and_stays_quiet_when_the_device_key_cannot_open()
    {
        Enrolled(s => s.Rejected = true);
        Assert.Null(await RemoteAgent.QuickCheckAsync(_paths, _clock, default));
        Enrolled();
        var before = File.ReadAllText(StateFile);
        Assert.Null(await RemoteAgent.QuickCheckAsync(_paths, _clock, default));
        Assert.Equal(before, File.ReadAllText(StateFile));
    }

    // The same round's second step: a change whose signature ran out while it waited for the PC user is
    // not run; its result waits in remote.json for the next report (sent at once, which fails here).
    [Fact]
    public async Task Consent_round_drops_an_expired_change_and_keeps_its_result_for_the_server()
    {
        var utc = _clock.Now.ToUniversalTime();
        var plan = new ActionPayload(1, "act-9", "dev-1", "PC-1", ActionKinds.ApplyPlan, new() { ["plan"] = "p", ["items"] = "1" },
            "수정 1번", "admin", utc.AddHours(-3), utc.AddMinutes(-1));
        Enrolled(s => s.Consents = [Consent.Begin(plan, utc.AddHours(-3))]);
        await RemoteAgent.ProcessConsentsAsync(_paths, _clock, default);
        var st = RemoteState.Load(StateFile)!;
        Assert.Empty(st.Consents);
        Assert.Equal(("act-9", "만료"), (st.PendingResults.Single().Id, st.PendingResults.Single().Status));
        Assert.NotEqual("", st.LastError);   // the report it set off could not open the device key
        Assert.Contains("원격 조치 만료: 수정 1번", Log);
    }
}
