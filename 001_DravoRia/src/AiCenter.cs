using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Zennerix.Core;
using Zennerix.Core.AI;
using Zennerix.Core.Commercial;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;
using Zennerix.Core.Symptoms;
using DravoRia.Platform;

namespace DravoRia;

/// <summary>`ai` 명령. 규칙 기반 상담으로 시작하고, 출력에 반드시 그 사실을 밝힌다.</summary>
public sealed partial class AiCenter
{
    private readonly AgentPaths _p;
    private readonly Zennerix.Core.Safety.SystemClock _clock;
    private readonly bool _dry;
    private readonly Action<string> _w;

    public AiCenter(AgentPaths p, Zennerix.Core.Safety.SystemClock clock, bool dryRun, Action<string> w)
    { _p = p; _clock = clock; _dry = dryRun; _w = w; }

    private string StateFile => Path.Combine(_p.LogDir, "ai_state.json");
    /// <summary>
    /// The month is rolled against the clock before callers read monthly counters such as
    /// ConsultsThisMonth.
    /// </summary>
    private AiState Load() { _p.Ensure(); var s = AiStore.Load(StateFile); AiStore.RollMonth(s, _clock.Now); return s; }
    private void Save(AiState s) => AiStore.Save(StateFile, s);

    /// <summary>
    /// A new executor is made per call. Every change goes through the CSV change log and the
    /// dry-run flag.
    /// </summary>
    private IChangeExecutor Exec() => new ChangeExecutor(new CsvChangeLog(_p.ChangeLogFile, _clock), _dry, _w);
    /// <summary>
    /// Undo data for security actions lives in ai_undo.json in the log directory.
    /// </summary>
    private WindowsSecurityActions Runner() => new(Exec(), Path.Combine(_p.LogDir, "ai_undo.json"));

    /// <summary>
    /// Loaded once per process, when a key is first read (not when AiCenter is made).
    /// </summary>
    private static readonly Lazy<byte[][]> ProductionPackKeys = new(() => TrustedKeys.Load(TrustedKeys.Pack));

    /// <summary>A key list that is built on its first read.</summary>
    private sealed class KeyList(Func<List<byte[]>> load) : IReadOnlyList<byte[]>
    {
        private List<byte[]>? _k;
        private List<byte[]> K => _k ??= load();
        public int Count => K.Count;
        public byte[] this[int i] => K[i];
        public IEnumerator<byte[]> GetEnumerator() => K.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Returns the token after the first occurrence of the name. Returns null when the name is
    /// absent or is the last token.
    /// </summary>
    private static string? Opt(string[] a, string name) { int i = Array.IndexOf(a, name); return i < 0 || i + 1 >= a.Length ? null : a[i + 1]; }
    /// <summary>
    /// Drops every "--" flag and the token right after "--approve", so positional indexes stay
    /// fixed wherever the approval appears. Example: ["ai","pack","install","d","--approve","kim"]
    /// becomes ["ai","pack","install","d"]. The approver is read separately from the raw args with
    /// Opt.
    /// </summary>
    private static string[] Plain(string[] a)
        => a.Where((x, i) => !x.StartsWith("--", StringComparison.Ordinal) && (i == 0 || a[i - 1] != "--approve")).ToArray();

    private string LabKeyFile => Path.Combine(_p.BaseDir, "pack_lab_key.spki");
    private IReadOnlyList<byte[]> TrustedPackKeys() => new KeyList(() =>
    {
        List<byte[]> k = new(ProductionPackKeys.Value);
        // The lab key is trusted only on release-candidate builds and only if the file exists.
        if (Installer.IsReleaseCandidate && File.Exists(LabKeyFile)) k.Add(File.ReadAllBytes(LabKeyFile));
        return k;
    });

    private ContentPackStore Packs() => new(_p.LogDir);
    private (ContentPack? pack, string note) ActivePack()
    {
        _p.Ensure();
        return Packs().LoadActive(TrustedPackKeys(), AgentPaths.AppVersion, _clock.Now.ToUniversalTime());
    }

    /// <summary>
    /// Server-managed installs get the "ai-plus" consult quota and all others get "free".
    /// </summary>
    private string Plan() => FreeLicense.ServerManaged(_p) ? "ai-plus" : "free";

    // ---- 명령 ----
    public int Ai(string[] args)
    {
        var a = Plain(args);
        string sub = a.Length > 1 ? a[1] : "help";
        switch (sub)
        {
            case "consult": return Consult(string.Join(" ", a.Skip(2)));
            case "lexicon": return Lexicon();
            // PackAsync and LearnAsync get the raw args because they need --approve and --install.
            // They rerun Plain themselves.
            case "pack":    return PackAsync(args).GetAwaiter().GetResult();
            case "learn":   return LearnAsync(args).GetAwaiter().GetResult();
            case "predict":
                _w("고장 예측 (하루 기록의 직선 추세, 읽기만)");
                var preds = FailurePredict.Run(new DailyMetricsStore(_p.LogDir).ReadAll(), _clock.Now.Date);
                if (preds.Count == 0) _w("  배터리·디스크 수명 기록이 아직 없습니다 (서비스가 하루 한 번 기록).");
                foreach (var p in preds) _w($"  [{p.Level}] {p.Title}{(p.DaysLeft is null ? "" : $" — 약 {p.DaysLeft}일")}: {p.Basis}");
                return 0;
            case "report":
                var m = a.Length > 2 ? a[2] : _clock.Now.ToString("yyyy-MM");
                // Example: "2027-03" is parsed as 2027-03-01. Any other shape returns 2.
                if (!DateTime.TryParseExact(m + "-01", "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out var month)) { _w("형식: ai report 2027-03"); return 2; }
                {
                    var st = Load();
                    var edition = Environment.MachineName;
                    int year = month.Year, mm = month.Month;
                    var incDays = IncidentRecorder.Read(_p);
                    var dayLines = new DailyMetricsStore(_p.LogDir).ReadAll();
                    var fl = FailurePredict.Run(dayLines, _clock.Now.Date);
                    // The report uses the machine name as edition and passes no fleet alerts.
                    foreach (var line in MonthlyReport.Build(edition, year, mm, incDays, fl, Array.Empty<FleetAlert>(), st.Incidents, st.ConsultsThisMonth))
                        _w(line);
                    return 0;
                }
            default:
                _w("  ai consult \"증상 설명\"   AI 상담 (증상을 말로 설명 → 후보 좁히기 → 증상 확정)");
                _w("  ai lexicon               학습 사전·새 증상 후보 보기 (모인 상담 문장으로 학습)");
                _w("  ai predict               배터리·디스크 고장 예측");
                _w("  ai report [yyyy-MM]      AI 월간 보고서");
                _w("  ai pack                  학습팩 상태 (규칙 신뢰도·새 규칙·사전을 실행 파일 교체 없이 배포)");
                _w("  ai pack install <폴더> --approve 이름   서명된 학습팩(pack.json·pack.sig) 설치");
                _w("  ai pack rollback --approve 이름        이전 학습팩으로 되돌리기");
                _w("  ai pack check [--install --approve 이름]  배포 서버에서 새 학습팩 확인 (단계 배포 대상이면 설치)");
                _w("  ai learn                 익명 학습 요약: 동의 상태와 보낼 내용 미리보기 (숫자만)");
                _w("  ai learn consent [off] --approve 이름  보내기 동의 / 철회");
                _w("  ai learn send --approve 이름           동의한 경우에만 요약 보내기");
                return 0;
        }
    }

    public string? LastConfirmed { get; private set; }

    /// <summary>창의 「증상으로 찾기」 경로. 고르기 화면이 없으면 이전처럼 명령줄에서 처리한다.</summary>
    public int ConsultWith(string text, Func<ConsultSession, int?>? pick) => Consult(text, pick);

    public IReadOnlyList<SecurityIncident> Incidents() => Load().Incidents;
    public bool LearnAllowed() => LearnSummaries.Allowed(Load());

    private int Consult(string text, Func<ConsultSession, int?>? pick = null)
    {
        // Cleared first so every early return leaves no confirmed symptom.
        LastConfirmed = null;
        if (string.IsNullOrWhiteSpace(text)) { _w("사용법: ai consult \"인터넷이 자꾸 끊겨요\""); return 2; }
        var st = Load();
        // The quota line is always printed. An exhausted quota returns 3 before any engine work.
        var (ok, quota) = ConsultQuota.Check(Plan(), st.ConsultsThisMonth);
        _w(quota);
        if (!ok) return 3;

        var (pack, _) = ActivePack();
        // 학습팩의 낱말도 합쳐 읽는다.
        var session = ConsultEngine.Begin(text, ContentPacks.WithWords(st.Lexicon, pack));
        foreach (var c in session.Candidates) _w($"  후보 {c.Title} — {c.Score:0.00} ({c.Basis})");

        if (session.Step == ConsultStep.Question)
        {
            _w(session.Question);
            if (pick is not null)
            {
                var chosen = pick(session);
                // A cancelled pick returns before the counter and sample are saved, so it does not
                // use quota.
                if (chosen is null) { _w("취소했습니다 (상담 횟수에 넣지 않음)."); return 0; }
                ConsultEngine.Answer(session, chosen.Value);
            }
            else if (!Console.IsInputRedirected)
            {
                Console.Write("번호: ");
                var line = Console.ReadLine();
                // Unparsable input is answered as 0.
                ConsultEngine.Answer(session, int.TryParse(line, out var n) ? n : 0);
            }
            else _w("(입력이 연결되지 않아 질문에서 멈춤)");
        }
        else _w(session.Question);
        foreach (var line in session.Log) _w("  · " + line);

        // Counted even when redirected input stops the consult at the question.
        st.ConsultsThisMonth++;
        // The machine and user names are scrubbed from the phrase before it is stored as a sample.
        st.Samples.Add(new PhraseSample(
            Deidentify.Scrub(text, new[] { Environment.MachineName, Environment.UserName }),
            session.Confirmed, _clock.Now.ToUniversalTime()));
        Save(st);

        LastConfirmed = session.Confirmed;
        // The next-step hint is shown only for ids found in SymptomCatalog.
        if (session.Confirmed is { } sid && Zennerix.Core.Symptoms.SymptomCatalog.Get(sid) is { } sym)
        {
            _w("증상 확정: 「" + sym.Title + "」");
            _w("다음: 창 화면의 「증상으로 찾기」에서 이 증상을 고르면 빠른 점검 → 원인 점수 → 승인 후 조치로 이어집니다.");
        }
        _w("※ 이 PC 에는 언어 모델이 연결되어 있지 않아 규칙 기반으로 상담했습니다 (언어 모델 관문은 준비 중).");
        return 0;
    }

    /// <summary>학습팩 설치 — 실행 파일 교체 없음. 기본은 사람 확인(--install --approve), 자동 설치는 사전 승인·끔이 항상 있다.</summary>
    public async Task<int> PackAsync(string[] args)
    {
        var a = Plain(args);
        // a[0] is "ai" and a[1] is "pack", so the sub-command is a[2]. It defaults to "status".
        string sub = a.Length > 2 ? a[2] : "status";
        // Read from the raw args, because Plain removes the approver value.
        string? by = Opt(args, "--approve");
        var store = Packs();
        var keys = TrustedPackKeys();
        switch (sub)
        {
            case "status":
                {
                    var (pk, note) = ActivePack();
                    _w(note + $" · 설치 순번 {store.InstalledSeq()} · 믿는 키 {keys.Count}개{(Installer.IsReleaseCandidate && File.Exists(LabKeyFile) ? " (시험 키 포함)" : "")}");
                    var st = Load();
                    _w("자동 확인: " + (st.PackAutoBy.Length > 0 ? $"자동 설치 켬 (사전 승인 {st.PackAutoBy})" : "확인·대기만") +
                       $" · 마지막 {(st.PackLastCheckUtc is { } c ? c.ToLocalTime().ToString("MM-dd HH:mm") : "없음")}" +
                       (st.PackPendingId.Length > 0 ? $" · ★ 승인 대기: {st.PackPendingId}" : ""));
                    if (pk is null) return 0;
                    _w($"  만든 날 {pk.CreatedUtc:yyyy-MM-dd} · 유효 {pk.ExpiresUtc:yyyy-MM-dd}까지 · {pk.Notes}");
                    foreach (var pr in pk.Priors)
                        _w($"  신뢰도 시작값 {pr.Rule}: {(SecurityRuleBook.Rules.FirstOrDefault(r => r.Id == pr.Rule)?.C0.ToString("0.00") ?? "-")} → {pr.C0:0.00} ({pr.Basis})");
                    foreach (var d in pk.Disable) _w("  끈 규칙: " + d);
                    foreach (var r in pk.CmdRules) _w($"  새 규칙 {r.Id}: {r.Title} ({r.Attack}, c0 {r.C0:0.00})");
                    if (pk.Words.Count > 0) _w($"  상담 낱말 {pk.Words.Count}개");
                    return 0;
                }
            case "install":
                {
                    var dir = a.Length > 3 ? a[3] : "";
                    string json = Path.Combine(dir, "pack.json"), sig = Path.Combine(dir, "pack.sig");
                    if (!File.Exists(json) || !File.Exists(sig)) { _w("사용법: ai pack install <pack.json·pack.sig 가 있는 폴더> --approve 이름"); return 2; }
                    byte[] body = File.ReadAllBytes(json), blob = File.ReadAllBytes(sig);
                    // Verification happens before the approval check. An invalid pack is rejected
                    // with 3 even without --approve, and 4 is only for a verified pack with no
                    // approver.
                    var v = ContentPacks.Verify(body, blob, keys, store.InstalledSeq(), AgentPaths.AppVersion, _clock.Now.ToUniversalTime());
                    if (!v.Ok) { _w("설치 거부: " + v.Text); return 3; }
                    if (string.IsNullOrWhiteSpace(by)) { _w($"학습팩 {v.Pack!.Id}은(는) 탐지·진단 방식을 바꿉니다. 설치하려면 --approve 승인자이름 을 붙이세요. 되돌리기: ai pack rollback"); return 4; }
                    // Installing through the executor writes the change to the CSV log and honours
                    // dry run. The installed sequence becomes the floor for later Verify calls.
                    bool ok = await Exec().RunAsync($"학습팩 설치 {v.Pack!.Id} (순번 {v.Pack.Seq}, 승인 {by})", _ => { store.Install(body, blob, v.Pack.Seq); return Task.CompletedTask; });
                    _w(ok ? $"설치: {v.Pack.Id} — 새 규칙 {v.Pack.CmdRules.Count}개, 신뢰도 {v.Pack.Priors.Count}개, 끈 규칙 {v.Pack.Disable.Count}개, 낱말 {v.Pack.Words.Count}개" : "설치 실패");
                    return ok ? 0 : 1;
                }
            case "check":
                {
                    var (dist, fe) = await FetchDistAsync().ConfigureAwait(false);
                    // The exit code depends on the message prefix. Only the missing-URL text from
                    // FetchDistAsync gives 2, and every other fetch error gives 1. Rewording that
                    // message changes the exit code.
                    if (fe is not null) { _w(fe); return fe.StartsWith("배포 서버 주소", StringComparison.Ordinal) ? 2 : 1; }
                    if (dist is null) { _w("배포 중인 학습팩이 없습니다."); return 0; }
                    var st = Load();
                    // The rollout id is created once and saved. This keeps this PC's bucket the
                    // same across checks.
                    if (st.RolloutId.Length == 0) { st.RolloutId = LearnSummaries.NewLearnId(); Save(st); }
                    int bucket = AiMath.Bucket(st.RolloutId, dist.PackId);
                    bool included = Distribution.Included(st.RolloutId, dist);
                    _w($"배포 중: {dist.PackId} (순번 {dist.Seq}) · 비율 {dist.Percent}%{(dist.Stopped ? " · 긴급 중지됨 — " + dist.StopReason : "")}");
                    // Example: bucket 37 with Percent 50 prints "37 < 50" and the PC is a target.
                    // With Percent 20 it is not yet a target. Eligibility itself comes from
                    // Distribution.Included, not from this text.
                    _w($"이 PC 배포 순번 = SHA-256(팩ID|배포 ID) mod 100 = {bucket} → {(dist.Stopped ? "중지되어 받지 않음" : included ? $"{bucket} < {dist.Percent} 이므로 대상" : $"{bucket} ≥ {dist.Percent} 이므로 아직 대상 아님")}");
                    byte[] body, blob;
                    try { body = Convert.FromBase64String(dist.PackB64); blob = Convert.FromBase64String(dist.SigB64); }
                    catch (FormatException) { _w("배포 안내 형식 오류"); return 1; }
                    // Verification runs even without --install, so a plain check reports whether
                    // the pack would pass.
                    var v = ContentPacks.Verify(body, blob, keys, store.InstalledSeq(), AgentPaths.AppVersion, _clock.Now.ToUniversalTime());
                    _w("서명·순번·내용 확인: " + v.Text);
                    if (!args.Contains("--install")) return 0;
                    // Not being a target is not an error and returns 0. Failed verification
                    // returns 3.
                    if (dist.Stopped || !included) { _w("대상이 아니어서 설치하지 않습니다."); return 0; }
                    if (!v.Ok) { _w("확인을 통과하지 못해 설치하지 않습니다."); return 3; }
                    if (string.IsNullOrWhiteSpace(by)) { _w($"학습팩 {v.Pack!.Id}을(를) 설치하려면 --approve 승인자이름 을 붙이세요."); return 4; }
                    bool ok = await Exec().RunAsync($"학습팩 설치 {v.Pack!.Id} (순번 {v.Pack.Seq}, 배포 서버, 승인 {by})", _ => { store.Install(body, blob, v.Pack.Seq); return Task.CompletedTask; });
                    _w(ok ? $"설치: {v.Pack.Id}" : "설치 실패");
                    return ok ? 0 : 1;
                }
            case "auto":
                {
                    var st = Load();
                    if (a.Length <= 3)
                    {
                        _w($"학습팩 자동 확인: {PackAuto.Interval.TotalHours:0}시간마다 · 자동 설치: " +
                           (st.PackAutoBy.Length > 0 ? $"켬 (사전 승인 {st.PackAutoBy}, {st.PackAutoSinceUtc?.ToLocalTime():yyyy-MM-dd})" : "끔 (확인·대기만)"));
                        _w("마지막 확인: " + (st.PackLastCheckUtc is { } c ? c.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "없음") + " · " + (st.PackCheckNote.Length > 0 ? st.PackCheckNote : "-"));
                        return 0;
                    }
                    if (a[3] == "off")
                    {
                        // Turning automatic install off needs no approver. Turning it on needs
                        // one.
                        bool ok = await Exec().RunAsync("학습팩 자동 설치 끄기",
                            _ => { st.PackAutoBy = ""; st.PackAutoSinceUtc = null; Save(st); return Task.CompletedTask; });
                        _w(ok ? "자동 설치 끔 — 이제 새 학습팩은 확인만 하고 대기로 남깁니다." : "실패");
                        return ok ? 0 : 1;
                    }
                    if (a[3] != "on") { _w("ai pack auto [on|off] --approve 이름"); return 2; }
                    if (string.IsNullOrWhiteSpace(by))
                    {
                        _w("자동 설치를 켜면 서명·순번·배포 대상이 모두 맞는 새 학습팩을 사람 확인 없이 설치합니다 (되돌리기 가능). 켜려면 --approve 승인자이름 을 붙이세요.");
                        return 4;
                    }
                    bool ok2 = await Exec().RunAsync($"학습팩 자동 설치 켜기 (사전 승인 {by})",
                        _ => { st.PackAutoBy = by.Trim(); st.PackAutoSinceUtc = _clock.Now.ToUniversalTime(); Save(st); return Task.CompletedTask; });
                    _w(ok2 ? $"자동 설치 켬 (사전 승인 {by.Trim()}). 끄기: ai pack auto off" : "실패");
                    return ok2 ? 0 : 1;
                }
            case "tick":
                // "tick" skips the interval check.
                _w(await PackTickAsync(force: true).ConfigureAwait(false));
                return 0;
            case "rollback":
                {
                    if (string.IsNullOrWhiteSpace(by)) { _w("학습팩을 이전 것으로 되돌립니다. --approve 승인자이름 을 붙이세요."); return 4; }
                    // msg stays "" unless the executor actually runs the rollback delegate.
                    var msg = ""; bool ok = await Exec().RunAsync($"학습팩 되돌리기 (승인 {by})",
                        _ => { msg = store.Rollback(); return Task.CompletedTask; });
                    _w(ok ? $"{msg} — {ActivePack().note}" : "되돌리기 실패");
                    return ok ? 0 : 1;
                }
        }
        _w("ai pack | ai pack check [--install --approve 이름] | ai pack auto [on|off] --approve 이름 | ai pack tick | ai pack install <폴더> --approve 이름 | ai pack rollback --approve 이름");
        return 2;
    }

    /// <summary>배포 중인 학습팩을 묻기 — 팩 없음=204.</summary>
    private async Task<(DistManifest? dist, string? error)> FetchDistAsync()
    {
        int code; byte[] body;
        try
        {
            if (FreeLicense.ServerManaged(_p))
            {
                var st = RemoteState.Load(RemoteAgent.StateFile(_p));
                using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);
                (code, body) = await RemoteClient.GetDistAsync(st, key, "/api/v1/dist/pack").ConfigureAwait(false);
            }
            else
            {
                // 서버가 없는 설치본도 학습팩을 받는다.
                string url = FreeLicense.OnlineUrl();
                if (url.Length == 0) return (null, "배포 서버 주소가 없습니다 (appsettings 의 Zennerix:FreeRenewal:Url).");
                // The 30-second timeout surfaces as TaskCanceledException, which is caught below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                using var r = await http.GetAsync(url + "/api/v1/dist/pack").ConfigureAwait(false);
                code = (int)r.StatusCode;
                body = await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or RemoteException or CryptographicException)
        { return (null, "배포 서버에 연결하지 못했습니다: " + e.Message); }
        // 204 means nothing is being distributed. It is checked first because its body is empty
        // and would fail Parse.
        if (code == 204) return (null, null);
        if (code != 200 || Distribution.Parse(body) is not { } d) return (null, $"배포 서버 응답 오류 ({code})");
        return (d, null);
    }

    // === 학습팩 자동 확인 ===
    // 엔진(PackAuto)이 서버가 말한 팩의 서명·순번·단계 비율 대상 여부까지 확인해 사람 확인·자동 설치를 고른다.
    public async Task<string> PackTickAsync(bool force = false)
    {
        var now = _clock.Now.ToUniversalTime();
        var st = Load();
        // Outside forced runs, the server is contacted only when PackAuto.Due allows it for the
        // last check time.
        if (!force && !PackAuto.Due(st.PackLastCheckUtc, now)) return "";

        var (dist, err) = await FetchDistAsync().ConfigureAwait(false);
        string msg;
        PackAuto.Act act = PackAuto.Act.None;
        if (err is not null) msg = err;
        else
        {
            // The new id is saved together with everything else at the end of the tick.
            if (st.RolloutId.Length == 0) st.RolloutId = LearnSummaries.NewLearnId(); // 단계 비율의 시드
            var store = Packs();
            PackVerdict? v = null;
            // Empty arrays stand in until decoding succeeds. Bad base64 leaves the verdict null
            // for Decide.
            byte[] body = Array.Empty<byte>(), sig = Array.Empty<byte>();
            if (dist is not null)
            {
                try
                {
                    body = Convert.FromBase64String(dist.PackB64); sig = Convert.FromBase64String(dist.SigB64);
                    v = ContentPacks.Verify(body, sig, TrustedPackKeys(), store.InstalledSeq(), AgentPaths.AppVersion, now);
                }
                catch (FormatException) { v = null; }
            }
            (act, msg) = PackAuto.Decide(dist, dist is not null && Distribution.Included(st.RolloutId, dist), v, st.PackAutoBy);
            if (act == PackAuto.Act.Install)
            {
                bool ok = await Exec().RunAsync($"학습팩 자동 설치 {v!.Pack.Id} (순번 {v.Pack.Seq}, 배포 서버, 사전 승인 {st.PackAutoBy})",
                    _ => { store.Install(body, sig, v.Pack.Seq); return Task.CompletedTask; }).ConfigureAwait(false);
                msg = ok ? $"자동 설치: {v.Pack.Id} (사전 승인 {st.PackAutoBy}) — 되돌리기: ai pack rollback" : "자동 설치 실패: " + v.Pack.Id;
            }
        }
        // The check time and note are stamped on every attempt, including fetch errors.
        st.PackLastCheckUtc = now;
        // The note is kept to at most 200 characters.
        st.PackCheckNote = msg.Length > 200 ? msg[..200] : msg;
        // The pending id survives only while the decision is Pending. Any other outcome
        // clears it.
        st.PackPendingId = act == PackAuto.Act.Pending ? dist!.PackId : "";
        Save(st);
        return msg;
    }

    private int Lexicon()
    {
        var st = Load(); var learned = st.Lexicon.Learn(st.Samples, _clock.Now.ToUniversalTime());
        Save(st);
        _w($"상담 문장 {st.Samples.Count}개 · 학습 사전 {st.Lexicon.Entries.Count(e => !e.Disabled)}개 (이번에 추가 {learned.Count}개)");
        foreach (var e in learned) _w($"  + 「{e.Word}」 → {SymptomCatalog.Get(e.SymptomId)?.Title} ({e.Count}번 중 {e.Share * 100:0}%)");
        foreach (var c in SymptomLexicon.Candidates(st.Samples, 30))
            _w($"  새 증상 후보: {c.Label} ({c.Count}건) — LORMEVAN Labs 검토 대상");
        return 0;
    }

    // ---- AI 보안 센터 ----
    private string ServerIp()
    {
        try
        {
            var st = RemoteState.Load(RemoteAgent.StateFile(_p));
            if (st is null || !Uri.TryCreate(st.ServerUrl, UriKind.Absolute, out var uri)) return "";
            return Dns.GetHostAddresses(uri.Host).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";
        }
        catch (Exception e) when (e is SocketException or ArgumentException or IOException)
        { return ""; }
    }

    private void ReportBlind(DataReadiness r, ContentPack? pack)
    {
        var (blind, unknown) = RuleData.Check(r, pack);
        if (blind.Count == 0 && unknown.Count == 0)
        {
            _w($"탐지 규칙 {SecurityRuleBook.AllRules(pack).Count}개 모두 이 PC 에서 판정할 수 있습니다.");
            return;
        }
        foreach (var (rule, why) in blind) _w("  ⚠ 판정 불가: " + rule.Title + " — " + why);
        if (unknown.Count > 0)
            _w("  ? 확인 못 함 (보안 로그 권한 없음 — 관리자로 실행하면 확인): " + string.Join(", ", unknown.Select(u => u.Title)));
        if (blind.Count > 0)
            _w("  → 「예방 강화」의 h-audit-proc(프로세스·명령줄 기록)·h-psl(PowerShell 기록)을 켜면 판정할 수 있습니다.");
    }

    private int Scan(int hours)
    {
        var st = Load();
        var now = _clock.Now.ToUniversalTime();
        var (pack, note) = ActivePack();
        _w(note);
        ReportBlind(AiSecurityCollector.Readiness(), pack);
        var inputs = AiSecurityCollector.Collect(_clock.Now.AddHours(-hours), st.Canaries, 10);
        foreach (var n in inputs.Base.Notes) _w("  참고: " + n);
        var signals = SecurityRuleBook.Evaluate(inputs, st.Baseline, st.RuleStats, 10, pack);
        var incs = SecurityAi.Correlate(Environment.MachineName, signals);
        // Scan appends every correlated incident. It applies neither the NewOnly filter nor the
        // 500 cap that AutoScanAsync uses.
        if (incs.Count == 0)
            _w($"최근 {hours}시간: 위험 신호 없음 (규칙 10개 확인, 기준선 {(st.Baseline.Active(now) ? "켜짐" : $"학습 중 {(now - st.Baseline.StartedUtc).TotalDays:0}/30일")})");
        foreach (var inc in incs)
        {
            // Only a status that says Defender is off skips "av-scan". A null status keeps the
            // scan proposal.
            bool avOff = AiSecurityCollector.DefenderStatus() is { } ds && !ds.Item1;
            foreach (var (kind, arg) in AiStore.Suggest(inc))
            {
                if (kind == "av-scan" && avOff) continue;
                // "isolate" gets the resolved server IPv4 instead of the suggested argument. An
                // ArgumentException from Make drops just that one proposal.
                try { inc.Proposed.Add(WindowsSecurityActions.Make(kind, kind == "isolate" ? ServerIp() : arg)); }
                catch (ArgumentException) { }
            }
            inc.Notify(now, SecurityAi.Wait(inc.Level));
            st.Incidents.Add(inc);
            var (user, admin) = SecurityAi.Audience(inc.Level);
            _w($"사건 {inc.Id} [{inc.Level}] {inc.RiskBasis} — 알림: {(user ? "사용자" : "")}{(admin ? "·관리자" : "")}");
            foreach (var s in inc.Signals) _w($"  · {s.Title}: {s.Evidence} (c={s.Confidence:0.00})");
            foreach (var act in inc.Proposed) _w($"  제안: {act.Title} (되돌리기: {act.RevertTitle})");
            if (inc.Proposed.Count > 0)
                _w($"  승인: security approve {inc.Id} --approve 이름   (만료 {inc.ExpiresUtc!.Value.ToLocalTime():MM-dd HH:mm})");
        }
        st.LastScanUtc = now;
        Save(st);
        // Exit code 1 means at least one incident reached Danger or higher.
        return incs.Any(i => i.Level >= SecLevel.위험) ? 1 : 0;
    }

    public string EmergencyFile => Path.Combine(_p.BaseDir, "emergency_policy.json");

    /// <summary>실시간 감시 한 번 — 새 신호만 사건으로 묶고, 로컬 긴급 정책이 허락하면 바로 조치한다.</summary>
    public async Task<List<SecurityIncident>> AutoScanAsync(DateTime sinceUtc)
    {
        await AutoLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var st = Load();
            var now = DateTime.UtcNow;
            var pack = ActivePack().pack;
            // Collect is given local time. Scan passes the local clock, so the UTC start is
            // converted here.
            var inputs = AiSecurityCollector.Collect(sinceUtc.ToLocalTime(), st.Canaries, 10);
            // NewOnly drops signals already covered by stored incidents. Without it, every watch
            // pass would raise the same incident again.
            var fresh = SecurityAi.NewOnly(SecurityRuleBook.Evaluate(inputs, st.Baseline, st.RuleStats, 10, pack), st.Incidents, now);
            var incs = SecurityAi.Correlate(Environment.MachineName, fresh);
            foreach (var inc in incs)
            {
                bool avOff = AiSecurityCollector.DefenderStatus() is { } ds && !ds.Item1;
                foreach (var (kind, arg) in AiStore.Suggest(inc))
                {
                    if (kind == "av-scan" && avOff) continue;
                    try { inc.Proposed.Add(WindowsSecurityActions.Make(kind, kind == "isolate" ? ServerIp() : arg)); }
                    catch (ArgumentException) { }
                }
                inc.Notify(now, SecurityAi.Wait(inc.Level));
                inc.Log.Add(new SecEvent(now, "AI", $"실시간 감시로 감지 · 감지 지연 {SecurityAi.DetectionDelaySeconds(inc, now):0}초 (= 사건 생성 − 첫 신호 시각)"));
                var policy = LocalEmergency.Load(EmergencyFile);
                // Actions run without a human only when the local emergency policy grants some for
                // this incident. The policy file is reloaded for each incident.
                if (policy.AutoActions(inc).Count > 0)
                {
                    inc.ApproveByLocalPolicy(now, policy);
                    await inc.ExecuteAsync(Runner(), now).ConfigureAwait(false);
                    // The delay is measured from the earliest signal of the incident, not from
                    // when the scan started.
                    inc.Log.Add(new SecEvent(DateTime.UtcNow, "AI", $"자동 차단까지 걸린 시간 {(DateTime.UtcNow - inc.Signals.Min(x => x.Utc)).TotalSeconds:0}초 (= 조치 완료 − 첫 신호 시각)"));
                }
                st.Incidents.Add(inc);
                // An evidence bundle is built only at Danger or above. File errors are written to
                // the incident log so one failed bundle does not stop the pass.
                if (inc.Level >= SecLevel.위험)
                {
                    try { Respond(inc, "[작성 필요: 회사명]"); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { inc.Log.Add(new SecEvent(DateTime.UtcNow, "AI", "증거 묶음을 만들지 못함: " + e.Message)); }
                }
            }
            // Keeps only the newest 500 incidents by dropping from the front. Example: 503 stored
            // incidents means the first 3 are removed.
            if (st.Incidents.Count > 500) st.Incidents.RemoveRange(0, st.Incidents.Count - 500);
            st.LastScanUtc = now;
            Save(st);
            return incs;
        }
        finally { AutoLock.Release(); }
    }

    /// <summary>사건의 증거 묶음(보고서·체크리스트·신고서·통지문 초안·타임라인)을 만들고 폴더를 돌려준다.</summary>
    public string? Respond(SecurityIncident i, string org = "[작성 필요: 회사명]")
    {
        // An incident without signals yields null. Min over the signals below needs at least one.
        if (i.Signals.Count == 0) return null;
        var (from, to) = IncidentOrigin.Window(i);
        var notes = new List<string>();
        var raw = ForensicsCollector.Collect(from, to, notes);
        var timeline = IncidentOrigin.Timeline(i, raw);
        var origins = IncidentOrigin.Origins(i, timeline);
        var first = i.Signals.Min(s => s.Utc).ToLocalTime();
        string dir = IncidentOrigin.Folder(_p.ReportDir, i.Id);
        var files = new Dictionary<string, string>
        {
            ["사건보고서.txt"] = string.Join("\r\n", SecurityReports.Incident(i, Environment.MachineName, org)),
            ["첫24시간_체크리스트.txt"] = string.Join("\r\n", IncidentResponse.Checklist(i, first)) + "\r\n\r\n※ 이 문서는 Zennerix 가 기록으로 만든 초안·참고용입니다. 신고 대상·기한·통지 범위는 회사 상황에 따라 다르므로 담당자·전문가(변호사 등)가 확인한 뒤 사용하세요.",
            ["KISA_신고서_초안.txt"] = IncidentResponse.KisaDraft(i, origins, org, Environment.MachineName, first),
            ["통지문_초안.txt"] = IncidentResponse.NoticeDraft(org, first),
            ["타임라인.csv"] = "시각,종류,내용,출처\r\n" + string.Join("\r\n", timeline.Select(e => $"{e.Utc.ToLocalTime():yyyy-MM-dd HH:mm:ss},{Csv(e.Kind)},{Csv(e.Text)},{Csv(e.Source)}")),
            ["origin.txt"] = IncidentOrigin.Short(origins),
            ["기록_읽기_참고.txt"] = notes.Count == 0 ? "모든 기록을 읽었습니다." : string.Join("\r\n", notes),
        };
        // The returned manifest hash covers only the files in the dictionary.
        string hash = IncidentOrigin.WriteBundle(dir, files, DateTime.UtcNow);
        // The HTML is written after WriteBundle, so it is not among the files passed to it. The
        // encoding adds a UTF-8 BOM.
        File.WriteAllText(Path.Combine(dir, "타임라인.html"), IncidentOrigin.TimelineHtml(i, timeline, origins, Environment.MachineName, hash), new UTF8Encoding(true));
        // The logged hash is cut to 16 characters for display.
        Exec().Note("사건 " + i.Id + " 증거 묶음 (읽기만)", dir + " · 목록 해시 " + hash.Substring(0, 16) + "…");
        return dir;
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled. Example: a"b becomes "a""b".
    /// </summary>
    private static string Csv(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public async Task<int> SecurityAsync(string[] args)
    {
        var a = Plain(args);
        // Assumes at least two plain tokens.
        string sub = a[1];
        string? by = Opt(args, "--approve");
        switch (sub)
        {
            case "judge":
                {
                    if (string.IsNullOrWhiteSpace(by) || a.Length < 4 || (a[3] is not ("real" or "false"))) { _w("사용법: security judge <사건ID> real|false --approve 이름"); return 2; }
                    var st = Load();
                    var inc = st.Incidents.FirstOrDefault(x => x.Id == (a.Length > 2 ? a[2] : ""));
                    if (inc is null) { _w("사건 없음"); return 2; }
                    var nowU = _clock.Now.ToUniversalTime();
                    // An incident still awaiting approval (알림) is rejected before closing. "false" marks the rejection
                    // as a false positive, and "real" is passed to Close.
                    // An incident that cannot be closed (for example one already 종료) is refused
                    // with 1, as approve and undo refuse theirs.
                    try
                    {
                        if (inc.State == SecState.알림) inc.Reject(nowU, by, a[3] == "false");
                        inc.Close(nowU, by, a[3] == "real");
                    }
                    catch (InvalidOperationException e) { _w("할 수 없음: " + e.Message); return 1; }
                    foreach (var (rule, stat) in SecurityAi.Learn(st.RuleStats, new[] { inc }))
                    {
                        // Learned stats keep the learned values but reset C0 to the prior from the
                        // active pack.
                        st.RuleStats[rule] = stat with { C0 = SecurityRuleBook.Prior(rule, ActivePack().pack) };
                        _w($"  규칙 {rule}: {st.RuleStats[rule].Basis}");
                    }
                    Save(st);
                    return 0;
                }
            case "approve": case "undo":
                return await ActAsync(sub, a.Length > 2 ? a[2] : "", by);
            case "incidents":
                foreach (var inc in Load().Incidents.TakeLast(30))
                    _w($"  {inc.Id} [{inc.Level}] {inc.State} R={inc.Risk:0.00} {string.Join(", ", inc.Signals.Select(s => s.Title).Distinct())}");
                return 0;
            case "score":
                {
                    var items = AiSecurityCollector.Posture();
                    var (score, basis, _) = SecurityPostureScore.Score(items);
                    _w($"보안 점수: {(score is { } sc ? sc.ToString("0.0") : "계산 불가")}  ({basis})");
                    foreach (var item in items)
                        _w($"  {(item.Ok is { } good ? (good ? "✔" : "✘") : "?")} {item.Title} (가중치 {item.Weight}){(item.Ok == false && item.HardeningId != null ? " → security harden " + item.HardeningId : "")}");
                    ReportBlind(AiSecurityCollector.Readiness(), ActivePack().pack);
                    return 0;
                }
            case "harden":
                {
                    var hd = SecurityPostureScore.Catalog.FirstOrDefault(x => x.Id == (a.Length > 2 ? a[2] : ""));
                    if (hd is null)
                    {
                        foreach (var h in SecurityPostureScore.Catalog) _w($"  {h.Id}: {h.Title} — {h.Why}");
                        return 0;
                    }
                    if (string.IsNullOrWhiteSpace(by)) { _w("「" + hd.Title + "」은(는) PC 설정을 바꿉니다. 실행하려면 --approve 승인자이름 을 붙이세요. 되돌리기: --revert"); return 4; }
                    var runner = Runner();
                    var (ok, text) = args.Contains("--revert") ? await runner.UnhardenAsync(hd) : await runner.HardenAsync(hd);
                    _w($"{(ok ? "완료" : "실패")}: {text} (승인: {by})");
                    return ok ? 0 : 1;
                }
            case "policy":
                {
                    // The policy file sits in the data folder itself, which a first run may not have yet.
                    _p.Ensure();
                    var cur = LocalEmergency.Load(EmergencyFile);
                    string want = a.Length > 2 ? a[2] : "status";
                    if (want == "status") { _w("긴급 자동 차단: " + cur.Describe()); return 0; }
                    if (want is not ("on" or "off")) { _w("사용법: security policy [status|on|off] --approve 이름   (on = 위험 등급에서 격리·IP 차단·프로세스 종료 자동)"); return 2; }
                    if (string.IsNullOrWhiteSpace(by)) { _w("설정을 바꾸려면 --approve 이름 을 붙이세요 (변경 기록에 남음)."); return 4; }
                    var next = want == "on" ? LocalEmergency.Recommended(by, DateTime.UtcNow) : LocalEmergency.Off with { SetBy = by, SetUtc = DateTime.UtcNow };
                    bool ok = await Exec().RunAsync("긴급 자동 차단 설정: " + cur.Describe() + " → " + next.Describe(),
                        _ => { next.Save(EmergencyFile); return Task.CompletedTask; });
                    _w(ok ? "긴급 자동 차단: " + next.Describe() : "바꾸지 못했습니다");
                    return ok ? 0 : 1;
                }
            case "scan":
            {
                int hours = a.Length > 2 && int.TryParse(a[2], out var h) ? h : 24;
                return Scan(hours);
            }
            case "watch-once":
            {
                // 실시간 감시와 같은 길로 한 번 돈다.
                int minutes = a.Length > 2 && int.TryParse(a[2], out var m) ? Math.Clamp(m, 1, 1440) : 10;
                var found = await AutoScanAsync(DateTime.UtcNow.AddMinutes(-minutes));
                _w($"실시간 감시 한 번 (최근 {minutes}분): 새 사건 {found.Count}건");
                foreach (var i in found)
                {
                    _w($"  사건 {i.Id} [{i.Level}] {i.State} {string.Join(", ", i.Signals.Select(x => x.Title).Distinct())}");
                    foreach (var e in i.Log.TakeLast(8)) _w($"    · [{e.By}] {e.What}");
                }
                return 0;
            }
            case "respond":
            {
                // 증거 묶음 — 실시간 감시와 같은 길로 만든다.
                var st = Load();
                var inc = st.Incidents.FirstOrDefault(x => x.Id == (a.Length > 2 ? a[2] : ""));
                if (inc is null) { _w("사용법: security respond <사건ID>   (사건 목록: security incidents)"); return 2; }
                var dir = Respond(inc, "[작성 필요: 회사명]");
                if (dir is null) { _w("신호가 없는 사건입니다."); return 1; }
                _w("증거 묶음: " + dir);
                _w("  타임라인.html · 사건보고서 · 첫24시간_체크리스트 · KISA_신고서_초안 · 통지문_초안 · 증거목록_SHA256");
                _w($"  들어온 길 후보: {IncidentOrigin.Load(_p.ReportDir, inc.Id) ?? "-"}");
                _w("※ 이 문서는 Zennerix 가 기록으로 만든 초안·참고용입니다. 신고 대상·기한·통지 범위는 회사 상황에 따라 다르므로 담당자·전문가(변호사 등)가 확인한 뒤 사용하세요.");
                return 0;
            }
            case "verify":
            {
                // 증거 묶음의 파일을 목록 해시와 맞춰 본다.
                string id = a.Length > 2 ? a[2] : "";
                string dir = IncidentOrigin.Folder(_p.ReportDir, id);
                // An empty id is refused before any folder is checked.
                if (id.Length == 0 || !Directory.Exists(dir)) { _w("사용법: security verify <사건ID>   (증거 묶음이 있는 사건)"); return 2; }
                var issues = IncidentOrigin.VerifyBundle(dir);
                _w(issues.Count == 0 ? $"증거 묶음 검증: 모든 파일이 목록 해시와 같음 ({dir})" : "증거 묶음 검증 실패: " + string.Join(", ", issues));
                return issues.Count == 0 ? 0 : 1;
            }
            case "canary":
            {
                var st = Load();
                if (a.Length > 3 && a[2] == "install" && a[3] == "wide")
                {
                    if (string.IsNullOrWhiteSpace(by)) { _w("문서·바탕 화면·사진·다운로드·동영상 폴더에 미끼 파일을 둡니다. --approve 이름 을 붙이세요."); return 4; }
                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    // Document canaries are planned only when none of the tracked canaries still
                    // exist.
                    var plan = st.Canaries.Any(c => File.Exists(c.Path)) ? new List<(string, byte[])>() : CanaryFiles.Plan(docs, Environment.TickCount);
                    var dirs = new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                        DownloadsDir(),
                    }.Where(d => d.Length > 0 && Directory.Exists(d)).ToList();
                    var wide = CanaryFiles.PlanWide(dirs, Environment.TickCount + 7)
                        .Where(x => st.Canaries.All(c => !string.Equals(c.Path, x.Item1, StringComparison.OrdinalIgnoreCase))).ToList();
                    bool ok = await Exec().RunAsync($"미끼 파일 넓게 두기 (문서 {plan.Count}개 · 그 밖 {dirs.Count}개 폴더에 {wide.Count}개, 숨김) · 승인 {by}", _ =>
                    {
                        foreach (var (path, bytes) in plan) File.WriteAllBytes(path, bytes);
                        foreach (var (path, bytes) in wide)
                        {
                            File.WriteAllBytes(path, bytes);
                            // Only the wide canaries are hidden. The document-folder ones keep
                            // normal attributes.
                            File.SetAttributes(path, FileAttributes.Hidden);
                        }
                        return Task.CompletedTask;
                    });
                    if (ok && !_dry)
                    {
                        // The new list keeps the tracked canaries still on disk and adds the new
                        // ones with their hashes. It is saved only after a real, successful run.
                        st.Canaries = st.Canaries.Where(c => File.Exists(c.Path))
                            .Concat(plan.Concat(wide).Select(x => new CanaryFile(x.Item1, CanaryFiles.Hash(x.Item2)))).ToList();
                        Save(st);
                    }
                    _w(ok ? $"미끼 파일 {st.Canaries.Count}개를 감시합니다 (문서·{string.Join("·", dirs.Select(d => Path.GetFileName(d)))}). 바뀌거나 사라지면 랜섬웨어 경보." : "실패");
                    return ok ? 0 : 1;
                }
                if (a.Length > 2 && a[2] == "remove")
                {
                    if (string.IsNullOrWhiteSpace(by)) { _w("미끼 파일을 지웁니다 (Zennerix 가 만든 이름만). --approve 이름 을 붙이세요."); return 4; }
                    // Only files that CanaryFiles.IsOurs accepts are deleted.
                    var ours = st.Canaries.Where(c => CanaryFiles.IsOurs(c.Path)).ToList();
                    bool ok = await Exec().RunAsync($"미끼 파일 지우기 ({ours.Count}개, Zennerix 가 만든 것만) · 승인 {by}", _ =>
                    {
                        foreach (var f in ours.Where(x => File.Exists(x.Path)))
                        {
                            // Attributes are reset before deleting, since wide canaries are
                            // hidden.
                            File.SetAttributes(f.Path, FileAttributes.Normal);
                            File.Delete(f.Path);
                        }
                        return Task.CompletedTask;
                    });
                    // The whole tracked list is emptied, including entries that IsOurs did not
                    // accept.
                    if (ok && !_dry) { st.Canaries = new List<CanaryFile>(); Save(st); }
                    _w(ok ? $"미끼 파일 {ours.Count}개를 지웠습니다 (감시 끝)." : "실패");
                    return ok ? 0 : 1;
                }
                if (a.Length > 2 && a[2] == "install")
                {
                    if (string.IsNullOrWhiteSpace(by)) { _w("문서 폴더에 미끼 파일 3개를 만듭니다. --approve 이름 을 붙이세요."); return 4; }
                    var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    var plan = CanaryFiles.Plan(docs, Environment.TickCount);
                    bool ok = await Exec().RunAsync("미끼 파일 만들기 (문서 폴더 3개)", _ =>
                    {
                        foreach (var (path, bytes) in plan) File.WriteAllBytes(path, bytes);
                        return Task.CompletedTask;
                    });
                    if (ok && !_dry)
                    {
                        // Replaces the tracked list with the three new files.
                        st.Canaries = plan.Select(x => new CanaryFile(x.Item1, CanaryFiles.Hash(x.Item2))).ToList();
                        Save(st);
                    }
                    _w(ok ? $"미끼 파일 {plan.Count}개: {docs}" : "실패");
                    return ok ? 0 : 1;
                }
                var hits = CanaryFiles.Check(st.Canaries);
                _w(st.Canaries.Count == 0 ? "미끼 파일 없음 (security canary install --approve 이름)"
                   : hits.Count == 0 ? $"미끼 파일 {st.Canaries.Count}개 정상"
                   : string.Join("\n", hits.Select(h => "  ✘ " + h.Name + ": " + h.What)));
                // Any changed or missing canary gives exit code 1.
                return hits.Count == 0 ? 0 : 1;
            }
            case "replay":
            {
                _w($"공격 재현 {AttackReplay.All.Count}종 (흔적만 엔진에 넣어 판정 — 실제 공격 동작 없음)");
                // A replay counts as detected only when Detected and RuleHit are both true. State
                // is reloaded for each scenario.
                var results = AttackReplay.All.Select(s => AttackReplay.Run(s, DateTime.UtcNow, Load().RuleStats)).ToList();
                foreach (var res in results) _w($"  {(res.Detected && res.RuleHit ? "탐지" : "놓침")} {res.Title}: {res.Level} {res.Basis}");
                int hit = results.Count(x => x.Detected && x.RuleHit);
                _w($"탐지율 = {hit}/{results.Count} = {100d * hit / results.Count:0.0}% (출시 기준 90% 이상)");
                var benign = AttackReplay.Benign.Select(b => (b, AttackReplay.RunBenign(b, DateTime.UtcNow))).ToList();
                _w($"정상 사용 {benign.Count}종 (오탐이 없어야 함)");
                foreach (var (scenario, verdict) in benign) _w($"  {(verdict.Item1 ? "오탐" : "통과")} {scenario.Title}: {verdict.Item2}");
                int falsePos = benign.Count(x => x.Item2.Item1);
                _w($"시험 오탐률 = {falsePos}/{benign.Count} = {100d * falsePos / benign.Count:0.0}% (목표 10% 이하, 가정)");
                return 0;
            }
            case "report":
            {
                var st = Load();
                if (a.Length > 2 && a[2] == "weekly")
                {
                    // The weekly report covers the last 7 days in UTC.
                    foreach (var line in SecurityReports.Weekly(st.Incidents, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow)) _w(line);
                    return 0;
                }
                var inc = st.Incidents.FirstOrDefault(x => x.Id == (a.Length > 2 ? a[2] : ""));
                if (inc is null) { _w("사용법: security report <사건ID> | weekly"); return 2; }
                foreach (var line in SecurityReports.Incident(inc, Environment.MachineName, "-")) _w(line);
                return 0;
            }
        }
        _w("  security [시간]                    보안 기록 요약 (기존)");
        _w("  security score                     보안 점수와 강화 제안 (읽기만)");
        _w("  security harden <id> --approve 이름 [--revert]   예방 강화 9종 적용·되돌리기");
        _w("  security scan [시간]               AI 보안 판정: 규칙 10개 → 사건 → 위험 점수 (읽기만)");
        _w("  security incidents                 사건 목록");
        _w("  security approve <사건ID> --approve 이름   제안된 방어 조치 실행");
        _w("  security undo <사건ID> --approve 이름      방어 조치 되돌리기");
        _w("  security judge <사건ID> real|false --approve 이름   판정 (규칙 신뢰도 학습)");
        _w("  security canary install [wide] --approve 이름 | canary | canary remove --approve 이름   미끼 파일 만들기(wide = 바탕 화면·사진·다운로드·동영상까지)·확인·지우기");
        _w("  security replay                    공격 재현 25종·정상 7종 판정 시험");
        _w("  security report <사건ID>|weekly    사건·주간 보고서");
        return 0;
    }

    /// <summary>사건에 제안된 방어 조치를 승인·실행하거나 되돌린다.</summary>
    private async Task<int> ActAsync(string sub, string id, string? by)
    {
        if (string.IsNullOrWhiteSpace(by)) { _w("사용법: security " + sub + " <사건ID> --approve 이름"); return 4; }
        var st = Load();
        var inc = st.Incidents.FirstOrDefault(x => x.Id == id);
        if (inc is null) { _w("사건 없음"); return 2; }
        var now = _clock.Now.ToUniversalTime();
        try
        {
            if (sub == "approve") { inc.Approve(now, by); await inc.ExecuteAsync(Runner(), now); }
            else await inc.RevertAsync(Runner(), now, by);
        }
        catch (InvalidOperationException e) { _w("할 수 없음: " + e.Message); Save(st); return 1; }
        // Shows one log entry per proposed action plus one more.
        foreach (var e in inc.Log.TakeLast(inc.Proposed.Count + 1)) _w("  " + e.By + ": " + e.What);
        Save(st);
        _w("상태: " + inc.State);
        // Only 조치완료 (approve) or 되돌림 (undo) counts as success.
        return inc.State is SecState.조치완료 or SecState.되돌림 ? 0 : 1;
    }

    private static string DownloadsDir()
    {
        // Falls back to UserProfile\Downloads when the key or value is missing or blank.
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
        var v = k?.GetValue("{374DE290-123F-4565-9164-39C4925E467B}") as string;
        return string.IsNullOrWhiteSpace(v) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads") : v;
    }

    /// <summary>
    /// Static, so AutoScanAsync calls from any instance run one at a time. Each run loads, changes
    /// and saves the same ai_state.json.
    /// </summary>
    private static readonly SemaphoreSlim AutoLock = new(1, 1);
}
