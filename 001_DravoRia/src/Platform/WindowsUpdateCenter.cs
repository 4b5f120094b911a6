using System.Text.Json;
using Zennerix.Core.Safety;
using Zennerix.Core.Vuln;

namespace DravoRia.Platform;

/// <summary>PC 의 Windows 업데이트 — Microsoft Update(WUA) 검색·설치. 토큰 불필요.
/// 검색은 누구나, 설치만 `winupdate install --approve 이름` 본인 승인.
/// 재시작은 하지 않는다(직접 재시작).</summary>
public static class WindowsUpdateCenter
{
    /// <summary>WUA 검색 결과 캐시 — 검색이 느리므로(수 초~수십 초) 콘솔 대기를 막으려 필요할 때 최신화.</summary>
    public const string CacheName = "빠진업데이트.json";

    /// <summary>설치되지 않은 소프트웨어 업데이트(드라이버 제외) 검색 조건.</summary>
    public const string Criteria = "IsInstalled=0 and IsHidden=0 and Type='Software'";

    /// <summary>드라이버 업데이트(Type='Driver') — 따로 검색하고, 승인 시에만 설치한다.</summary>
    private const string DriverCriteria = "IsInstalled=0 and IsHidden=0 and Type='Driver'";

    /// <summary>
    /// This one permit keeps background and console scans from running WUA searches at the same
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static string CacheFile(AgentPaths p) => Path.Combine(p.LogDir, CacheName);

    public static Cache? LoadCache(AgentPaths p)
    {
        try
        {
            var f = CacheFile(p);
            // A corrupt or locked cache is treated like no cache, which makes CachedRefreshing
            // schedule a new scan.
            return File.Exists(f) ? JsonSerializer.Deserialize<Cache>(File.ReadAllText(f)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>WUA 검색(COM, 느림) — 스레드 풀에서 실행하고 결과를 캐시에 쓴다.
    /// 동시 실행(무인 새로고침·사용자 보기)은 서로 기다린다.</summary>
    public static async Task<Cache> ScanAsync(AgentPaths p, CancellationToken ct)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var c = await Task.Run(() => Search(true), ct).ConfigureAwait(false);
            // A failed write is ignored. The caller still gets the fresh result, but LoadCache
            // keeps seeing the older file, or null.
            try { File.WriteAllText(CacheFile(p), JsonSerializer.Serialize(c), new System.Text.UTF8Encoding(false)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return c;
        }
        finally { Gate.Release(); }
    }

    /// <summary>캐시가 없거나 하루 넘었으면 백그라운드로 최신화하고(검색 중이면 생략), 캐시는 곧바로 되돌린다.</summary>
    public static Cache? CachedRefreshing(AgentPaths p)
    {
        var c = LoadCache(p);
        // A missing or unreadable cache returns null at once, while the first scan runs in the
        // background. Older than 24 hours counts as stale, so 23.9 hours keeps the cache.
        if (c is null || (DateTime.UtcNow - c.ScannedUtc).TotalHours >= 24)
            _ = Task.Run(async () =>
            {
                // The check only skips when a scan already holds Gate. A scan that starts right
                // after it still makes this one wait in ScanAsync rather than run twice. Errors
                // are swallowed because nobody awaits this task.
                try { if (Gate.CurrentCount > 0) await ScanAsync(p, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception) { }
            });
        return c;
    }

    private static Cache Search(bool online)
    {
        // These are declared outside the try so the finally block can release whatever was created
        // before a failure.
        object? session = null, searcher = null, result = null;
        try
        {
            var t = Type.GetTypeFromProgID("Microsoft.Update.Session");
            // Returns an error cache instead of throwing, so ScanAsync still stores it and Print
            // shows the message.
            if (t is null) return new Cache(DateTime.UtcNow, [], "Windows Update 구성 요소를 찾지 못함");
            dynamic s = session = Activator.CreateInstance(t)!;
            dynamic srch = searcher = s.CreateUpdateSearcher();
            srch.Online = online;
            dynamic res = result = srch.Search(Criteria);
            var list = new List<MissingUpdate>();
            var n = (int)res.Updates.Count;
            for (var i = 0; i < n; i++)
            {
                dynamic u = res.Updates.Item(i);
                var kbs = new List<string>();
                var nk = (int)u.KBArticleIDs.Count;
                for (var k = 0; k < nk; k++) kbs.Add("KB" + (string)u.KBArticleIDs.Item(k));
                var security = false;
                var nc = (int)u.Categories.Count;
                for (var c = 0; c < nc; c++)
                {
                    string cat = u.Categories.Item(c).Name;
                    // Category names can come back in the system language, so both the English and
                    // Korean words are matched.
                    if (cat.Contains("Security", StringComparison.OrdinalIgnoreCase) || cat.Contains("보안", StringComparison.Ordinal))
                        security = true;
                }
                var sev = (string)(u.MsrcSeverity ?? "");
                // Any MSRC severity marks the update as security, even when no category says so.
                if (sev.Length > 0) security = true; // MSRC 심각도 있음 = 보안 업데이트
                double mb = 0;
                // MaxDownloadSize comes back as a decimal, so it is unboxed as decimal first. For
                // example, 52,428,800 bytes becomes 50.0 MB. If the cast fails, the size stays 0.
                try { mb = Math.Round((double)(decimal)u.MaxDownloadSize / 1048576d, 1); }
                catch (Exception) { }
                list.Add(new MissingUpdate((string)u.Title, kbs, sev, security, mb));
            }
            return new Cache(DateTime.UtcNow, list, "");
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidCastException
                                       or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or UnauthorizedAccessException
                                       or NotImplementedException)
        { return new Cache(DateTime.UtcNow, [], "검색 실패: " + e.Message); }
        finally
        {
            foreach (var o in new[] { result, searcher, session })
                if (o != null && System.Runtime.InteropServices.Marshal.IsComObject(o))
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(o);
        }
    }

    /// <summary>보안 업데이트 설치(다운로드+설치). 드라이버는 건드리지 않고, 재시작은 하지 않는다.
    /// kbs 가 비어 있으면 보안 업데이트 전부.</summary>
    public static async Task<(bool ok, string msg)> InstallAsync(IChangeExecutor exec,
        IReadOnlyCollection<string> kbs, CancellationToken ct)
    {
        var msg = "";
        var label = kbs.Count == 0 ? "보안 업데이트 전부" : string.Join(", ", kbs);
        var ok = await exec.RunAsync($"Windows 업데이트 설치 ({label}) — 되돌리기: 설정 › Windows 업데이트 › 업데이트 기록 › 업데이트 제거", _ =>
        {
            msg = Install(kbs);
            // Install reports failure as text. Throwing here is what makes exec record the change
            // as failed.
            if (msg.StartsWith("실패", StringComparison.Ordinal)) throw new InvalidOperationException(msg);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        return (ok, msg);
    }

    private static string Install(IReadOnlyCollection<string> kbs)
    {
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("실패: Windows Update 구성 요소 없음");
        var collType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
            ?? throw new InvalidOperationException("실패: UpdateColl 없음");
        dynamic session = Activator.CreateInstance(sessionType)!;
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic res = searcher.Search(Criteria);
        dynamic coll = Activator.CreateInstance(collType)!;
        var n = (int)res.Updates.Count;
        // Matching uses "KB" plus the ID, so "kb5034441" matches but a bare "5034441" never does.
        var want = new HashSet<string>(kbs.Select(k => k.ToUpperInvariant()));
        for (var i = 0; i < n; i++)
        {
            dynamic u = res.Updates.Item(i);
            var hit = false;
            // An empty request picks only updates with an MSRC severity. Criteria is
            // Software-only, so drivers are never included.
            if (want.Count == 0)
            {
                var sev = (string)(u.MsrcSeverity ?? "");
                hit = sev.Length > 0; // 보안 분류 — MSRC 심각도 있는 것
            }
            else
            {
                var have = (int)u.KBArticleIDs.Count;
                for (var k = 0; k < have; k++)
                    if (want.Contains("KB" + (string)u.KBArticleIDs.Item(k))) hit = true;
            }
            if (!hit) continue;
            // One update without an accepted licence stops the whole batch before anything is
            // downloaded.
            if (!(bool)u.EulaAccepted)
                return "실패: 사용권 동의가 필요한 업데이트가 있어 Windows 설정에서 직접 설치하세요 (" + (string)u.Title + ")";
            coll.Add(u);
        }
        if ((int)coll.Count == 0) return "설치할 업데이트 없음";
        dynamic dl = session.CreateUpdateDownloader();
        dl.Updates = coll;
        dl.Download();
        dynamic ins = session.CreateUpdateInstaller();
        ins.Updates = coll;
        dynamic r = ins.Install();
        var code = (int)r.ResultCode;
        // In WUA, 2 means succeeded and 3 means succeeded with errors. Any other code is reported
        // as failure.
        var outcome = code == 2 ? "설치 완료" : code == 3 ? "일부 설치" : $"실패 (결과 코드 {code})";
        // A needed restart is only reported, never started.
        return $"{outcome} · {(int)coll.Count}개{((bool)r.RebootRequired ? " · 재시작 필요 (직접 재시작하세요)" : "")}";
    }

    /// <summary>드라이버 업데이트 설치(다운로드+설치) — 사용권 동의가 된 드라이버만 최대 10개 담고, 재시작은 하지 않는다.</summary>
    public static async Task<string> InstallDriversAsync(IChangeExecutor exec, CancellationToken ct)
    {
        List<string> titles = [];
        try { titles = await Task.Run(DriverTitles, ct).ConfigureAwait(false); }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException
                                     or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        { return $"실패: Windows 업데이트 검색 오류 ({e.Message})"; }
        // Nothing new is offered, so no approval is asked for.
        if (titles.Count == 0) return "건너뜀: Windows 업데이트에 이 PC 용 새 드라이버가 없음 (최신이거나 제조사 사이트에만 있음)";
        var msg = "";
        var ok = await exec.RunAsync($"드라이버 업데이트 {titles.Count}개 (Windows 업데이트): {string.Join(" · ", titles.Take(5))} — 되돌리기: 장치 관리자 › 드라이버 롤백", _ =>
        {
            msg = InstallDrivers();
            if (msg.StartsWith("실패", StringComparison.Ordinal)) throw new InvalidOperationException(msg);
            return Task.CompletedTask;
        }, ct).ConfigureAwait(false);
        // A non-failure message such as "설치할 드라이버 없음" is passed through unchanged.
        return ok ? (msg.StartsWith("설치 완료", StringComparison.Ordinal) ? "성공 (" + msg + ")" : msg) : "실패 (" + msg + ")";
    }

    /// <summary>WUA 에 잡힌 드라이버 업데이트 제목(최대 10개 — 승인 메시지용).</summary>
    private static List<string> DriverTitles()
    {
        dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update 구성 요소 없음"))!;
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic res = searcher.Search(DriverCriteria);
        var titles = new List<string>();
        var n = (int)res.Updates.Count;
        for (var i = 0; i < n && titles.Count < 10; i++) titles.Add((string)res.Updates.Item(i).Title);
        return titles;
    }

    private static string InstallDrivers()
    {
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("실패: Windows Update 구성 요소 없음");
        var collType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl")
            ?? throw new InvalidOperationException("실패: UpdateColl 없음");
        dynamic session = Activator.CreateInstance(sessionType)!;
        dynamic searcher = session.CreateUpdateSearcher();
        dynamic res = searcher.Search(DriverCriteria);
        dynamic coll = Activator.CreateInstance(collType)!;
        var n = (int)res.Updates.Count;
        // At most 10 drivers with an accepted licence are installed per run.
        for (var i = 0; i < n && (int)coll.Count < 10; i++)
        {
            dynamic u = res.Updates.Item(i);
            if ((bool)u.EulaAccepted) coll.Add(u); // 사용권 동의가 된 것만 담는다
        }
        if ((int)coll.Count == 0) return "설치할 드라이버 없음";
        dynamic dl = session.CreateUpdateDownloader();
        dl.Updates = coll;
        dl.Download();
        dynamic ins = session.CreateUpdateInstaller();
        ins.Updates = coll;
        dynamic r = ins.Install();
        var code = (int)r.ResultCode;
        var outcome = code == 2 ? "설치 완료" : code == 3 ? "일부 설치" : $"실패 (결과 코드 {code})";
        return $"{outcome} · {(int)coll.Count}개{((bool)r.RebootRequired ? " · 재시작 필요 (직접 재시작하세요)" : "")}";
    }

    /// <summary>설치된 프로그램 목록(최대 400개) — 보낼 때가 됐을 때만 돌려주고, 아니면 null.</summary>
    public static List<SoftwareItem>? SoftwareDaily(AgentPaths p, string deviceId = "")
    {
        var f = Path.Combine(p.LogDir, "software_sent.txt");
        try
        {
            var last = File.Exists(f) ? File.ReadAllText(f).Trim() : null;
            // The file body holds the device ID and its last-write time is the send time. Both
            // sides of Due use local time.
            var sentAt = File.Exists(f) ? (DateTime?)File.GetLastWriteTime(f) : null;
            if (!Due(last, sentAt, deviceId, DateTime.Now)) return null;
            // Each field is cut to 120 characters and the list to 400 entries.
            var items = ConfigCollector.InstalledPrograms().Select(x => new SoftwareItem(Cap(x.Name), Cap(x.Version), Cap(x.Publisher)))
                .Take(400).ToList();
            // The record is written only after collection succeeds, so a failure leaves the old
            // record and the next call tries again.
            File.WriteAllText(f, deviceId);
            return items;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or PlatformNotSupportedException) { return null; }
    }

    /// <summary>보낸 기록이 없거나 시각을 읽을 수 없으면, 하루가 지났으면, 기기가 바뀌었으면 다시 보낸다.</summary>
    public static bool Due(string? sentFor, DateTime? sentAt, string deviceId, DateTime now)
        => sentFor is null || sentAt is null || (now - sentAt.Value).TotalHours >= 24
           || !string.Equals(sentFor, deviceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A 150-character name keeps its first 120 characters.
    /// </summary>
    internal static string Cap(string s) => s.Length <= 120 ? s : s[..120];

    public static void Print(Cache c, Action<string> w)
    {
        // An error cache prints only its message, never a list.
        if (c.Error.Length > 0) { w(c.Error); return; }
        w($"{Kev.UpdatesShort(c.Items)} — 검색 {c.ScannedUtc.ToLocalTime():yyyy-MM-dd HH:mm}");
        // OrderByDescending is stable, so security updates come first and each group keeps WUA's
        // order.
        foreach (var u in c.Items.OrderByDescending(u => u.Security))
            w($"  {(u.Security ? "[보안]" : "      ")} {(u.Severity.Length > 0 ? u.Severity + " " : "")}{u.Title} ({string.Join(",", u.Kbs)}) {u.SizeMB:0.#}MB");
        if (c.Items.Count > 0) w("설치: winupdate install [KB번호 ...] --approve 이름 (비우면 보안 업데이트 전부, 재시작은 하지 않음)");
    }

    public sealed record Cache(DateTime ScannedUtc, List<MissingUpdate> Items, string Error);
}
