/*
 * Runs the ai and security commands end to end through AiCenter, with output captured into a list
 * and data kept under a per-test scratch folder. AiState in ai_state.json under LogDir is the
 * shared record: commands write it and the assertions read it back through State. Some tests start
 * a local vendor server process, put a fake netsh on PATH or write registry values, and Dispose
 * undoes each of these. The tests expect 0 for success, 1 for a finding or a failed step, 2 for
 * bad arguments or an unknown incident, 3 for a refusal, and 4 where an approving name is required
 * and absent (judge without one gives 2).
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DravoRia;
using DravoRia.Platform;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Zennerix.Core.AI;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Safety;
using Zennerix.Core.Security;
using Zennerix.Core.Symptoms;

namespace Zennerix.Tests;

/// <summary>
/// The (ai) jobs: `ai …` and `security …` through AiCenter as Program.cs calls it, and the realtime
/// service's fallback scan (AiCenter.AutoScanAsync), with a scratch data folder. The online URL is
/// read from appsettings.json in the current folder and one test puts a netsh.exe stand-in on PATH,
/// so these tests change process-wide state and run alone.
/// </summary>
[CollectionDefinition(nameof(JobsAiTests), DisableParallelization = true)]
public class JobsAiCollection;

[Collection(nameof(JobsAiTests))]
public sealed class JobsAiTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder and data.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zx-j14-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The working directory and PATH are captured by field initializers, which run before the
    /// constructor changes them, so Dispose can restore both.
    /// </summary>
    private readonly string _oldCwd = Directory.GetCurrentDirectory();
    private readonly string? _oldPath = Environment.GetEnvironmentVariable("PATH");
    private readonly AgentPaths _p;
    private readonly SystemClock _clock = new();
    private readonly List<string> _out = [];
    /// <summary>
    /// Set only by Vendor; Dispose kills the process if it is still running.
    /// </summary>
    private Process? _server;

    public JobsAiTests()
    {
        Directory.CreateDirectory(_dir);
        Directory.SetCurrentDirectory(_dir);
        _p = new AgentPaths(Path.Combine(_dir, "data"));
    }

    public void Dispose()
    {
        // Kill can leave the process alive for a moment, so waiting up to five seconds lets the
        // folder be deleted afterwards.
        if (_server is { HasExited: false }) { _server.Kill(); _server.WaitForExit(5000); }
        _server?.Dispose();
        Environment.SetEnvironmentVariable("PATH", _oldPath);
        Directory.SetCurrentDirectory(_oldCwd);
        // Canaries planted in Documents (the test host's scratch HOME) go with the test.
        foreach (var c in State.Canaries.Where(c => File.Exists(c.Path)))
        { File.SetAttributes(c.Path, FileAttributes.Normal); File.Delete(c.Path); }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each call builds a new AiCenter on the same paths and clock, so anything carried between
    /// calls must go through files; every output line is appended to _out.
    /// </summary>
    private AiCenter Center() => new(_p, _clock, false, _out.Add);
    private int Ai(params string[] a) => Center().Ai(a);
    private Task<int> Sec(params string[] a) => Center().SecurityAsync(a);
    private string Text => string.Join("\n", _out);
    private string StateFile => Path.Combine(_p.LogDir, "ai_state.json");
    /// <summary>
    /// State reloads the file on every access, so a value read earlier does not reflect later
    /// commands.
    /// </summary>
    private AiState State => AiStore.Load(StateFile);

    /// <summary>
    /// With start false no server listens at the pointed address, which gives the closed-port case.
    /// </summary>
    private void Vendor(bool start) => _server = VendorStandIn.Point(_dir, start);

    /// <summary>A decoy in the scratch folder whose recorded hash no longer matches: a canary hit for the next scan.</summary>
    private void ChangedCanary()
    {
        var decoy = Path.Combine(_dir, "~$zennerix_1234_장부.hwp");
        File.WriteAllText(decoy, "암호화됨");
        var st = State;
        // The recorded hash is of different bytes than the file now holds, so the next scan sees
        // the decoy as changed.
        st.Canaries = [new CanaryFile(decoy, CanaryFiles.Hash(Encoding.UTF8.GetBytes("원래 내용")))];
        AiStore.Save(StateFile, st);
    }

    /// <summary>
    /// Looked up by title, so the tests do not depend on how the catalog forms its ids.
    /// </summary>
    private static string InternetDrops => SymptomCatalog.All.First(s => s.Title == "인터넷이 자꾸 끊겨요").Id;

    // ---- ai ----

    [Fact]
    public void Consult_stops_at_the_question_without_input_and_an_answer_confirms_the_symptom()
    {
        // With no input attached the consult stops at its question; the email address in the
        // phrase is scrubbed, and the stored sample ends in [메일].
        Assert.Equal(0, Ai("ai", "consult", "인터넷이", "자꾸", "끊겨요", "kim@example.com"));
        Assert.Equal("AI 상담: 이번 달 1/3회 (무료판)", _out[0]);
        Assert.Contains("  후보 인터넷이 자꾸 끊겨요 — 1.00 (증상 이름 일치)", _out);
        Assert.Contains("(입력이 연결되지 않아 질문에서 멈춤)", _out);
        Assert.DoesNotContain("증상 확정", Text);

        var c = Center();
        // The answer callback always picks 1, so this consult runs through to a confirmed symptom.
        Assert.Equal(0, c.ConsultWith("인터넷이 자꾸 끊겨요", s => 1));
        Assert.Equal(InternetDrops, c.LastConfirmed);
        Assert.Contains("증상 확정: 「인터넷이 자꾸 끊겨요」", _out);

        var st = State;
        // Both runs count toward the monthly quota and each stores a sample, but only the
        // confirmed one carries a symptom id.
        Assert.Equal(2, st.ConsultsThisMonth);
        Assert.Equal("인터넷이 자꾸 끊겨요 [메일]", st.Samples[0].Text);
        Assert.Null(st.Samples[0].SymptomId);
        Assert.Equal(InternetDrops, st.Samples[1].SymptomId);
    }

    [Fact]
    public void Consult_after_the_free_quota_returns_3_before_matching()
    {
        for (int i = 0; i < 3; i++) Assert.Equal(0, Ai("ai", "consult", "인터넷이 자꾸 끊겨요"));
        _out.Clear();
        // The fourth consult of the month is refused with 3 before any matching, and the count
        // stays at 3.
        Assert.Equal(3, Ai("ai", "consult", "인터넷이 자꾸 끊겨요"));
        Assert.Equal(["무료판 AI 상담은 월 3회입니다 — 이번 달 3회를 모두 썼습니다. 다음 달 1일에 다시 쓸 수 있습니다."], _out);
        Assert.Equal(3, State.ConsultsThisMonth);
    }

    [Fact]
    public void Lexicon_learns_a_word_from_confirmed_samples_and_the_next_consult_offers_it()
    {
        var st = State;
        var now = DateTime.UtcNow;
        // Twenty samples all confirmed as the same symptom and thirty unconfirmed printer samples
        // make 50 sentences. The unknown word is learned for that symptom, and the unconfirmed
        // cluster is listed as a new symptom candidate.
        for (int i = 0; i < 20; i++) st.Samples.Add(new PhraseSample("핑퐁현상 생겨요", InternetDrops, now));
        for (int i = 0; i < 30; i++) st.Samples.Add(new PhraseSample("프린터 종이 걸림", null!, now));
        AiStore.Save(StateFile, st);

        Assert.Equal(0, Ai("ai", "lexicon"));
        Assert.Equal("상담 문장 50개 · 학습 사전 2개 (이번에 추가 2개)", _out[0]);
        Assert.Contains("  + 「핑퐁현상」 → 인터넷이 자꾸 끊겨요 (20번 중 100%)", _out);
        Assert.Contains("  새 증상 후보: 걸림 종이 프린터 (30건) — LORMEVAN Labs 검토 대상", _out);

        _out.Clear();
        Assert.Equal(0, Ai("ai", "consult", "핑퐁현상"));
        // A learned word alone scores 0.40, well below the 1.00 of an exact symptom name.
        Assert.Contains("  후보 인터넷이 자꾸 끊겨요 — 0.40 (학습 낱말: 핑퐁현상)", _out);
    }

    [Fact]
    public void Predict_reads_the_daily_battery_trend()
    {
        var today = DateTime.Today;
        var store = new DailyMetricsStore(_p.LogDir);
        // Twenty daily readings fall by 0.2 each day, from 80 nineteen days ago to 76.2 today,
        // which the output reports as a slope of -0.200%/일.
        for (int i = 19; i >= 0; i--)
        {
            var day = today.AddDays(-i).ToString("yyyy-MM-dd");
            store.Append(day, [new DailyMetric(day, MetricKeys.BatteryHealth, 80 - 0.2 * (19 - i))], today);
        }
        Assert.Equal(0, Ai("ai", "predict"));
        Assert.StartsWith("  [경고] 배터리 — 약 81일: 기울기 -0.200%/일, 추세 현재 76.2%", _out[1]);
    }

    [Fact]
    public void Report_counts_this_months_consults_and_refuses_a_bad_month()
    {
        Assert.Equal(0, Ai("ai", "consult", "인터넷이 자꾸 끊겨요"));
        _out.Clear();
        Assert.Equal(0, Ai("ai", "report"));
        // The heading takes the machine name and the local year and month.
        Assert.Equal($"■ Zennerix AI 월간 보고서 — {Environment.MachineName} · {DateTime.Now.Year}년 {DateTime.Now.Month}월", _out[0]);
        Assert.Contains("5. AI 상담: 1회", _out);
        _out.Clear();
        // A month argument that is not in yyyy-MM form gives 2 and prints the expected format.
        Assert.Equal(2, Ai("ai", "report", "2027-3x"));
        Assert.Equal(["형식: ai report 2027-03"], _out);
    }

    [Fact]
    public void Learn_sends_nothing_without_consent_and_the_stand_in_refuses_what_is_sent()
    {
        // The local server is running, so a send reaches it and is answered with 403.
        Vendor(start: true);
        Assert.Equal(3, Ai("ai", "learn", "send", "--approve", "kim"));
        Assert.Contains("동의하지 않아 보내지 않습니다", Text);
        // Asking for consent without an approver prints the consent document and returns 4; with
        // one the consent is stored.
        Assert.Equal(4, Ai("ai", "learn", "consent"));
        Assert.Contains(LearnSummaries.ConsentDoc.Text, _out);
        Assert.Equal(0, Ai("ai", "learn", "consent", "--approve", "kim"));
        Assert.True(Center().LearnAllowed());

        _out.Clear();
        Assert.Equal(3, Ai("ai", "learn", "send", "--approve", "kim"));
        Assert.Equal("보내지 못했습니다 (403): 갱신 요청을 받지 않습니다 (로컬 시험 서버)", _out[^1]);

        // Withdrawing consent blocks sending again.
        Assert.Equal(0, Ai("ai", "learn", "consent", "off", "--approve", "kim"));
        _out.Clear();
        Assert.Equal(3, Ai("ai", "learn", "send", "--approve", "kim"));
        Assert.Contains("동의하지 않아 보내지 않습니다", Text);
    }

    [Fact]
    public void Learn_send_to_a_closed_port_fails_and_the_change_log_keeps_the_reason()
    {
        // Nothing listens, so the connection fails and the reason is written to change_log.csv
        // along with the rule count, the approver and a 실패 result.
        Vendor(start: false);
        Assert.Equal(0, Ai("ai", "learn", "consent", "--approve", "kim"));
        _out.Clear();
        Assert.Equal(3, Ai("ai", "learn", "send", "--approve", "kim"));
        Assert.Equal("보내지 못했습니다 (change_log.csv 참고)", _out[^1]);
        Assert.Contains("익명 학습 요약 보내기 (규칙 0개, 승인 kim)\",\"실패:", File.ReadAllText(_p.ChangeLogFile));
    }

    [Fact]
    public void Pack_auto_needs_an_approver_to_turn_on_and_the_tick_records_nothing_deployed()
    {
        Vendor(start: true);
        // Turning automatic install on needs an approver, whose name is stored in PackAutoBy;
        // turning it off resets it to an empty string.
        Assert.Equal(4, Ai("ai", "pack", "auto", "on"));
        Assert.Equal(0, Ai("ai", "pack", "auto", "on", "--approve", "kim"));
        Assert.Equal("kim", State.PackAutoBy);

        // With nothing deployed a tick only reports that and installs nothing.
        Assert.Equal(0, Ai("ai", "pack", "tick"));
        Assert.Equal("배포 중인 학습팩 없음", _out[^1]);
        _out.Clear();
        Assert.Equal(0, Ai("ai", "pack", "auto"));
        Assert.StartsWith("학습팩 자동 확인: 6시간마다 · 자동 설치: 켬 (사전 승인 kim, ", _out[0]);
        Assert.EndsWith(" · 배포 중인 학습팩 없음", _out[1]);

        Assert.Equal(0, Ai("ai", "pack", "auto", "off"));
        Assert.Equal("", State.PackAutoBy);
    }

    [Fact]
    public async Task Pack_status_and_a_signed_pack_stop_at_the_embedded_pack_keys()
    {
        var folder = Path.Combine(_dir, "pack");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "pack.json"), "{\"V\":1}");
        File.WriteAllBytes(Path.Combine(folder, "pack.sig"), new byte[10]);
        // A signature of the wrong length is refused before any key is read.
        Assert.Equal(3, Ai("ai", "pack", "install", folder));
        Assert.Equal("설치 거부: 서명 형식", _out[^1]);

        File.WriteAllBytes(Path.Combine(folder, "pack.sig"), new byte[384]);
        // A 384-byte signature passes the format check and reaches the embedded key lookup, which
        // throws a CryptographicException naming KEY_ID; the status command reads those keys too
        // and throws the same way.
        var e = await Assert.ThrowsAsync<CryptographicException>(() => Center().PackAsync(["ai", "pack", "install", folder]));
        Assert.Contains("KEY_ID", e.Message);
        e = Assert.Throws<CryptographicException>(() => Ai("ai", "pack"));
        Assert.Contains("KEY_ID", e.Message);
    }

    // ---- security ----

    [Fact]
    public async Task Harden_writes_the_registry_value_score_sees_it_and_revert_restores_the_old_one()
    {
        const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer";
        // A known starting value is set so that revert has a specific value to restore, and
        // finally deletes the value whatever the outcome.
        using (var k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("NoDriveTypeAutoRun", 0x91, RegistryValueKind.DWord);
        try
        {
            Assert.Equal(0, await Sec("security", "score"));
            Assert.Contains("  ✘ USB 자동 실행 꺼짐 (가중치 5) → security harden h-autorun", _out);
            Assert.Equal(0, await Sec("security", "harden", "h-autorun", "--approve", "kim"));
            // After harden the value reads 0xFF, and score then shows the autorun item as met.
            Assert.Equal(0xFF, Registry.LocalMachine.OpenSubKey(key)!.GetValue("NoDriveTypeAutoRun"));
            _out.Clear();
            Assert.Equal(0, await Sec("security", "score"));
            Assert.Contains("  ✔ USB 자동 실행 꺼짐 (가중치 5)", _out);

            Assert.Equal(0, await Sec("security", "harden", "h-autorun", "--revert", "--approve", "kim"));
            Assert.Equal(0x91, Registry.LocalMachine.OpenSubKey(key)!.GetValue("NoDriveTypeAutoRun"));
            // A second revert finds no undo record and fails with 1.
            Assert.Equal(1, await Sec("security", "harden", "h-autorun", "--revert", "--approve", "kim"));
            Assert.Equal("실패: 되돌리기 기록이 없음 (이 PC 에서 강화하지 않았거나 이미 되돌림) (승인: kim)", _out[^1]);
        }
        finally
        {
            using var k = Registry.LocalMachine.OpenSubKey(key, true);
            k?.DeleteValue("NoDriveTypeAutoRun", false);
        }
    }

    /// <summary>harden h-audit-proc: its command fails here (no auditpol), yet the registry value it
    /// changed stays undoable and revert deletes it again.</summary>
    [Fact]
    public async Task Harden_whose_command_fails_keeps_the_changed_value_undoable()
    {
        const string name = "ProcessCreationIncludeCmdLine_Enabled";
        try
        {
            // The command fails, so the result is 1, yet the registry value is already set to 1
            // and revert removes it.
            Assert.Equal(1, await Sec("security", "harden", "h-audit-proc", "--approve", "kim"));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(SecurityPostureScore.AuditKey)!.GetValue(name));
            Assert.Equal(0, await Sec("security", "harden", "h-audit-proc", "--revert", "--approve", "kim"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(SecurityPostureScore.AuditKey)?.GetValue(name));
        }
        finally
        {
            using var k = Registry.LocalMachine.OpenSubKey(SecurityPostureScore.AuditKey, true);
            k?.DeleteValue(name, false);
        }
    }

    [Fact]
    public async Task Scan_makes_an_incident_from_a_canary_hit_that_approve_runs_and_undo_reverts()
    {
        // netsh.exe stand-in on PATH: it records its arguments and succeeds.
        var bin = Path.Combine(_dir, "bin");
        Directory.CreateDirectory(bin);
        var netsh = Path.Combine(bin, "netsh.exe");
        // A shell script named netsh.exe appends its arguments to netsh.log beside it, and chmod
        // makes it executable, so this test needs a Unix host.
        File.WriteAllText(netsh, "#!/bin/sh\necho \"$*\" >> \"$(dirname \"$0\")/netsh.log\"\n");
        Process.Start("chmod", $"+x \"{netsh}\"")!.WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + _oldPath);
        ChangedCanary();

        // Scan returns 1 when it finds something: the changed decoy becomes one incident waiting
        // in 알림, with isolation and an antivirus scan proposed.
        Assert.Equal(1, await Sec("security", "scan"));
        var inc = Assert.Single(State.Incidents);
        Assert.Equal(SecState.알림, inc.State);
        Assert.Contains(_out, l => l.StartsWith($"  승인: security approve {inc.Id} --approve 이름", StringComparison.Ordinal));
        Assert.Equal(["isolate", "av-scan"], inc.Proposed.Select(a => a.Kind));

        _out.Clear();
        // Approving runs isolation through the script while the antivirus scan fails; a failed
        // secondary step still leaves the incident 조치완료, with an undo record in ai_undo.json.
        Assert.Equal(0, await Sec("security", "approve", inc.Id, "--approve", "kim"));
        Assert.Equal("상태: 조치완료", _out[^1]);
        Assert.Contains("보조 조치 실패 — 핵심 조치는 유지: 백신 빠른 검사 (Defender)", Text);
        Assert.Contains("isolate-", File.ReadAllText(Path.Combine(_p.LogDir, "ai_undo.json")));

        // Undo removes the rules and empties ai_undo.json to {}.
        Assert.Equal(0, await Sec("security", "undo", inc.Id, "--approve", "kim"));
        Assert.Equal("상태: 되돌림", _out[^1]);
        Assert.Equal("{}", File.ReadAllText(Path.Combine(_p.LogDir, "ai_undo.json")));
        var calls = File.ReadAllLines(Path.Combine(bin, "netsh.log"));
        // Four calls: two isolate- rules added on approve and the same two deleted on undo.
        Assert.Equal(4, calls.Length);
        Assert.All(calls.Take(2), c => Assert.StartsWith("advfirewall firewall add rule name=Zennerix 보안 isolate-", c));
        Assert.All(calls.Skip(2), c => Assert.StartsWith("advfirewall firewall delete rule name=Zennerix 보안 isolate-", c));
    }

    [Fact]
    public async Task Canary_install_checks_clean_then_reports_a_changed_decoy_and_remove_deletes_ours()
    {
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        Directory.CreateDirectory(docs);
        // Installing decoys needs an approver; with one, three decoys go straight into Documents
        // and are checked as unchanged.
        Assert.Equal(4, await Sec("security", "canary", "install"));
        Assert.Equal(0, await Sec("security", "canary", "install", "--approve", "kim"));
        var planted = State.Canaries;
        Assert.Equal(3, planted.Count);
        Assert.All(planted, c => Assert.Equal(docs, Path.GetDirectoryName(c.Path)));
        Assert.Equal(0, await Sec("security", "canary"));
        Assert.Equal("미끼 파일 3개 정상", _out[^1]);

        File.WriteAllText(planted[0].Path, "암호화됨");
        // Changing any decoy makes the check return 1 and name that file.
        Assert.Equal(1, await Sec("security", "canary"));
        Assert.Equal($"  ✘ {Path.GetFileName(planted[0].Path)}: 내용 바뀜", _out[^1]);

        // remove deletes only the decoys recorded in state and clears the list.
        Assert.Equal(0, await Sec("security", "canary", "remove", "--approve", "kim"));
        Assert.All(planted, c => Assert.False(File.Exists(c.Path)));
        Assert.Empty(State.Canaries);
    }

    [Fact]
    public async Task Watch_once_raises_a_waiting_incident_and_its_evidence_bundle_when_no_policy_acts()
    {
        ChangedCanary();
        // watch-once looks back ten minutes; with no emergency policy on, it raises the incident
        // and writes its timeline but approves nothing.
        Assert.Equal(0, await Sec("security", "watch-once"));
        Assert.Contains("실시간 감시 한 번 (최근 10분): 새 사건 1건", _out);
        var inc = Assert.Single(State.Incidents);
        Assert.Equal(SecState.알림, inc.State);
        Assert.Null(inc.ApprovedBy);
        Assert.True(File.Exists(Path.Combine(IncidentOrigin.Folder(_p.ReportDir, inc.Id), "타임라인.html")));
    }

    [Fact]
    public async Task The_service_fallback_scan_acts_under_the_local_emergency_policy_and_keeps_av_scan_for_a_person()
    {
        // The emergency policy also needs an approver, whose name appears in ApprovedBy of any
        // incident it acts on.
        Assert.Equal(4, await Sec("security", "policy", "on"));
        Assert.Equal(0, await Sec("security", "policy", "on", "--approve", "kim"));
        ChangedCanary();

        // The call RealtimeSecurityService makes on its fallback interval.
        var made = await new AiCenter(_p, new SystemClock(), false, _ => { }).AutoScanAsync(DateTime.UtcNow.AddMinutes(-12));
        var inc = Assert.Single(made);
        Assert.Equal("긴급 자동 차단 (설정: kim)", inc.ApprovedBy);
        // Only isolation runs automatically; the antivirus scan is logged as needing a person and
        // is left out of Proposed.
        Assert.Equal(["isolate"], inc.Proposed.Select(a => a.Kind));
        Assert.Contains(inc.Log, e => e.What == "자동 실행 대상 아님 (사람 승인 필요): 백신 빠른 검사 (Defender)");
        // No netsh.exe here: the isolation fails and the incident says so.
        Assert.Equal(SecState.조치실패, inc.State);
        // The returned incident is the same one saved in the state file.
        Assert.Equal(inc.Id, Assert.Single(State.Incidents).Id);
    }

    [Fact]
    public async Task Realtime_service_ends_quietly_off_windows()
    {
        // Off Windows, ExecuteTask completes by itself, so awaiting it returns and StopAsync
        // follows without error.
        var svc = new RealtimeSecurityService(NullLogger<RealtimeSecurityService>.Instance,
            Microsoft.Extensions.Options.Options.Create(new SecurityOptions()));
        await svc.StartAsync(CancellationToken.None);
        await svc.ExecuteTask!;
        await svc.StopAsync(CancellationToken.None);
    }

    [Fact]
    public async Task Respond_writes_an_evidence_bundle_that_verify_checks_file_by_file()
    {
        ChangedCanary();
        await Sec("security", "scan");
        var id = State.Incidents.Single().Id;
        // respond prints the bundle folder, the same path IncidentOrigin.Folder gives for the id,
        // and verify returns 0 while the files are untouched.
        Assert.Equal(0, await Sec("security", "respond", id));
        var dir = IncidentOrigin.Folder(_p.ReportDir, id);
        Assert.Equal("증거 묶음: " + dir, _out.Single(l => l.StartsWith("증거 묶음: ", StringComparison.Ordinal)));
        Assert.Equal(0, await Sec("security", "verify", id));

        File.AppendAllText(Path.Combine(dir, "사건보고서.txt"), "고침");
        _out.Clear();
        // After one file changes, verify returns 1 and its first line names that file.
        Assert.Equal(1, await Sec("security", "verify", id));
        Assert.StartsWith("증거 묶음 검증 실패: ", _out[0]);
        Assert.Contains("사건보고서.txt", _out[0]);
    }

    [Fact]
    public async Task Replay_detects_every_attack_and_passes_every_normal_use()
    {
        // All 25 attack scenarios must be detected and none of the 7 normal-use scenarios may
        // alarm for the printed rates.
        Assert.Equal(0, await Sec("security", "replay"));
        Assert.Contains("탐지율 = 25/25 = 100.0% (출시 기준 90% 이상)", _out);
        Assert.Contains("시험 오탐률 = 0/7 = 0.0% (목표 10% 이하, 가정)", _out);
    }

    [Fact]
    public async Task Judge_closes_the_incident_teaches_the_rule_and_refuses_a_second_verdict()
    {
        ChangedCanary();
        await Sec("security", "scan");
        var id = State.Incidents.Single().Id;
        _out.Clear();
        // Judging the incident false closes it and updates the rule's confidence: c = (0 +
        // 0.70×10)/(1 + 10) = 0.636 blends a prior of 0.70 weighted as 10 with 0 real results out
        // of 1 verdict.
        Assert.Equal(0, await Sec("security", "judge", id, "false", "--approve", "kim"));
        Assert.Equal(["  규칙 ransom-rename: c = (0 + 0.70×10)/(1 + 10) = 0.636"], _out);
        var inc = State.Incidents.Single();
        Assert.Equal(SecState.종료, inc.State);
        Assert.True(inc.FalsePositive);

        _out.Clear();
        // A closed incident refuses a second verdict with 1, and the rule's total stays at 1.
        Assert.Equal(1, await Sec("security", "judge", id, "real", "--approve", "kim"));
        Assert.Equal(["할 수 없음: 종료할 수 없는 상태: 종료"], _out);
        Assert.Equal(1, State.RuleStats["ransom-rename"].Total);
    }

    [Fact]
    public async Task Security_steps_without_an_approver_or_with_an_unknown_incident_are_refused()
    {
        ChangedCanary();
        await Sec("security", "scan");
        var id = State.Incidents.Single().Id;

        // Without an approver, approve, undo and harden return 4 and judge returns 2, and the
        // incident stays in 알림.
        Assert.Equal(4, await Sec("security", "approve", id));
        Assert.Equal(4, await Sec("security", "undo", id));
        Assert.Equal(4, await Sec("security", "harden", "h-smb1"));
        Assert.Equal(2, await Sec("security", "judge", id, "real"));
        Assert.Equal(SecState.알림, State.Incidents.Single().State);

        _out.Clear();
        // An unknown incident id gives 2 with 사건 없음 for approve and judge, and respond, verify and
        // report also return 2.
        Assert.Equal(2, await Sec("security", "approve", "0", "--approve", "kim"));
        Assert.Equal(2, await Sec("security", "judge", "0", "real", "--approve", "kim"));
        Assert.Equal(["사건 없음", "사건 없음"], _out);
        Assert.Equal(2, await Sec("security", "respond", "0"));
        Assert.Equal(2, await Sec("security", "verify", "0"));
        Assert.Equal(2, await Sec("security", "report", "0"));
    }
}
