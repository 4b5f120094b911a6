using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using Zennerix.Core.Expansion;

namespace Zennerix.Core.Remote;

/// <summary>
/// 원격 지침 서버와 통신하는 에이전트 쪽 클라이언트.
/// <para>
/// 등록(<see cref="EnrollAsync"/>)만은 아직 인증서가 없으므로, 서버가 내주는 CA 인증서의 SHA-256 이 운영자가
/// 건네준 등록 토큰의 지문과 일치하는지로 신원을 확인한다(SSH 가 처음 접속할 때 지문을 보여 주는 것과 같은
/// 원리). 등록이 끝난 뒤의 호출은 받아 둔 CA로 서버 인증서를 검증하고 기기 인증서로 상호 인증한다.
/// </para>
/// <para>
/// 개인키는 <see cref="IDeviceKey"/>가 쥐고 있고, 인증서는 쓸 때마다 그 키에 붙여 TLS 핸드셰이크에 쓴다.
/// </para>
/// </summary>
public static class RemoteClient
{
    /// <summary>
    /// Every HttpClient here gets this 30-second limit, including both enrolment clients. When it
    /// is hit, the call throws TaskCanceledException, which the catch clauses below turn into a
    /// RemoteException with no Status.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>Sha256 of the certificate's DER, lowercase hex — the form a fingerprint token is compared against.</summary>
    public static string Sha256Hex(X509Certificate2 c) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(c.RawData)).ToLowerInvariant();

    /// <summary>
    /// 토큰으로 등록한다. 성공하면 <see cref="RemoteState"/>를 돌려준다 — 받은 인증서는 이 CA로 발급된 클라이언트
    /// 인증서인지, 이 기기의 키에 붙는지 확인한 뒤에야 쓴다.
    /// </summary>
    public static async Task<RemoteState> EnrollAsync(
        EnrollToken token, IDeviceKey key, string keyName, string machineName, string agentVersion, DateTime now, CancellationToken ct = default)
    {
        // 1) CA 확보.
        string caPem;
        // No trust anchor exists yet, so this client accepts any server certificate. It only runs
        // a GET and sends nothing from the token; the fingerprint check below is what
        // authenticates the CA it fetched.
        using (var h = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        using (var http = new HttpClient(h) { BaseAddress = new Uri(token.ServerUrl), Timeout = Timeout })
        {
            try { caPem = await http.GetStringAsync("/api/v1/ca", ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                throw new RemoteException($"서버에 연결하지 못했습니다 ({token.ServerUrl}): {ex.Message}", ex);
            }
        }

        X509Certificate2 ca;
        try { ca = X509Certificate2.CreateFromPem(caPem.AsSpan()); }
        catch (System.Security.Cryptography.CryptographicException ex)
        {
            throw new RemoteException("서버가 보낸 CA 인증서를 읽지 못했습니다", ex);
        }

        // 2) CA 지문 대조 — 가장 먼저, 값을 하나도 서버에 보내기 전에.
        if (!string.Equals(Sha256Hex(ca), token.CaSha256, StringComparison.Ordinal))
        {
            // The comparison is ordinal, so a token fingerprint written in uppercase hex is
            // rejected; Sha256Hex always yields lowercase.
            throw new RemoteException("서버 CA 지문이 등록 토큰과 다릅니다. 다른 서버이거나 중간에서 가로채는 중일 수 있어 등록을 멈췄습니다.");
        }

        // 3) 서명 요청을 만들어 보낸다. 개인키는 이 PC를 떠나지 않는다 — PKCS#10만 보내고, 답으로 받은 인증서를
        // 그 개인키에 붙여 본다.
        var requestDer = key.CreateSigningRequest("CN=" + machineName);
        // The token code leaves the machine only after the CA fingerprint has matched.
        var req = new EnrollRequest(token.Code, Convert.ToBase64String(requestDer), machineName, agentVersion);
        // From here on, the server must chain to the CA just checked against the token, so the
        // enrolment code is never posted to another server.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback =
                (_, cert, _, errors) => TrustedByCa(cert, errors, ca),
        };
        using var client = new HttpClient(handler) { BaseAddress = new Uri(token.ServerUrl), Timeout = Timeout };

        HttpResponseMessage resp;
        try
        {
            resp = await client.PostAsJsonAsync("/api/v1/enroll", req, RemoteProtocol.Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버 인증서 확인 또는 연결에 실패했습니다: {ex.Message}", ex);
        }

        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                throw new RemoteException($"등록 거부 ({(int)resp.StatusCode}): {await ErrorText(resp, ct).ConfigureAwait(false)}");
            }
            var dto = await resp.Content.ReadFromJsonAsync<EnrollResponse>(RemoteProtocol.Json, ct).ConfigureAwait(false)
                    ?? throw new RemoteException("서버 응답이 비어 있습니다");

            // 서버가 준 인증서가 정말 이 CA로 발급된 클라이언트 인증서인지 본 뒤에 쓴다.
            using var issued = X509Certificate2.CreateFromPem(dto.ClientCertPem.AsSpan());
            // The issued certificate must chain to this CA and carry the client-authentication
            // usage. Otherwise it could not be used for the mutual TLS calls that follow.
            if (!ChainsTo(issued, ca, X509Usage.Client))
            {
                throw new RemoteException("서버가 보낸 기기 인증서가 CA로 서명되지 않았습니다");
            }
            // This is only a check that the issued certificate fits the device key. The state
            // keeps the PEM and key name, and every later call attaches the certificate again.
            using var withKey = key.Attach(issued);
            if (!withKey.HasPrivateKey)
            {
                throw new RemoteException("기기 인증서와 키를 연결하지 못했습니다");
            }

            // AlertCursor starts one day back, so the first alert collection covers the day before
            // enrolment. For example, enrolling at 2:00 starts from 2:00 on the previous day.
            return new RemoteState
            {
                ServerUrl = token.ServerUrl,
                DeviceId = dto.DeviceId,
                CaCertPem = caPem.Trim(),
                ClientCertPem = dto.ClientCertPem.Trim(),
                KeyName = keyName,
                KeyStorage = key.Storage,
                HeartbeatSeconds = dto.HeartbeatSeconds,
                EnrolledAt = now,
                AlertCursor = now.AddDays(-1),
                // 지침 서명자 신뢰 목록은 토큰이 정해 준 것을 그대로 쓴다.
                TrustedSigners = (token.Signers ?? Array.Empty<string>()).ToList(),
            };
        }
    }

    /// <summary>
    /// 이 기기에 대기 중인 지침이 몇 건인지 묻는다.
    /// </summary>
    public static async Task<int> PendingAsync(RemoteState st, IDeviceKey key, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            using var resp = await c.Client.GetAsync("/api/v1/agent/pending", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new RemoteException($"서버가 거부함 ({(int)resp.StatusCode})", null, (int)resp.StatusCode);
            }
            var p = await resp.Content.ReadFromJsonAsync<PendingInfo>(RemoteProtocol.Json, ct).ConfigureAwait(false);
            // A body that reads as JSON null counts as zero pending actions.
            return p?.Actions ?? 0;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 이 기기의 원격 서비스가 내려감을 서버에 알린다.
    /// <para>
    /// 내려가는 길에서 부르는 일이라 연결에 실패해도 예외로 내지 않고 <c>false</c>를 돌려준다 — 서비스를 내리는 일을
    /// 통신 장애가 막으면 안 된다.
    /// </para>
    /// </summary>
    public static async Task<bool> NotifyLeaveAsync(RemoteState st, IDeviceKey key, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            using var resp = await c.Client.PostAsync(
                "/api/v1/agent/leave", new ByteArrayContent(Array.Empty<byte>()), ct).ConfigureAwait(false);
            // A non-success status also gives false rather than an exception.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // 통신 장애도 알림 실패로 돌려준다.
            return false;
        }
    }

    /// <summary>
    /// 에이전트가 학습한 값을 JSON 그대로 서버의 <paramref name="path"/>로 보낸다. 서버의 판정은 상태 코드와
    /// 응답 본문으로 돌려준다. 통신 장애만 예외로 전한다.
    /// </summary>
    public static async Task<(int Status, string Body)> PostLearnAsync(
        RemoteState st, IDeviceKey key, string path, byte[] json, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            using var content = new ByteArrayContent(json);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            using var resp = await c.Client.PostAsync(path, content, ct).ConfigureAwait(false);
            // The body is read whatever the status, so the caller sees the server's reason for a
            // rejection.
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ((int)resp.StatusCode, body.Trim());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
    }

    /// <summary>서버의 분배함에서 파일을 내려받는다(<c>GET /api/v1/agent/dist/…</c>).</summary>
    public static async Task<(int Status, byte[] Body)> GetDistAsync(RemoteState st, IDeviceKey key, string path, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            using var resp = await c.Client.GetAsync(path, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            return ((int)resp.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 서명할 지침의 요청 본문을 가져온다(<c>GET /api/v1/agent/action-request/{id}</c>). 서버가 거부하면 상태 코드와
    /// 본문을 담아 예외로 낸다.
    /// </summary>
    public static async Task<string> SignRequestAsync(RemoteState st, IDeviceKey key, string actionId, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            // Escaping keeps the id a single path segment; an id of "a/b" is sent as "a%2Fb".
            using var resp = await c.Client.GetAsync("/api/v1/agent/action-request/" + Uri.EscapeDataString(actionId), ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new RemoteException($"서버가 거부함 ({(int)resp.StatusCode}): {body}", null, (int)resp.StatusCode);
            }
            return body.Trim();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
    }

    /// <summary>서명을 돌려보낸다(<c>POST /api/v1/agent/action-sign</c>).</summary>
    public static async Task SignSubmitAsync(RemoteState st, IDeviceKey key, string actionId, string response, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        try
        {
            using var resp = await c.Client.PostAsJsonAsync("/api/v1/agent/action-sign",
                new SignSubmit(actionId, response), RemoteProtocol.Json, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                throw new RemoteException($"서버가 거부함 ({(int)resp.StatusCode}): {await ErrorText(resp, ct).ConfigureAwait(false)}",
                    null, (int)resp.StatusCode);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 센터 기본 주소로 보내고, 그 한 번이 연결하지 못해 실패하면 등록해 둔 예비 주소로 다시 시도한다.
    /// 예비 주소로 응답을 받으면 그 주소로 전환하고, 그 주소를 함께 돌려준다(기본 주소로 받았으면 <c>null</c>).
    /// <para>
    /// 다시 시도하는 것은 연결 실패(<see cref="RemoteException.Status"/> 없음)에 한정한다 — 서버가 응답했다면
    /// 다른 주소로 돌려 피하지 않는다.
    /// </para>
    /// </summary>
    public static async Task<(HeartbeatResponse Response, string? UsedUrl)> SendAnyAsync(
        RemoteState st, IDeviceKey key, Heartbeat hb, CancellationToken ct = default)
    {
        try
        {
            return (await SendAsync(st, key, hb, ct).ConfigureAwait(false), null);
        }
        catch (RemoteException ex) when (ex.Status is null && st.AltUrls.Count > 0)
        {
            // SendAsync reads st.ServerUrl through Conn, so the address is swapped for each
            // attempt and must be restored on every exit path.
            var original = st.ServerUrl;
            // The loop runs over a copy, so changes to AltUrls during the loop don't disturb it.
            foreach (var alt in st.AltUrls.ToList())
            {
                st.ServerUrl = alt;
                try
                {
                    var r = await SendAsync(st, key, hb, ct).ConfigureAwait(false);
                    st.ServerUrl = original;          // SwitchTo가 쓰도록 되돌린다.
                    st.SwitchTo(alt);
                    return (r, alt);
                }
                catch (RemoteException e2) when (e2.Status is null)
                {
                    st.ServerUrl = original;          // 이 예비 주소도 안 닿음 — 다음 주소를 본다.
                }
                catch
                {
                    st.ServerUrl = original;
                    throw;                            // 닿긴 했다 — 주소 전환으로 흘리지 않는다.
                }
            }
            st.ServerUrl = original;
            // This rethrows the primary address's failure, not the last alternate's.
            throw;
        }
    }

    /// <summary>
    /// 누적된 오프라인 분봉 하나를 원격 서버에 올린다(<c>POST /api/v1/agent/offline-metric</c>). 결과는
    /// 받아들여짐·재전송·충돌·인증 거부·나중에 다시 시도로 가른다.
    /// <para>
    /// 통신 장애와 읽을 수 없는 응답은 예외 대신 나중에 다시 시도로 돌려준다. 취소 요청만 예외로 전한다.
    /// </para>
    /// </summary>
    public static async Task<OfflineUploadOutcome> UploadOfflineMetricAsync(
        RemoteState st, IDeviceKey key, OfflineMetricEnvelope metric, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(st);
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(metric);
        using var c = new Conn(st, key);
        try
        {
            using var response = await c.Client.PostAsJsonAsync("/api/v1/agent/offline-metric", metric, RemoteProtocol.Json, ct).ConfigureAwait(false);
            // 401 and 403 are checked before the general non-success test; otherwise they would
            // fall into RetryLater.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // 등록을 다시 해야 한다.
                return OfflineUploadOutcome.Unauthorized;
            }
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return OfflineUploadOutcome.Conflict;
            }
            if (!response.IsSuccessStatusCode)
            {
                return OfflineUploadOutcome.RetryLater;
            }
            // 알 수 없는 회신이면 다시 시도한다.
            var result = await response.Content.ReadFromJsonAsync<OfflineMetricWireResult>(RemoteProtocol.Json, ct).ConfigureAwait(false);
            // Conflict can come from either the 409 status or a "conflict" body. A null body or an
            // unknown status string is retried. The matching is case-sensitive.
            return result?.Status switch
            {
                "accepted" => OfflineUploadOutcome.Accepted,
                "replay" => OfflineUploadOutcome.DuplicateAccepted,
                "conflict" => OfflineUploadOutcome.Conflict,
                _ => OfflineUploadOutcome.RetryLater,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;                                                // 발송기를 멈추라는 신호는 삼키지 않는다.
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A client timeout also lands here: it raises TaskCanceledException while ct is not
            // cancelled, so the clause above lets it pass through.
            return OfflineUploadOutcome.RetryLater;
        }
    }

    /// <summary>하트비트 보고. 실패는 <see cref="RemoteException"/>로 내고, 서버가 거부했으면 상태 코드가 <see cref="RemoteException.Status"/>에 붙어 온다.</summary>
    public static async Task<HeartbeatResponse> SendAsync(RemoteState st, IDeviceKey key, Heartbeat hb, CancellationToken ct = default)
    {
        using var c = new Conn(st, key);
        HttpResponseMessage resp;
        try
        {
            resp = await c.Client.PostAsJsonAsync("/api/v1/agent/heartbeat", hb, RemoteProtocol.Json, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No Status is attached here, which is what lets SendAnyAsync move on to the alternate
            // addresses.
            throw new RemoteException($"서버에 연결하지 못했습니다: {ex.Message}", ex);
        }
        using (resp)
        {
            if (!resp.IsSuccessStatusCode)
            {
                var status = (int)resp.StatusCode;
                // With Status set, SendAnyAsync rethrows instead of trying another address.
                throw new RemoteException($"서버가 거부함 ({status}): {await ErrorText(resp, ct).ConfigureAwait(false)}",
                    null, status);
            }
            // This exception has no Status either, so SendAnyAsync treats an empty reply like a
            // connection failure.
            return await resp.Content.ReadFromJsonAsync<HeartbeatResponse>(RemoteProtocol.Json, ct).ConfigureAwait(false)
                   ?? throw new RemoteException("서버 응답이 비어 있습니다");
        }
    }

    /// <summary>받아 둔 CA와 기기 인증서로 묶은 상호 인증 연결.</summary>
    private sealed class Conn : IDisposable
    {
        private readonly X509Certificate2 _ca;
        private readonly X509Certificate2 _pub;
        private readonly X509Certificate2 _mine;
        private readonly HttpClientHandler _handler;

        public HttpClient Client { get; }

        public Conn(RemoteState st, IDeviceKey key)
        {
            _ca = X509Certificate2.CreateFromPem(st.CaCertPem.AsSpan());
            _pub = X509Certificate2.CreateFromPem(st.ClientCertPem.AsSpan());
            _mine = key.Attach(_pub);
            var ca = _ca;

            _handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (_, cert, _, errors) => TrustedByCa(cert, errors, ca),
            };
            _handler.ClientCertificates.Add(_mine);
            Client = new HttpClient(_handler) { BaseAddress = new Uri(st.ServerUrl), Timeout = Timeout };
        }

        /// <summary>
        /// The client goes before the handler, and the handler before the certificates it holds.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            _handler.Dispose();
            _mine.Dispose();
            _pub.Dispose();
            _ca.Dispose();
        }
    }

    public enum X509Usage { Server, Client }

    /// <summary>
    /// 서버 인증서를 받아 둔 CA로 검증한다. 인증서가 없거나 이름이 맞지 않으면 거부하고, 그 밖에는
    /// <see cref="ChainsTo"/>로 체인과 서버 인증 용도를 확인한다.
    /// </summary>
    public static bool TrustedByCa(X509Certificate2 cert, System.Net.Security.SslPolicyErrors errors, X509Certificate2 ca)
    {
        if (cert == null) return false;
        // Other policy errors are ignored because the platform builds its chain against the system
        // store. ChainsTo rebuilds the chain against the stored CA instead, while a missing
        // certificate or a host name mismatch still fails here.
        if ((errors & (System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable
                     | System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)) != 0)
        {
            return false;
        }
        return ChainsTo(cert, ca, X509Usage.Server);
    }

    /// <summary>인증서가 주어진 CA에서 끝나는 체인을 이루고 용도에 맞는지 본다. 해지 검사는 하지 않는다.</summary>
    public static bool ChainsTo(X509Certificate2 cert, X509Certificate2 ca, X509Usage usage)
    {
        using var chain = new X509Chain();
        // With CustomRootTrust, only the certificates in CustomTrustStore count as roots, so
        // system-trusted roots are not accepted.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // These are the standard extended key usage OIDs for TLS server and TLS client
        // authentication; a certificate whose EKU lacks the requested one fails Build.
        chain.ChainPolicy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid(
            usage == X509Usage.Server ? "1.3.6.1.5.5.7.3.1" : "1.3.6.1.5.5.7.3.2"));

        if (!chain.Build(cert)) return false;
        // This also checks that the root the chain ends in is byte-for-byte the stored CA.
        var root = chain.ChainElements[^1].Certificate;
        return root.RawData.AsSpan().SequenceEqual(ca.RawData.AsSpan());
    }

    private static async Task<string> ErrorText(HttpResponseMessage r, CancellationToken ct)
    {
        try
        {
            var s = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Server error text is cut to 300 characters before it goes into an exception message.
            return s.Length > 300 ? s[..300] : s;
        }
        catch (HttpRequestException) { return ""; }
    }

    /// <summary>경고 기록에서 커서가 든 분부터의 것만(오래된 것부터 <paramref name="max"/>건까지). 겹치는 것은 id로 가릴 수 있다.</summary>
    public static List<AlertItem> AlertsSince(string alertCsv, DateTime cursor, int max = 200)
    {
        var list = new List<AlertItem>();
        // CSV times have minute precision, so the cursor is floored to its minute. For example,
        // 10:15:42 becomes 10:15:00, and rows from that minute are read again; the ids let those
        // repeats be told apart.
        var cursorMin = new DateTime(cursor.Ticks - cursor.Ticks % TimeSpan.TicksPerMinute, cursor.Kind);
        foreach (var row in Reporting.SimpleCsv.Read(alertCsv))
        {
            // Rows with fewer than three columns, or with a time not in "yyyy-MM-dd HH:mm" form,
            // are skipped.
            if (row.Length < 3) continue;
            if (!DateTime.TryParseExact(row[0], "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var time)) continue;
            if (time < cursorMin) continue;
            // A missing or empty fourth column gives a default kind.
            var kind = row.Length >= 4 && row[3].Length > 0 ? row[3] : "경고";
            // The id is built from the untrimmed message fields; only the stored copies are cut to
            // 200, 2000 and 10 characters.
            list.Add(new AlertItem(AlertItem.MakeId(time, row[1], row[2]), time, Trim(row[1], 200), Trim(row[2], 2000), Trim(kind, 10)));
        }
        // Sorting comes before Take, so the oldest max items are kept. A max of zero or less gives
        // an empty list.
        return list.OrderBy(a => a.Time).Take(max).ToList();
    }

    private static string Trim(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>오프라인 분봉 업로드의 회신 DTO.</summary>
    private sealed record OfflineMetricWireResult(string Status);
}
