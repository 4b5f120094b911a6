using System.Security.Cryptography;
using Zennerix.Core.Expansion;
using Zennerix.Core.Monitoring;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

public static partial class RemoteAgent
{
    /// <summary>
    /// 보고 한 번(TickLock 안에서만 부른다). 연결돼 있지 않으면 null, 보낼 때가 아니면(force 아님) null.
    /// 새 알림·일별 수치·쌓인 조치 결과를 하트비트로 보내고, 성공하면 커서를 옮기고 서버가 준 것
    /// (대체 주소·서명 키·군집 효과 통계·권장 설정·조치)을 받아 처리한다. 결과 한 줄을 돌려준다.
    /// </summary>
    private static async Task<string?> TickCoreAsync(AgentPaths paths, IClock clock, CancellationToken ct, bool force)
    {
        var file = StateFile(paths);
        var st = RemoteState.Load(file);
        if (st is null) return null;
        var now = clock.Now;
        if (!force && !st.Due(now)) return null;
        st.LastAttempt = now;

        var alerts = RemoteClient.AlertsSince(Path.Combine(paths.LogDir, "monitor_alerts.csv"), st.AlertCursor);
        var metrics = new DailyMetricsStore(paths.LogDir).Since(st.MetricsCursor);
        // 보낸 뒤에 빼기 위해 지금 쌓인 결과를 따로 잡아 둔다(조치 처리 중 새로 쌓이는 결과는 다음 보고로).
        var sending = st.PendingResults.ToList();
        var hb = BuildHeartbeat(paths, alerts, st) with
        {
            Metrics = metrics.Count > 0 ? metrics : null,
            Results = sending.Count > 0 ? sending : null,
        };

        HeartbeatResponse resp;
        string? usedUrl;
        string offline = "";
        try
        {
            using var key = CngDeviceKey.Open(st.KeyName, st.KeyStorage);
            (resp, usedUrl) = await RemoteClient.SendAnyAsync(st, key, hb, ct).ConfigureAwait(false);
            if (OfflineMetricDevOptIn) offline = await OfflineMetricsAsync(paths, st, key, metrics, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is RemoteException or CryptographicException)
        {
            // 서버가 이 기기를 모른다고 답하면(폐기·삭제) 거부 상태로 두고 한 시간마다만 다시 시도한다.
            if (ex is RemoteException { Status: 401 or 403 }) st.Rejected = true;
            st.LastError = ex.Message;
            st.Save(file);
            return "보고 실패: " + ex.Message;
        }

        st.LastSuccess = now;
        st.LastError = "";
        st.Rejected = false;
        st.PendingResults.RemoveAll(sending.Contains);
        // 서버가 받았다고 한 시각까지, 말이 없으면 보낸 알림의 마지막 시각까지 커서를 옮긴다(같은 분은 ID 로 거른다).
        if (resp.AlertsAcceptedUntil is DateTime until) st.AlertCursor = until;
        else if (alerts.Count > 0) st.AlertCursor = alerts.Max(a => a.Time);
        if (metrics.Count > 0) st.MetricsCursor = metrics.Select(m => m.Day).Max(StringComparer.Ordinal)!;
        st.LearnUrls(resp.ServerUrls ?? []);

        var notes = new List<string>();
        if (resp.Signers is { } signers)
        {
            st.SignerKeys = signers;
            notes.AddRange(AnnounceSigners(paths, st, now));
        }
        IncidentRecorder.SaveFleetStats(paths, resp.FleetFixStats!);
        if (resp.Settings is { } proposal && SettingsCenter.SaveProposal(paths, proposal))
            notes.Add($"권장 설정 제안 받음 ({proposal.Preset}, 보낸 사람 {proposal.By})");
        // 조치를 처리하기 전에 저장한다 — 처리 중 멈춰도 보낸 결과·커서가 다시 보내지지 않게.
        st.Save(file);

        var done = await HandleActionsAsync(paths, clock, st, file, resp.Actions, ct).ConfigureAwait(false);
        st.Save(file);

        var line = "보고 보냄" + (usedUrl is null ? "" : $" (예비 주소 {usedUrl} 로 전환)")
                   + $" · 알림 {alerts.Count}건 · 일별 수치 {metrics.Select(m => m.Day).Distinct().Count()}일"
                   + (sending.Count > 0 ? $" · 조치 결과 {sending.Count}건" : "")
                   + (done.Count > 0 ? $" · 받은 조치 {done.Count}건 ({string.Join(", ", done.Select(d => d.Status).Distinct())})" : "");
        if (offline.Length > 0) notes.Add(offline);
        return notes.Count == 0 ? line : line + " · " + string.Join(" · ", notes);
    }

    /// <summary>
    /// 서버가 보낸 서명 키 가운데 이 PC 가 아직 믿지 않고 알리지도 않은 것을 한 번만 알린다(믿는 것은 PC 에서 승인).
    /// </summary>
    private static List<string> AnnounceSigners(AgentPaths paths, RemoteState st, DateTime now)
    {
        var notes = new List<string>();
        List<(string Fp, string Label, string PublicKey)> offered;
        try { offered = ActionPolicy.NewSigners(st.TrustedSigners, st.SignerKeys); }
        catch (Exception e) when (e is NotImplementedException or PlatformNotSupportedException)
        { return ["서명 키를 확인하지 못함 (이 PC 에서 ECDSA 를 쓸 수 없음)"]; }
        var log = new MonitorLog(paths.LogDir);
        foreach (var (fp, label, _) in offered.Where(o => !st.AnnouncedSigners.Contains(o.Fp)))
        {
            log.WriteAlert(now, new MonitorAlert("NEW_SIGNER", "새 원격 조치 서명자",
                $"{label} (지문 {fp[..16]}…) — 믿으려면 이 PC 에서 승인: remote trust-new 또는 창의 [새 원격 서명자 믿기]", "정보"));
            st.AnnouncedSigners.Add(fp);
            notes.Add("새 원격 서명자 " + label);
        }
        if (st.AnnouncedSigners.Count > 100) st.AnnouncedSigners.RemoveRange(0, st.AnnouncedSigners.Count - 100);
        return notes;
    }

    /// <summary>개발용(opt-in) — 일별 수치를 오프라인 큐에 쌓고 서버로 비운다. 결과 한 줄.</summary>
    private static async Task<string> OfflineMetricsAsync(AgentPaths paths, RemoteState st, IDeviceKey key,
        List<DailyMetric> metrics, CancellationToken ct)
    {
        var queuePath = OfflineMetricQueuePath(paths);
        try
        {
            var staged = metrics.Count > 0 ? DailyMetricQueueStaging.Stage(queuePath, st.DeviceId, metrics, DateTimeOffset.UtcNow) : 0;
            var queue = OfflineQueueStore.Load(queuePath);
            var report = await OfflineMetricDelivery.FlushAsync(queue, new OfflineTransport(st, key), 100, ct).ConfigureAwait(false);
            OfflineQueueStore.Save(queuePath, queue);
            return $"오프라인 수치 {staged}개 쌓음 · {report.Acknowledged}개 보냄 · 남음 {report.Remaining}개"
                   + (report.StoppedOn is { } why ? $" (멈춤: {why})" : "");
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        { return "오프라인 수치 못 보냄: " + e.Message; }
    }

    /// <summary>오프라인 수치 한 개를 기기 인증서 연결로 올린다.</summary>
    private sealed class OfflineTransport(RemoteState st, IDeviceKey key) : IOfflineMetricTransport
    {
        public Task<OfflineUploadOutcome> UploadAsync(OfflineMetricEnvelope m, CancellationToken ct) =>
            RemoteClient.UploadOfflineMetricAsync(st, key, m, ct);
    }
}
