using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zennerix.Core.Remote;

/// <summary>
/// 서버 주소. 항목이 하나라도 달라지면 별개 서버. 실무는 주소만으로 끝나고 엄격 서버는 둘 다 본다 —
/// 인증서 필드는 "mTLS 를 쓰는가" 라는 사용자의 의사 자체이지 운영자가 못 고치는 환경 값이 아니다.
/// 사람이 옮길 때 <c>Encode</c> 한 줄, 띄어쓴 주소 그대로 둘 수도 있다 — <c>Parse</c> 가 걸러낸다.
/// 엔진·서버·설정 화면에 같은 형식 판단이 흩어지지 않도록 여기 하나에만 둔다.
/// </summary>
public sealed record ServerAddress(string Url, string CaSha256)
{
    public const string Prefix = "MTRA1.";   // Zennerix-RemoteAddress 버전 1

    public string Encode() => Prefix + ActionSigning.B64Url(System.Text.Encoding.UTF8.GetBytes(
        JsonSerializer.Serialize(new { u = Url, h = CaSha256 })));

    /// <summary>
    /// 내보낸 복사문("MTRA1.…")도, 그냥 주소("https://ops.example.com")도 받아 내부 값으로 정규화한다.
    /// </summary>
    public static ServerAddress Parse(string text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (text.StartsWith(Prefix, System.StringComparison.Ordinal))
        {
            try
            {
                // Bad base64, bad JSON, a missing key or a non-string value all fall to the catch
                // below and give null instead of throwing.
                using var doc = JsonDocument.Parse(ActionSigning.FromB64Url(text[Prefix.Length..]));
                string url = doc.RootElement.GetProperty("u").GetString();
                string hash = doc.RootElement.GetProperty("h").GetString() ?? "";
                url = ValidUrl(url);
                // The fingerprint must be exactly 64 hex digits. It is lowercased so equal
                // fingerprints compare equal as strings.
                return url != null && hash.Length == 64 && hash.All(Uri.IsHexDigit)
                    ? new ServerAddress(url, hash.ToLowerInvariant())
                    : null;
            }
            catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException) { return null; }
        }
        string u = ValidUrl(text);
        // A plain address carries an empty fingerprint, meaning no certificate check is asked for.
        return u == null ? null : new ServerAddress(u, "");   // 실무 간편형 — 그대로 둔 띄어쓴 짧은 주소도 같은 대접
    }

    /// <summary>http://·인증 정보가 든 주소·경로가 붙은 주소는 받지 않는다. 후행 슬래시는 버림.</summary>
    public static string ValidUrl(string s)
    {
        bool ok = Uri.TryCreate(s?.Trim(), UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
            && u.UserInfo.Length == 0 && u.AbsolutePath is "/" or "";
        return ok ? u.GetLeftPart(UriPartial.Authority) : null;
    }
}

/// <summary>서버 담당 영속 상태 — JSON 파일로 읽고 쓴다.</summary>
public sealed class RemoteState
{
    public string ServerUrl { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string CaCertPem { get; set; } = "";            // mTLS 설정 시 고정 신뢰
    public string ClientCertPem { get; set; } = "";
    public string KeyName { get; set; } = "";
    public string KeyStorage { get; set; } = "";           // 표시용 — software/tpm
    public int HeartbeatSeconds { get; set; } = 300;       // 서버 응답으로 갱신
    public DateTime EnrolledAt { get; set; }
    public DateTime AlertCursor { get; set; }              // 연결 시각으로 시작 — 지난 이력 한꺼번에 보내지 않는다
    public DateTime? LastSuccess { get; set; }
    public DateTime? LastAttempt { get; set; }
    public string LastError { get; set; } = "";
    public bool Rejected { get; set; }                     // 서버가 거부함 — 폐기·삭제됨
    public List<string> TrustedSigners { get; set; } = new();     // 서버가 현재 보증하는 키 목록
    public List<string> AnnouncedSigners { get; set; } = new();   // 알림 중복 방지
    public List<SignerKey> SignerKeys { get; set; } = new();       // 받은 서명 키 기록
    public List<string> SeenActions { get; set; } = new();        // 가져온 조치 id — 재전송 재생 거부
    public List<string> AltUrls { get; set; } = new();            // 대체 주소 — 실패하면 순서대로 따라간다
    public List<PendingConsent> Consents { get; set; } = new();   // 동의 대기 항목
    public List<ActionResult> PendingResults { get; set; } = new();   // 조치의 결과 보고 — 네트워크가 실패해도 사라지지 않는다

    /// <summary>
    /// 서버가 준 자기 주소 일람 적용. 바꿔끼우지 않고 부족한 것만 보탠다(최대 8개).
    /// </summary>
    public bool LearnUrls(IEnumerable<string> urls)
    {
        if (urls == null) return false;
        // Addresses go through ValidUrl first so they compare in the same form as ServerUrl,
        // ignoring case.
        var fresh = urls.Select(ServerAddress.ValidUrl).OfType<string>()
            .Where(u => !string.Equals(u, ServerUrl, System.StringComparison.OrdinalIgnoreCase)
                     && !AltUrls.Contains(u, System.StringComparer.OrdinalIgnoreCase))
            .Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        if (fresh.Count == 0) return false;
        AltUrls.AddRange(fresh);
        // The oldest entries are dropped from the front, keeping the newest eight.
        if (AltUrls.Count > 8) AltUrls.RemoveRange(0, AltUrls.Count - 8);
        return true;
    }

    /// <summary>
    /// 연결된 주소 자리 교체 — 원래 자리는 대체 목록으로 내려 현장에서 다시 오갈 수 있게 남긴다.
    /// 인증서·기기 값은 한 점도 바꾸지 않는다(다른 서버일 뿐이어야 한다).
    /// </summary>
    public void SwitchTo(string url)
    {
        string from = ServerUrl;
        ServerUrl = url;
        // The target leaves the alternate list first, so the list never holds the current address.
        AltUrls.RemoveAll(u => string.Equals(u, url, System.StringComparison.OrdinalIgnoreCase));
        if (from.Length > 0 && !AltUrls.Contains(from, System.StringComparer.OrdinalIgnoreCase))
            AltUrls.Add(from);
        if (AltUrls.Count > 8) AltUrls.RemoveRange(0, AltUrls.Count - 8);
    }

    public string MetricsCursor { get; set; }
    public const int RejectedRetrySeconds = 3600;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static RemoteState Load(string path)
    {
        // A missing, unreadable or malformed file gives null. Save below does not catch its
        // errors.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<RemoteState>(File.ReadAllText(path), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    /// <summary>다음 접촉 시각이 지났는가 — 거부된 동안에는 긴 재시도 주기를 쓴다.</summary>
    public bool Due(DateTime now)
    {
        // A server-supplied heartbeat is held to 60–3600 seconds. While rejected, the device
        // retries only hourly.
        int period = Rejected ? RejectedRetrySeconds : Math.Clamp(HeartbeatSeconds, 60, RejectedRetrySeconds);
        // The 20-second slack lets a check that runs slightly early still count as due. With a
        // 300-second heartbeat, contact is due 280 seconds after the last attempt. With no attempt
        // yet, it is due at once.
        return LastAttempt == null || now - LastAttempt.Value >= TimeSpan.FromSeconds(period) - TimeSpan.FromSeconds(20);
    }

    public string Short(DateTime now) => Rejected ? "서버: 거부됨(폐기?)"
        : LastSuccess != null && now - LastSuccess.Value <= TimeSpan.FromSeconds(Math.Clamp(HeartbeatSeconds, 60, RejectedRetrySeconds) * 3)
            ? "서버 연결됨" : "서버 연결 안 됨";
}

/// <summary>
/// 서버 호출 실패. 호출부는 메시지를 현장 운영자에게 보이기만 하면 된다.
/// </summary>
public sealed class RemoteException : Exception
{
    public int? Status { get; }
    public RemoteException(string message, Exception inner = null, int? status = null) : base(message, inner) { Status = status; }
}
