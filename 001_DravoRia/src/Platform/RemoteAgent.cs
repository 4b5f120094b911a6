using Zennerix.Core.Backup;
using Zennerix.Core.AI;
using Zennerix.Core.Changes;
using Zennerix.Core.Expansion;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Planning;
using Zennerix.Core.Readiness;
using Zennerix.Core.Remediation;
using Zennerix.Core.Remote;
using Zennerix.Core.Replacement;
using Zennerix.Core.Reporting;
using Zennerix.Core.Results;
using Zennerix.Core.Safety;
using Zennerix.Core.Symptoms;
using Zennerix.Core.Vuln;

namespace DravoRia.Platform;

/// <summary>원격 관제 소프트웨어 와이어링: 등록(CNG 기기 키), 점검 결과 보고, 서명된 조치 실행, 수정 승인 요청(동의) 전달.</summary>
public static partial class RemoteAgent
{
    /// <summary>remote.json 을 읽고 쓰는 작업을 직렬화.</summary>
    private static readonly SemaphoreSlim TickLock = new(1, 1);

    public static string StateFile(AgentPaths p) => Path.Combine(p.BaseDir, "remote.json");

    /// <summary>개발용 명시적 opt-in (환경 변수).</summary>
    private static bool OfflineMetricDevOptIn =>
        string.Equals(
            Environment.GetEnvironmentVariable("ZENNERIX_PHASE11_7C3_DEV_OPT_IN"),
            "DEV_ONLY_ACKNOWLEDGED",
            StringComparison.Ordinal);

    private static string OfflineMetricQueuePath(AgentPaths p) => Path.Combine(p.BaseDir, "phase11_offline_metrics_queue.json");

    public static async Task<RemoteState> EnrollAsync(
        AgentPaths paths,
        IChangeExecutor exec,
        IClock clock,
        EnrollToken token,
        Action<string> w,
        CancellationToken ct)
    {
        var existing = RemoteState.Load(StateFile(paths));
        if (existing is not null)
            throw new RemoteException($"이미 서버에 연결돼 있습니다 ({existing.ServerUrl}). 먼저 'remote leave'로 연결을 해제하세요.");

        // A fresh random name per enrolment, 32 hex digits in the "N" format, so a new key never
        // collides with a key already on the PC.
        var name = "Zennerix-Device-" + Guid.NewGuid().ToString("N");
        CngDeviceKey? key = null;
        // The key is only set inside the delegate. If RunAsync skips it (dry run, or the change is
        // not approved), key stays null.
        var ok = await exec.RunAsync($"원격 연결용 기기 키 만들기 ({name}, 내보내기 불가)",
            _ => { key = CngDeviceKey.Create(name); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        // Dry run is checked before the failure test, so a skipped key is not reported as an
        // error. The empty state returned here is never saved.
        if (exec.DryRun)
        {
            w("모의 실행: 키를 만들지 않고 서버에도 연결하지 않았습니다.");
            return new RemoteState();
        }
        if (!ok || key is null) throw new RemoteException("기기 키를 만들지 못했습니다 (change_log.csv 참고)");

        // This disposes the handle on both paths. The key itself is deleted only in the catch
        // block below.
        using (key)
        {
            w($"기기 키: {key.Storage}");
            try
            {
                var state = await RemoteClient.EnrollAsync(token, key, name, Environment.MachineName,
                    AgentPaths.AppVersion, clock.Now, ct).ConfigureAwait(false);
                // remote.json is written only after the server has accepted the enrolment, so a
                // failed enrolment leaves no state file.
                state.Save(StateFile(paths));
                exec.Note("원격 서버 등록", $"{state.ServerUrl}, 기기 ID {state.DeviceId}, 키 {state.KeyStorage}");
                return state;
            }
            catch (Exception registrationError)
            {
                // 이 코드가 지금 만든 키만 지운다.
                try
                {
                    // CancellationToken.None keeps the cleanup running even when the failure was
                    // caused by cancelling ct.
                    if (!await key.DeleteAsync(exec, $"등록 실패로 만든 기기 키 지우기 ({name})", CancellationToken.None).ConfigureAwait(false))
                        throw new InvalidOperationException("등록 실패 후 시험용 기기 키 삭제가 승인되지 않았습니다.");
                }
                catch (Exception cleanupError)
                {
                    // Both errors are kept, so the registration cause is not lost behind the
                    // cleanup failure.
                    throw new AggregateException("등록 실패 및 신규 기기 키 정리 실패. 운영 키는 변경하지 마세요.",
                        registrationError, cleanupError);
                }
                // This rethrows the original error with its original stack trace. The bare throw
                // after it is never reached.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(registrationError).Throw();
                throw;
            }
        }
    }

    /// <summary>대화형 등록: 토큰 파일/문자열을 받아 사용자 확인 → 등록 → 첫 보고. 주소 변경 파일이면 주소 변경으로 넘긴다.</summary>
    public static async Task<RemoteState?> EnrollInteractiveAsync(
        AgentPaths paths, IClock clock, string tokenOrFile,
        Func<string, bool> confirm, Action<string> w, CancellationToken ct, bool dryRun = false)
    {
        // Strips whitespace and the quotes added by pasting or dragging a path. The "MTR1." prefix
        // marks a raw token, so no file lookup is made for it.
        var input = tokenOrFile.Trim().Trim('"');
        if (!input.StartsWith("MTR1.", StringComparison.Ordinal) && File.Exists(input))
        {
            // 등록 파일은 수 KB — 큰 파일을 그대로 메모리에 올리지 않음.
            if (new FileInfo(input).Length > 8192) { w("등록 파일이 아닙니다 (너무 큼)."); return null; }
            input = File.ReadAllText(input).Trim();
        }
        // An "MTRA1." input is an address-change file, not an enrolment. The state is returned
        // only if the stored URL now equals the file's URL. Otherwise (cancelled or failed) the
        // result is null.
        if (input.StartsWith("MTRA1.", StringComparison.Ordinal))
        {
            await ChangeAddressAsync(paths, clock, input, confirm, w, ct).ConfigureAwait(false);
            var changed = RemoteState.Load(StateFile(paths));
            return changed is not null && changed.ServerUrl == ServerAddress.Parse(input)?.Url ? changed : null;
        }
        var token = EnrollToken.TryParse(input);
        if (token is null) { w("등록 파일·토큰 형식이 아닙니다 (콘솔 > PC 등록에서 새로 만드세요)."); return null; }
        var exec = new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), dryRun, w);
        var existing = RemoteState.Load(StateFile(paths));
        // Only the first 8 characters of the CA fingerprint are shown to the user.
        var question = existing is null
            ? $"이 PC를 Zennerix 서버에 등록합니다.\n\n서버: {token.ServerUrl}\n서버 확인 지문: {token.CaSha256[..8]}…\n원격 조치 서명자: {(token.Signers is {Count: > 0} ss ? $"{ss.Count}명" : "없음 (원격 조치는 받지 않음)")}\n\n보내는 것: 점수·위험/주의 항목·백업 날짜·알림·일별 수치\n(파일 내용·비밀번호·BitLocker 키는 보내지 않음)\n\n등록할까요?"
            : $"이 PC는 이미 서버에 연결돼 있습니다 ({existing.ServerUrl}).\n\n기존 연결을 해제하고 새 서버({token.ServerUrl})로 다시 등록할까요?\n(기존 서버의 이 PC 기록은 그 서버에 남습니다)";
        if (!confirm(question)) { w("취소했습니다."); return null; }

        // EnrollAsync refuses while remote.json exists, so the old connection must be removed
        // first.
        if (existing is not null) await LeaveAsync(paths, exec, w, ct).ConfigureAwait(false);
        try
        {
            var st = await EnrollAsync(paths, exec, clock, token, w, ct).ConfigureAwait(false);
            // A dry run returns null even though EnrollAsync returned an empty state.
            if (dryRun) return null;
            w("등록됨: 기기 ID " + st.DeviceId);
            // force = true sends the first report immediately after enrolment.
            w(await TickAsync(paths, clock, ct, true) ?? "");
            return st;
        }
        catch (RemoteException ex) { w("등록 실패: " + ex.Message); return null; }
    }

    /// <summary>서버 주소 변경: 새 주소로 연결해 같은 서버인지 확인한 뒤에 바꾼다(등록 정보는 그대로).</summary>
    public static async Task<bool> ChangeAddressAsync(
        AgentPaths paths, IClock clock, string input, Func<string, bool> confirm,
        Action<string> w, CancellationToken ct)
    {
        var addr = ServerAddress.Parse(input);
        if (addr is null) { w("주소 형식이 아닙니다 (https://새주소:8443 또는 서버 주소 변경 파일)."); return false; }
        var file = StateFile(paths);
        var st = RemoteState.Load(file);
        if (st is null) { w("이 PC는 서버에 등록돼 있지 않습니다. 주소 변경이 아니라 등록 파일로 등록하세요."); return false; }

        // 서버(CA) 지문으로 묶인 파일이면, 다른 서버는 받지 않는다.
        using (var oldCa = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPem(st.CaCertPem.AsSpan()))
            if (addr.CaSha256.Length > 0 && !string.Equals(RemoteClient.Sha256Hex(oldCa), addr.CaSha256, StringComparison.OrdinalIgnoreCase))
            { w("이 파일은 이 PC가 등록된 서버의 것이 아닙니다 (서버 확인 지문이 다름). 바꾸지 않았습니다."); return false; }

        // The comparison ignores case. A matching address counts as success without any network
        // call or confirmation.
        if (string.Equals(st.ServerUrl, addr.Url, StringComparison.OrdinalIgnoreCase))
        { w("이미 이 주소를 쓰고 있습니다: " + addr.Url); return true; }
        if (!confirm($"Zennerix 서버 주소를 바꿉니다.\n\n지금: {st.ServerUrl}\n새 주소: {addr.Url}\n\n새 주소로 연결해 같은 서버인지 확인한 뒤 바꿉니다 (등록 정보는 그대로).\n진행할까요?"))
        { w("취소했습니다."); return false; }

        // 바꾸는 동안(연결 시험 하트비트 포함) 타이머가 같은 remote.json 을 쓰지 않게 잠근다.
        await TickLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            st = RemoteState.Load(file)!;   // 잠금 안에서 다시 읽는다(그 사이 바뀌었을 수 있음).
            var original = st.ServerUrl;    // SwitchTo 전에 되돌릴 원래 주소.
            // The URL is changed in memory only, so SendAsync targets the new address. Nothing is
            // saved unless the heartbeat succeeds.
            st.ServerUrl = addr.Url;
            try
            {
                using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);   // 그 PC에서만 열림
                // A signed heartbeat with an empty alert list serves as the connection test at the
                // new address.
                var resp = await RemoteClient.SendAsync(st, key, BuildHeartbeat(paths, new(), st), ct).ConfigureAwait(false);
                st.ServerUrl = original;        // 연결 성공 후에 정식으로 바꾼다(실패하면 그대로).
                st.SwitchTo(addr.Url);
                // Alternative addresses the server reports are remembered and later listed by
                // Status.
                st.LearnUrls(resp.ServerUrls);
                st.LastSuccess = clock.Now;
                st.LastError = "";
                st.Save(file);
            }
            catch (Exception ex) when (ex is RemoteException or System.Security.Cryptography.CryptographicException)
            {
                w("새 주소로 연결하지 못해 바꾸지 않았습니다: " + ex.Message);
                w("확인: 서버가 켜져 있는지, 이 PC에서 그 주소가 닿는지(같은 사내망), 서버에서 6_서버주소변경.bat 을 실행했는지");
                return false;
            }
        }
        finally { TickLock.Release(); }

        // This is logged after the lock is released and always outside dry run.
        new ChangeExecutor(new CsvChangeLog(paths.ChangeLogFile, clock), false, null).Note("서버 주소 변경", addr.Url);
        w("서버 주소를 바꿨습니다: " + addr.Url);
        return true;
    }

    public static async Task LeaveAsync(AgentPaths paths, IChangeExecutor exec, Action<string> w, CancellationToken ct)
    {
        var st = RemoteState.Load(StateFile(paths));
        if (st is null) { w("서버에 연결돼 있지 않습니다."); return; }
        CngDeviceKey? key = null;
        // A missing key does not stop leaving; only the state file is removed then.
        try { key = CngDeviceKey.Open(st.KeyName, st.KeyStorage); }
        catch (System.Security.Cryptography.CryptographicException) { w("기기 키가 이미 없습니다 (설정 파일만 지움)."); }
        if (key is not null)
            using (key)
            {
                // In dry run the server is never contacted.
                if (!exec.DryRun)
                {
                    var told = false;
                    // Notifying the server is best effort. Its errors are swallowed so the local
                    // leave always proceeds.
                    try { told = await RemoteClient.NotifyLeaveAsync(st, key, ct).ConfigureAwait(false); }
                    catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or RemoteException) { }
                    w(told ? "서버에 연결 해제를 알렸습니다 (서버의 예전 기록은 폐기됨)."
                           : "서버에 연결 해제를 알리지 못했습니다 (서버 콘솔 PC 목록에서 예전 기록을 폐기하세요).");
                }
                // The key is deleted even when the server could not be told.
                await key.DeleteAsync(exec, "원격 연결 해제: 기기 키 지우기 (" + st.KeyName + ")", ct).ConfigureAwait(false);
            }
        // This goes through exec, so in dry run remote.json stays in place.
        await exec.RunAsync("원격 연결 해제: remote.json 지우기",
            _ => { File.Delete(StateFile(paths)); return Task.CompletedTask; }, ct).ConfigureAwait(false);
        w("연결을 해제했습니다.");
    }

    /// <summary>서버에 대기 중인 조치가 있는지 가볍게 물어보고, 있으면 바로 보고 한 번.</summary>
    public static async Task<string?> QuickCheckAsync(AgentPaths paths, IClock clock, CancellationToken ct)
    {
        var st = RemoteState.Load(StateFile(paths));
        // A device the server rejects is not polled here, and connection or key errors return null
        // silently.
        if (st is null || st.Rejected) return null;
        int n;
        try
        {
            using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);
            n = await RemoteClient.PendingAsync(st, key, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RemoteException or System.Security.Cryptography.CryptographicException) { return null; }
        // A full report is sent only when the server has at least one pending action.
        return n > 0 ? await TickAsync(paths, clock, ct, true).ConfigureAwait(false) : null;
    }

    /// <summary>이 PC가 서버에 등록돼 있으면 서명 요청을 서버에서 받아 서명한 뒤 바로 보낸다(아니면 복사·붙여 넣기로 서명).</summary>
    public static async Task<bool> SignFromConsoleAsync(AgentPaths paths, string actionId, Func<string, bool> confirm, Action<string> w, CancellationToken ct)
    {
        var st = RemoteState.Load(StateFile(paths));
        if (st is null)
        { w("이 PC가 Zennerix 서버에 등록돼 있지 않아 바로 보낼 수 없습니다. 콘솔의 '복사·붙여 넣기로 서명'을 쓰세요."); return false; }
        try
        {
            using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);
            var reqB64 = await RemoteClient.SignRequestAsync(st, key, actionId, ct).ConfigureAwait(false);
            var req = ActionSigning.ParseRequest(reqB64);
            // The action ID is compared case-insensitively. A request for a different action than
            // the link names is never signed.
            if (req is null || !string.Equals(req.Value.Item1.Id, actionId, StringComparison.OrdinalIgnoreCase))
            { w("서버가 보낸 요청이 이 링크의 조치와 다릅니다. 서명하지 않았습니다."); return false; }
            var sigB64 = Commands.AdminSign(reqB64, confirm, w);
            // A null result means signing was declined or failed. Nothing is submitted then.
            if (sigB64 is null) return false;
            await RemoteClient.SignSubmitAsync(st, key, actionId, sigB64, ct).ConfigureAwait(false);
            w("서명을 서버로 보냈습니다. 대상 PC가 30초 안에 받아 실행합니다.");
            return true;
        }
        catch (Exception ex) when (ex is RemoteException or System.Security.Cryptography.CryptographicException)
        { w("보내지 못했습니다: " + ex.Message); return false; }
    }

    /// <summary>보고 한 번을 TickLock 으로 직렬화.</summary>
    public static async Task<string?> TickAsync(AgentPaths paths, IClock clock, CancellationToken ct, bool force = false)
    {
        // The same lock guards ChangeAddressAsync and the consent handling, so only one writer
        // touches remote.json at a time.
        await TickLock.WaitAsync(ct).ConfigureAwait(false);
        try { return await TickCoreAsync(paths, clock, ct, force).ConfigureAwait(false); }
        finally { TickLock.Release(); }
    }

    public static void Status(AgentPaths paths, Action<string> w)
    {
        var st = RemoteState.Load(StateFile(paths));
        if (st is null) { w("원격 서버: 연결 안 됨 (등록하려면 서버에서 받은 토큰으로 'enroll <토큰>')"); return; }
        w("원격 서버: " + st.ServerUrl);
        if (st.AltUrls.Count > 0)
            w("  다른 주소 (서버 이전 때 자동으로 시도): " + string.Join(", ", st.AltUrls));
        w($"  기기 ID {st.DeviceId} · 키 {st.KeyStorage} · 등록 {st.EnrolledAt:yyyy-MM-dd HH:mm}");
        w("  마지막 성공 " + (st.LastSuccess?.ToString("yyyy-MM-dd HH:mm") ?? "없음")
          + " · 마지막 시도 " + (st.LastAttempt?.ToString("yyyy-MM-dd HH:mm") ?? "없음"));
        if (st.LastError.Length > 0) w("  마지막 오류: " + st.LastError);
        w("  믿는 원격 조치 서명자: " + (st.TrustedSigners.Count == 0
            ? "없음 (원격 조치를 받지 않음)"
            : string.Join(", ", st.TrustedSigners.Select(f => f[..16] + "…"))));
        if (st.PendingResults.Count > 0) w($"  보고 대기 조치 결과: {st.PendingResults.Count}건");
        if (st.Rejected)
            w("  ※ 서버가 이 PC를 거부합니다 (폐기됐을 수 있음). 1시간마다만 다시 시도합니다. 다시 연결하려면 'remote leave' 후 새 등록 토큰으로 등록하세요.");
        w($"  보내는 간격 {st.HeartbeatSeconds}초 · 보내는 것: 점수·위험/주의 항목·백업 날짜·알림 (파일 내용·비밀번호·BitLocker 키는 보내지 않음)");
    }
}
