using System.Diagnostics;
using System.Text.Json;
using Zennerix.Core.Commercial;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;
using Zennerix.Core.Updates;
using DravoRia.Platform;

namespace DravoRia;

/// <summary>
/// 제품 업데이트. 서버의 서명된 공지를 받아 확인하고, 승인이 있으면 패키지를 내려받아
/// 크기·SHA-256 을 공지와 맞춰 본 뒤 <c>Updates/&lt;버전&gt;</c> 에 둔다. 적용은 새 버전이
/// 서비스를 멈추고 파일을 바꾼 뒤 상태를 확인하며, 실패하면 이전 버전으로 되돌린다.
/// <para>자동 업그레이드를 켜 두면 유지보수 시간대에 같은 경로로 설치한다. RC 시험본에서는
/// 적용·되돌리기를 하지 않는다.</para></summary>
public sealed class UpdateClient(AgentPaths p, SystemClock clock, bool dryRun, Action<string> w)
{
    public const string OfferFile = "offer.json";
    private readonly AgentPaths _p = p;
    private readonly SystemClock _clock = clock;
    private readonly bool _dry = dryRun;
    private readonly Action<string> _w = w;
    private byte[] _lastOffer = [];

    /// <summary>릴리스 서명 키 — <see cref="TrustedKeys"/> 가 디코딩을 맡는다 (키를 처음 쓸 때 한 번).</summary>
    private static readonly Lazy<byte[][]> ProductionUpdateKeys = new(() => TrustedKeys.Load(TrustedKeys.Update));
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24); // 하루 한 번
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string StateFile => Path.Combine(_p.LogDir, "update_state.json");
    private string LabKeyFile => Path.Combine(_p.BaseDir, "update_lab_key.spki"); // 시험용 키(선택)
    private string UpdatesRoot => Path.Combine(_p.BaseDir, "Updates");

    private UpdateClientState Load()
    {
        _p.Ensure();
        try
        {
            return File.Exists(StateFile)
                ? JsonSerializer.Deserialize<UpdateClientState>(File.ReadAllText(StateFile)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            // Unreadable JSON starts a fresh state. File errors still propagate.
            return new();
        }
    }

    private void Save(UpdateClientState s) => File.WriteAllText(StateFile, JsonSerializer.Serialize(s, Json));

    private List<byte[]> Keys()
    {
        var list = ProductionUpdateKeys.Value.ToList();
        // The test key counts only on an RC build.
        if (Installer.IsReleaseCandidate && File.Exists(LabKeyFile)) list.Add(File.ReadAllBytes(LabKeyFile));
        return list;
    }
    /// <summary>
    /// This is the text before the first space of AppVersion. For example, "2.3.1 rc" gives
    /// "2.3.1".
    /// </summary>
    private static string Installed => AgentPaths.AppVersion.Split(' ')[0];

    /// <summary>시험용 키를 믿는 상태인가 (키 파일 + RC 표식).</summary>
    private bool LabKeyTrusted => File.Exists(LabKeyFile) && Installer.IsReleaseCandidate;

    /// <summary>배포 표본 번호 — ai_state 의 RolloutId 를 그대로 쓰고, 없으면 한 번 만들어 적는다.</summary>
    private string RolloutId()
    {
        var st = Zennerix.Core.AI.AiStore.Load(Path.Combine(_p.LogDir, "ai_state.json"));
        // The id is created once and saved, so later checks reuse it.
        if (st.RolloutId.Length == 0) { st.RolloutId = Zennerix.Core.AI.LearnSummaries.NewLearnId(); Zennerix.Core.AI.AiStore.Save(Path.Combine(_p.LogDir, "ai_state.json"), st); }
        return st.RolloutId;
    }

    /// <summary>업데이트 서버 요청. 서버 관리 모드면 기기 키로 원격 경로를, 아니면 무료 갱신 서버를 쓴다.
    /// 응답 상태+바이트 또는 오류 문구를 돌려준다.</summary>
    private async Task<(int Status, byte[] Body, string? Why)> GetAsync(string path, long maxBytes)
    {
        try
        {
            if (!FreeLicense.ServerManaged(_p))
            {
                var url = FreeLicense.OnlineUrl();
                if (url.Length == 0) return (0, [], "업데이트 서버 주소가 없습니다 (appsettings 의 Zennerix:FreeRenewal:Url).");
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using var resp = await http.GetAsync(url + path, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                // Content-Length is compared only when the server sends it. A missing length
                // compares false.
                if (resp.Content.Headers.ContentLength > maxBytes) return ((int)resp.StatusCode, [], "응답이 너무 큽니다");
                return ((int)resp.StatusCode, await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false), null);
            }
            var st = RemoteState.Load(RemoteAgent.StateFile(_p));
            using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);
            var (status, body) = await RemoteClient.GetDistAsync(st, key, path).ConfigureAwait(false);
            // On the remote path the size limit is applied after the whole body is received.
            return body.Length > maxBytes ? (status, [], "응답이 너무 큽니다") : (status, body, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or RemoteException or System.Security.Cryptography.CryptographicException)
        {
            return (0, [], "업데이트 서버에 연결하지 못했습니다: " + e.Message);
        }
    }

    public async Task<(UpdateFeed? Feed, UpdateDecision? Decision, string Msg)> CheckAsync()
    {
        // The notice is capped at 256 KiB.
        var (status, body, err) = await GetAsync("/api/v1/update/feed", 256 * 1024).ConfigureAwait(false);
        if (err != null) return (null, null, err);
        if (status == 204) return (null, null, $"배포 중인 업데이트 없음 (지금 {Installed})");
        if (status != 200) return (null, null, $"업데이트 서버 응답 오류 ({status})");
        // The raw notice bytes are kept so the download can store them beside the package.
        // Reverify then checks the signature again later without the server.
        _lastOffer = body;

        var now = _clock.Now.ToUniversalTime();
        var check = UpdateOffers.Verify(UpdateOffers.Parse(body), Keys(), now);
        // A notice that is too old but still correctly signed is only reported. If its release is
        // not newer than the installed one, the result reads as "no update", and check then exits
        // 0.
        if (!check.Ok && check.Reason == "FEED_STALE" && UpdateOffers.StaleRelease(UpdateOffers.Parse(body), Keys()) is { } stale)
        {
            return Version.TryParse(stale.Release, out var sv) && Version.TryParse(Installed, out var iv) && sv <= iv
                ? (null, null, $"배포 중인 업데이트 없음 (지금 {Installed} · 마지막 공지 {stale.Release})")
                : (null, null, "새 버전 " + stale.Release + " 공지가 14일이 지나 설치하지 않음 — 운영자가 공지를 다시 서명하면 받습니다");
        }
        if (!check.Ok) return (null, null, "업데이트 공지를 믿을 수 없음: " + UpdateOffers.Explain(check.Reason));
        var feed = check.Feed!;
        // This decision uses a blank failure history and serves the check report and Offered. Tick
        // decides again with the real history before installing.
        var decision = AutoUpdatePolicy.Decide(feed, new AutoUpdateState(Installed, 0, null, null),
            new AutoUpdateSettings(true, "stable", 0, 0), RolloutId(), now, _clock.Now.Hour);
        return (feed, decision, $"공지 {feed.Release} ({feed.Channel}, {feed.RolloutPercent}%) · 지금 {Installed} → {decision.Action}: {decision.Reason}");
    }

    public async Task<int> RunAsync(string[] args)
    {
        var sub = args.Length > 1 ? args[1] : "check";
        var idx = Array.IndexOf(args, "--approve");
        var by = idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
        var st = Load();
        switch (sub)
        {
            case "check":
            {
                var (f, d, msg) = await CheckAsync().ConfigureAwait(false);
                st.LastCheckUtc = _clock.Now.ToUniversalTime();
                st.Note = msg;
                st.Offered = d?.Go == true ? f!.Release : "";
                Save(st);
                _w(msg);
                if (f != null)
                    _w($"  파일 {f.Size / 1024 / 1024d:0.#}MB · SHA-256 {f.Sha256.Substring(0, 16)}… · 공지 {f.PublishedUtc:yyyy-MM-dd}{(f.Notes.Length > 0 ? " · " + f.Notes : "")}");
                _w($"믿는 업데이트 키 {Keys().Count}개{(LabKeyTrusted ? " (시험 키 포함)" : "")} · 내려받기: update download --approve 이름");
                // Exit 0 means a notice was read or there is nothing to offer. Any error or
                // untrusted notice gives 1.
                return f != null || msg.StartsWith("배포 중인", StringComparison.Ordinal) ? 0 : 1;
            }
            case "download":
            {
                var (feed, dec, msg) = await CheckAsync().ConfigureAwait(false);
                _w(msg);
                if (feed == null || dec == null) return 1;
                if (dec.Action is UpdateAction.최신 or UpdateAction.차단)
                {
                    _w("내려받지 않습니다.");
                    return 0;
                }
                if (string.IsNullOrWhiteSpace(by))
                {
                    _w($"Zennerix {feed.Release} 파일({feed.Size / 1024 / 1024d:0.#}MB)을 받으려면 --approve 승인자이름 을 붙이세요.");
                    // Exit 4 always means approval is missing. 5 is the RC block, 2 is usage, 3 a
                    // failed re-check, 6 a rolled-back swap, and 7 a failed rollback.
                    return 4;
                }
                var dir = Path.Combine(_p.BaseDir, "Updates", feed.Release);
                var file = Path.Combine(dir, "package.bin");
                var ok = false;
                var note = "";
                var ran = await Exec().RunAsync($"업데이트 {feed.Release} 내려받기·검증 (승인 {by})", async _ =>
                {
                    // The package is capped at the size stated in the signed notice.
                    var (status, body, err) = await GetAsync("/api/v1/update/package", feed.Size).ConfigureAwait(false);
                    if (err != null || status != 200)
                    {
                        note = err ?? $"파일 응답 {status}";
                        return;
                    }
                    // Size and hash are checked in memory, before anything is written to disk.
                    using (var ms = new MemoryStream(body, false)) ok = UpdateFeeds.PackageMatches(ms, feed);
                    if (!ok)
                    {
                        note = "받은 파일의 크기·SHA-256 이 서명된 공지와 다름 → 버림";
                        return;
                    }
                    Directory.CreateDirectory(dir);
                    // Writing to .tmp first and then moving means a partial write never sits under
                    // package.bin.
                    await File.WriteAllBytesAsync(file + ".tmp", body).ConfigureAwait(false);
                    File.Move(file + ".tmp", file, true);
                    await File.WriteAllBytesAsync(Path.Combine(dir, OfferFile), _lastOffer).ConfigureAwait(false);
                    note = $"받음·검증 통과: {file} ({body.Length}바이트, SHA-256 = 공지 값)";
                }).ConfigureAwait(false);
                if (ran && ok)
                {
                    st.Downloaded = feed.Release;
                    st.DownloadedFile = file;
                    Save(st);
                }
                _w(note.Length > 0 ? note : "내려받기 실패");
                if (ok) _w(Installer.IsReleaseCandidate ? "적용: RC 시험본에서는 하지 않습니다 (RELEASE_APPROVAL=BLOCKED)." : "적용: update apply --approve 이름");
                return ran && ok ? 0 : 1;
            }
            case "apply":
                if (Installer.IsReleaseCandidate)
                {
                    _w("RC 시험본: 업데이트 적용이 차단되었습니다 (RELEASE_APPROVAL=BLOCKED). 내려받기·검증까지만 합니다.");
                    return 5;
                }
                return await ApplyAsync(st, by).ConfigureAwait(false);
            case "recover":
                if (Installer.IsReleaseCandidate)
                {
                    _w("RC 시험본: 설치 폴더 변경이 차단되었습니다.");
                    return 5;
                }
                return await RecoverAsync(st, by).ConfigureAwait(false);
            case "auto":
            {
                var mode = args.Length > 2 ? args[2] : "";
                if (mode == "off")
                {
                    st.AutoBy = "";
                    st.AutoSinceUtc = null;
                    Save(st);
                    _w("자동 업그레이드 끔 (확인만 함). 학습팩 자동 설치는 ai pack auto off 로 따로 끕니다.");
                    return 0;
                }
                if (mode != "on")
                {
                    _w("자동 업그레이드: "
                       + (st.AutoBy.Length > 0 ? $"켬 (사전 승인 {st.AutoBy}, {st.AutoSinceUtc?.ToLocalTime():yyyy-MM-dd})" : "끔 (하루 한 번 확인만)")
                       + " · 설치 시간대 = 유지보수 시간대 " + AutoHours());
                    if (st.AutoFailedRelease.Length > 0)
                        _w($"  자동 적용 실패: {st.AutoFailedRelease} {st.AutoFailures}회 (마지막 {st.AutoLastFailureUtc?.ToLocalTime():MM-dd HH:mm}) — 3번 실패하면 그 버전은 자동으로 다시 시도하지 않음");
                    _w("켜기: update auto on --approve 이름 · 끄기: update auto off");
                    return 0;
                }
                if (string.IsNullOrWhiteSpace(by))
                {
                    _w("자동 업그레이드를 켜려면 --approve 승인자이름 을 붙이세요. 켜면 서명이 맞는 새 버전만, 유지보수 시간대에, 실패하면 되돌리며 설치합니다 (재부팅 없음).");
                    return 4;
                }
                var on = await Exec().RunAsync("자동 업그레이드 켜기 (사전 승인 " + by.Trim() + ")", _ => Task.CompletedTask).ConfigureAwait(false);
                // In a dry run the approval is logged but not saved.
                if (on && !_dry)
                {
                    st.AutoBy = by.Trim();
                    st.AutoSinceUtc = _clock.Now.ToUniversalTime();
                    Save(st);
                }
                _w(on ? $"자동 업그레이드 켬 (사전 승인 {by.Trim()}) — 서명된 새 버전을 유지보수 시간대({AutoHours()})에 자동 설치. 끄기: update auto off" : "실패");
                return on ? 0 : 1;
            }
            case "tick":
            {
                var r = await TickAsync(args.Contains("--now")).ConfigureAwait(false);
                _w(r is { Length: > 0 } ? r : "확인할 때가 아님");
                return 0;
            }
            case "status":
            {
                _w("자동 업그레이드: " + (st.AutoBy.Length > 0 ? "켬 (사전 승인 " + st.AutoBy + ")" : "끔"));
                _w($"설치 {Installed} · 마지막 확인 {(st.LastCheckUtc is { } lc ? lc.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "없음")} · {(st.Note.Length > 0 ? st.Note : "-")}");
                if (st.Downloaded.Length > 0) _w($"받아 둔 업데이트: {st.Downloaded} ({st.DownloadedFile})");
                if (st.LastApply.Length > 0) _w($"마지막 적용: {st.LastApply} ({st.LastApplyUtc?.ToLocalTime():yyyy-MM-dd HH:mm})");
                foreach (var d in UpdateDirs())
                {
                    var journal = AgentUpdateSwap.Read(d);
                    if (AgentUpdateSwap.Unfinished(journal))
                        _w($"끝나지 않은 교체: {Path.GetFileName(d)} ({journal.State}) → update recover --approve 이름");
                }
                return 0;
            }
            default:
                _w("update [check | download --approve 이름 | apply --approve 이름 | recover --approve 이름 | status | auto [on --approve 이름|off] | tick [--now]]");
                return 2;
        }
    }

    public static (bool Auto, string Checked, string Offered, string Applied) Summary(AgentPaths p)
    {
        try
        {
            var file = Path.Combine(p.LogDir, "update_state.json");
            var s = File.Exists(file)
                ? JsonSerializer.Deserialize<UpdateClientState>(File.ReadAllText(file)) ?? new()
                : new UpdateClientState();
            var chk = s.LastCheckUtc is { } c ? $"{c.ToLocalTime():MM-dd HH:mm} 확인 · {s.Note}" : "아직 확인 안 함";
            var applied = s.LastApply.Length > 0 ? $"{s.LastApplyUtc?.ToLocalTime():MM-dd HH:mm} {s.LastApply}" : "";
            return (s.AutoBy.Length > 0, chk, s.Offered, applied);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return (false, "확인 기록을 읽지 못함", "", "");
        }
    }

    public static string LastNote(AgentPaths p)
    {
        try
        {
            var file = Path.Combine(p.LogDir, "update_state.json");
            return (File.Exists(file) ? JsonSerializer.Deserialize<UpdateClientState>(File.ReadAllText(file))?.Note : null) ?? "";
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    public static string OfferedRelease(AgentPaths p)
    {
        try
        {
            var file = Path.Combine(p.LogDir, "update_state.json");
            var s = File.Exists(file) ? JsonSerializer.Deserialize<UpdateClientState>(File.ReadAllText(file)) : null;
            var rel = s?.Offered ?? "";
            // A stored offer is returned only while it is still newer than the installed version,
            // so an offer already installed disappears.
            return AgentUpdatePackage.ValidVersion(rel) && Version.TryParse(rel, out var o) && Version.TryParse(Installed, out var i) && o > i ? rel : "";
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    private IEnumerable<string> UpdateDirs() => Directory.Exists(UpdatesRoot) ? Directory.GetDirectories(UpdatesRoot) : [];

    private ChangeExecutor Exec() => new(new CsvChangeLog(_p.ChangeLogFile, _clock), _dry, _w);

    private static string InstalledVersion()
    {
        var v = Installer.VersionOf(Installer.InstalledExe);
        // A missing build number parses as -1 and is shown as 0. For example, 2.3 gives "2.3.0".
        return v is null ? Installed : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    /// <summary>받아 둔 패키지와 공지를 다시 확인한다 — 서명·버전·파일 해시가 모두 맞아야 공지를 돌려준다.</summary>
    private UpdateFeed? Reverify(string release, out string why)
    {
        why = "";
        var dir = Path.Combine(UpdatesRoot, release);
        var pkg = Path.Combine(dir, "package.bin");
        var offer = Path.Combine(dir, OfferFile);
        if (!AgentUpdatePackage.ValidVersion(release) || !File.Exists(pkg) || !File.Exists(offer))
        {
            why = "받아 둔 업데이트 파일이 없습니다 → update download --approve 이름";
            return null;
        }
        var check = UpdateOffers.Verify(UpdateOffers.Parse(File.ReadAllBytes(offer)), Keys(), _clock.Now.ToUniversalTime());
        if (!check.Ok)
        {
            why = "받아 둔 공지를 믿을 수 없음: " + UpdateOffers.Explain(check.Reason) + (check.Reason == "FEED_STALE" ? " → update download 로 다시 받으세요" : "");
            return null;
        }
        var feed = check.Feed!;
        // The signed release must equal the folder name, so a package cannot be applied under
        // another version's folder.
        if (feed.Release != release)
        {
            why = "공지 버전과 폴더가 다름";
            return null;
        }
        var installed = InstalledVersion();
        // The update must be strictly newer than the executable on disk. A version that does not
        // parse also stops here.
        if (!Version.TryParse(feed.Release, out var nv) || !Version.TryParse(installed, out var iv) || !(nv > iv))
        {
            why = $"설치 {installed} ≥ 업데이트 {feed.Release} → 적용할 필요 없음";
            return null;
        }
        using (var fs = File.OpenRead(pkg))
        {
            if (!UpdateFeeds.PackageMatches(fs, feed))
            {
                why = "받아 둔 파일이 서명된 공지와 다름 (바뀌었거나 손상) → 적용 안 함";
                return null;
            }
        }
        return feed;
    }

    private async Task<int> ApplyAsync(UpdateClientState st, string? by)
    {
        if (!OperatingSystem.IsWindows() || !Installer.ServiceExists() || !File.Exists(Installer.InstalledExe))
        {
            _w("설치된 Zennerix(서비스)에서만 적용합니다. 설치하지 않고 쓰는 경우 새 zip 을 풀어 쓰세요.");
            return 1;
        }
        // No new swap starts while any earlier swap journal is unfinished.
        foreach (var d in UpdateDirs())
        {
            if (AgentUpdateSwap.Unfinished(AgentUpdateSwap.Read(d)))
            {
                _w("끝나지 않은 교체가 있습니다 (" + Path.GetFileName(d) + ") → 먼저 update recover --approve 이름");
                return 1;
            }
        }
        if (st.Downloaded.Length == 0)
        {
            _w("받아 둔 업데이트가 없습니다 → update check · update download --approve 이름");
            return 1;
        }
        var f = Reverify(st.Downloaded, out var why);
        if (f is null)
        {
            _w(why);
            // "no need" is not an error. This text match depends on the wording of the message in
            // Reverify.
            return why.Contains("필요 없음", StringComparison.Ordinal) ? 0 : 1;
        }
        _w($"적용 대상: Zennerix {InstalledVersion()} → {f.Release} (공지 서명·파일 해시 다시 확인 통과)");
        if (string.IsNullOrWhiteSpace(by))
        {
            _w("바꾸려면 --approve 승인자이름 을 붙이세요. 서비스가 1~2분 멈췄다 다시 시작되며, 실패하면 이전 버전으로 되돌립니다.");
            return 4;
        }
        var dir = Path.Combine(UpdatesRoot, f.Release);
        var payload = Path.Combine(dir, "payload");
        var prepared = await Exec().RunAsync($"업데이트 {f.Release} 적용 준비: 풀기·목록 검증 (승인 {by})", _ =>
        {
            // The old payload is removed so files from an earlier extract cannot mix with this
            // one.
            if (Directory.Exists(payload)) Directory.Delete(payload, true);
            AgentUpdatePackage.Extract(Path.Combine(dir, "package.bin"), payload, f.Release);
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        if (!prepared)
        {
            _w("적용 준비 실패 → 아무것도 바꾸지 않았습니다.");
            return 1;
        }
        // A dry run stops after extraction has been checked.
        if (_dry)
        {
            _w("모의 실행: 교체는 하지 않습니다.");
            return 0;
        }
        var swapExe = Path.Combine(payload, "DravoRia.exe");
        // "in progress" is saved before launch. JudgeLastAuto leaves the result alone until the
        // swap process overwrites this text.
        st.LastApply = f.Release + " 교체 진행 중 (승인 " + by + ")";
        st.LastApplyUtc = _clock.Now.ToUniversalTime();
        Save(st);
        var started = await Exec().RunAsync("업데이트 " + f.Release + " 교체 시작 (새 버전이 서비스 중지·교체·시작·상태 확인, 실패 시 되돌림)", _ =>
        {
            var psi = new ProcessStartInfo(swapExe)
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = payload,
                Arguments = $"update-swap --work \"{dir}\" --version {f.Release} --wait-pid {Environment.ProcessId} --by \"{by.Replace("\"", "")}\"",
            };
            // The started process is not awaited. Only its handle is released.
            using (Process.Start(psi) ?? throw new InvalidOperationException("새 버전을 실행하지 못했습니다"))
                return Task.CompletedTask;
        }).ConfigureAwait(false);
        if (!started)
        {
            st.LastApply = f.Release + " 교체 시작 실패 (바꾸지 않음)";
            st.LastApplyUtc = _clock.Now.ToUniversalTime();
            Save(st);
            return 1;
        }
        _w("교체를 시작했습니다. 1~2분 뒤 update status 로 결과를 확인하세요 (이 창은 닫아도 됩니다).");
        return 0;
    }

    private async Task<int> RecoverAsync(UpdateClientState st, string? by)
    {
        var pending = UpdateDirs().Where(d => AgentUpdateSwap.Unfinished(AgentUpdateSwap.Read(d))).ToList();
        if (pending.Count == 0)
        {
            _w("되돌릴 교체가 없습니다.");
            return 0;
        }
        if (string.IsNullOrWhiteSpace(by))
        {
            _w($"끝나지 않은 교체 {pending.Count}건 ({string.Join(", ", pending.Select(d => Path.GetFileName(d)))}) → 되돌리려면 --approve 이름");
            return 4;
        }
        var code = 0;
        foreach (var d in pending)
        {
            AgentUpdateSwap.Result? r = null;
            await Exec().RunAsync($"끊긴 업데이트 교체 되돌리기 {Path.GetFileName(d)} (승인 {by})", _ =>
            {
                // The swap object is created before the throw, so its log lines are still printed
                // below.
                r = new AgentUpdateSwap(d, new WindowsUpdateHost(), () => DateTime.UtcNow).Recover(Installer.InstallDir);
                if (r.Code == "ROLLBACK_FAILED") throw new InvalidOperationException(string.Join(" · ", r.Log));
                return Task.CompletedTask;
            }).ConfigureAwait(false);
            foreach (var line in r?.Log ?? new List<string>()) _w("  " + line);
            // Any result other than ROLLED_BACK makes the command exit 7.
            if (r?.Code != "ROLLED_BACK") code = 7;
            st.LastApply = Path.GetFileName(d) + " 되돌림 (" + r?.Code + ")";
            st.LastApplyUtc = _clock.Now.ToUniversalTime();
            Save(st);
        }
        return code;
    }

    /// <summary>새 버전 쪽에서 실행되는 교체 본체 (<c>update-swap</c>). 부른 프로세스가 끝나길 기다린 뒤
    /// 받아 둔 파일을 다시 검증하고, 풀어서 서비스 교체를 한다. 기록은 작업 폴더의 swap.log.</summary>
    public static async Task<int> SwapMainAsync(string[] args)
    {
        // An option that is absent or has no value after it reads as "".
        string Arg(string n)
        {
            var i = Array.IndexOf(args, n);
            return i < 0 || i + 1 >= args.Length ? "" : args[i + 1];
        }

        var paths = new AgentPaths(null);
        var clock = new SystemClock();
        var work = Arg("--work") is { Length: > 0 } wk ? Path.GetFullPath(wk) : "";
        var ver = Arg("--version");
        var by = Arg("--by");
        // The trailing separator stops a sibling such as "Updates2" from passing the prefix test.
        var root = Path.GetFullPath(Path.Combine(paths.BaseDir, "Updates")) + Path.DirectorySeparatorChar;
        // The work folder must be under Updates and named exactly after the version. Otherwise the
        // command exits 2 before any change.
        if (Installer.IsReleaseCandidate || !work.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || !AgentUpdatePackage.ValidVersion(ver) || !string.Equals(Path.GetFileName(work), ver, StringComparison.Ordinal) || by.Length == 0)
            return 2;

        var logFile = Path.Combine(work, "swap.log");
        void Log(string l)
        {
            try { File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {l}{Environment.NewLine}"); }
            catch (IOException) { }
        }

        Log($"교체 시작: {ver} (이 프로그램 {AgentPaths.AppVersion})");
        if (int.TryParse(Arg("--wait-pid"), out var pid))
        {
            try
            {
                // A PID that no longer exists throws ArgumentException, and the swap continues.
                using var caller = Process.GetProcessById(pid);
                // After 2 minutes the swap goes ahead even if the caller is still running.
                if (!caller.WaitForExit(120000)) Log("부른 창이 2분 안에 끝나지 않음 (계속)");
            }
            catch (ArgumentException)
            {
            }
        }

        // Dry run is always off here, and all output goes to swap.log.
        var me = new UpdateClient(paths, clock, false, Log);
        var st = me.Load();
        // Files are checked again in this process because they could change after the launch.
        if (me.Reverify(ver, out var why) is null)
        {
            Log("다시 검증 실패: " + why);
            st.LastApply = ver + " 적용 안 함: " + why;
            st.LastApplyUtc = DateTime.UtcNow;
            me.Save(st);
            return 3;
        }

        // The package is extracted into a separate folder, because payload holds the executable
        // that is running now.
        var run = Path.Combine(work, "payload-run");
        AgentUpdateSwap.Result? r = null;
        var ok = await me.Exec().RunAsync($"업데이트 {ver} 교체: 서비스 중지 → 파일 교체 → 서비스 시작 → 상태 확인 (승인 {by})", _ =>
        {
            if (Directory.Exists(run)) Directory.Delete(run, true);
            AgentUpdatePackage.Extract(Path.Combine(work, "package.bin"), run, ver);
            r = new AgentUpdateSwap(work, new WindowsUpdateHost(), () => DateTime.UtcNow).Apply(run, Installer.InstallDir, ver);
            // The throw marks the change as failed. r is kept so the log can still be written.
            if (!r.Installed) throw new InvalidOperationException(r.Code + ": " + string.Join(" · ", r.Log));
            return Task.CompletedTask;
        }).ConfigureAwait(false);
        foreach (var line in r?.Log ?? new List<string>()) Log("  " + line);

        // State is reloaded because the caller saved it while this process was waiting.
        st = me.Load();
        st.LastApply = ok ? ver + " 적용 완료 (승인 " + by + ")"
            : r is null ? ver + " 적용 안 함 (배포 파일 오류)"
            : r.Code == "ROLLBACK_FAILED" ? ver + " 실패 · 되돌리기도 실패 → update recover 필요"
            : ver + " 실패 → 이전 버전으로 되돌림 (" + r.Code + ")";
        st.LastApplyUtc = DateTime.UtcNow;
        // Downloaded is cleared only on success, so a failed release can be retried from disk.
        if (ok) st.Downloaded = "";
        me.Save(st);
        Log("결과: " + st.LastApply);
        return ok ? 0 : r?.Code == "ROLLBACK_FAILED" ? 7 : 6;
    }

    private string AutoHours()
    {
        try
        {
            return AutoFixConfig.Load(MonitorService.AutoFixFile(_p)).MaintenanceHours;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // These hours are used when the maintenance settings cannot be read.
            return "12-13,19-23";
        }
    }

    /// <summary>주기 확인. 하루 한 번(또는 <paramref name="force"/>) 공지를 확인하고, 자동 업그레이드가 켜져 있으면
    /// 유지보수 시간대에 내려받기·적용까지 한다. 할 일이 없으면 빈 문자열.</summary>
    public async Task<string> TickAsync(bool force = false)
    {
        var st = Load();
        var now = _clock.Now.ToUniversalTime();
        if (force) st.LastCheckUtc = null;
        JudgeLastAuto(st, now);
        var auto = st.AutoBy.Length > 0;
        // A check is due when none is recorded, when 24 hours have passed, or when the last check
        // sits more than 10 minutes in the future, which happens after the clock is set back. For
        // example, a check stamped 09:00 with now at 08:40 is due again.
        var due = st.LastCheckUtc is not { } last || now - last >= Interval || last > now.AddMinutes(10);
        // A retry skips the daily wait only while auto upgrade is on, a release is offered and the
        // maintenance window is open. Otherwise it waits 30 minutes after the last apply, unless
        // forced.
        var retry = auto && st.Offered.Length > 0 && MaintenanceRules.InWindow(AutoHours(), _clock.Now)
                    && (st.LastApplyUtc is null || force || now - st.LastApplyUtc.Value >= TimeSpan.FromMinutes(30));
        if (!due && !retry) return "";

        var (f, d, note) = await CheckAsync().ConfigureAwait(false);
        st.LastCheckUtc = now;
        st.Note = note;
        st.Offered = d?.Go == true ? f!.Release : "";
        Save(st);
        if (!auto || f is null || d is null || !d.Go) return note;
        // Outside the window installation is deferred, unless the tick was forced.
        if (!force && !MaintenanceRules.InWindow(AutoHours(), _clock.Now))
            return note + " · 자동 업그레이드: 유지보수 시간대(" + AutoHours() + ")에 설치";

        var decision = AutoUpdatePolicy.Decide(f,
            new AutoUpdateState(Installed, st.AutoFailures, st.AutoLastFailureUtc, st.AutoFailedRelease.Length > 0 ? st.AutoFailedRelease : null),
            new AutoUpdateSettings(true, "stable", 0, 0), RolloutId(), now, _clock.Now.Hour);
        if (!decision.Go) return note + " · 자동 업그레이드 보류: " + decision.Reason;
        if (Installer.IsReleaseCandidate) return note + " · 자동 업그레이드: RC 시험본이라 적용 안 함";

        var by = "자동 업그레이드 (사전 승인 " + st.AutoBy + ")";
        // The download is skipped when this release is already on disk, so a retry after an apply
        // failure reuses the verified package.
        var failed = st.Downloaded != f.Release;
        // This goes through the download command, so approval and change logging match a manual
        // run. That command loads and saves its own copy of the state.
        if (failed) failed = await RunAsync(["update", "download", "--approve", by]).ConfigureAwait(false) != 0;
        if (failed)
        {
            // The state is reloaded because the download saved Downloaded. Writing the older copy
            // back would erase it.
            st = Load();
            Fail(st, f.Release, now);
            return note + " · 자동 업그레이드: 내려받기 실패 (재시도 대기)";
        }
        st = Load();
        // AutoPending is saved before the swap starts. The swap finishes in another process, and
        // JudgeLastAuto reads its LastApply text on a later tick to score it.
        st.AutoPending = f.Release;
        Save(st);
        // ApplyAsync is given a fresh copy because it saves LastApply itself.
        var code = await ApplyAsync(Load(), by).ConfigureAwait(false);
        if (code != 0)
        {
            st = Load();
            st.AutoPending = "";
            Fail(st, f.Release, now);
            return note + $" · 자동 업그레이드: 적용 시작 실패 (코드 {code}, 재시도 대기)";
        }
        return note + $" · 자동 업그레이드: {f.Release} 교체 시작 (승인 {by})";
    }

    private void Fail(UpdateClientState st, string release, DateTime now)
    {
        // Consecutive failures of the same release add up. Any other release starts again at 1.
        st.AutoFailures = st.AutoFailedRelease == release ? st.AutoFailures + 1 : 1;
        st.AutoFailedRelease = release;
        st.AutoLastFailureUtc = now;
        Save(st);
    }

    /// <summary>지난 자동 교체의 결과를 실패 횟수에 반영한다 (진행 중이면 그대로 둔다).</summary>
    private void JudgeLastAuto(UpdateClientState st, DateTime now)
    {
        // Scoring waits while the swap still reads "in progress", and ignores LastApply text that
        // does not begin with the pending release.
        if (st.AutoPending.Length == 0 || st.LastApply.Contains("진행 중", StringComparison.Ordinal)
            || !st.LastApply.StartsWith(st.AutoPending, StringComparison.Ordinal))
            return;
        if (st.LastApply.Contains("적용 완료", StringComparison.Ordinal))
        {
            st.AutoFailures = 0;
            st.AutoFailedRelease = "";
            st.AutoLastFailureUtc = null;
        }
        else
        {
            // Failures are counted per release. A different release restarts the count at 1, as in
            // Fail.
            st.AutoFailures = st.AutoFailedRelease == st.AutoPending ? st.AutoFailures + 1 : 1;
            st.AutoFailedRelease = st.AutoPending;
            // The failure time is the time the swap recorded, or now when none was written.
            st.AutoLastFailureUtc = st.LastApplyUtc.GetValueOrDefault(now);
        }
        st.AutoPending = "";
        Save(st);
    }
}
