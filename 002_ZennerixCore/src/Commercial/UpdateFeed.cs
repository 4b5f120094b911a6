using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Commercial;

/// <summary>
/// 무엇을 받을지 적은 안내. 이것을 서명한다.
/// </summary>
public sealed record UpdateFeed(
    int Version,            // 이 형식
    string Product,
    string Channel,         // stable | pilot
    string Release,
    string MinFrom,
    string Url,
    long Size,
    string Sha256,
    int RolloutPercent,
    bool Urgent,
    DateTime PublishedUtc,
    string Notes);

public sealed record FeedCheck(bool Ok, string Reason, UpdateFeed? Feed);

public static class UpdateFeeds
{
    /// <summary>
    /// Hashed ahead of every body, so a signature made here cannot be reused for another kind of
    /// message signed with the same key. The NUL ends the tag.
    /// </summary>
    static readonly byte[] Domain = Encoding.ASCII.GetBytes("Zennerix.UpdateFeed.v1\0");

    /// <summary>
    /// 안내를 오래 두고 다시 돌려 보내는 것을 막는 기한.
    /// 너무 짧으면 받기에 앞서 끊기고, 너무 길면 되돌려 보내기가 쉬워진다.
    /// 이 둘의 사이로 간다.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>
    /// 시계가 조금 어긋난 정도는 끊지 않는다.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(10);

    public static readonly string[] Channels = new[] { "stable", "pilot" };

    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// 줄 수 있는 곳. 바꾸려면 서명된 새 판이 필요하다.
    /// </summary>
    public static readonly string[] AllowedHosts = new[] { "updates.example" };

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Digest = SHA-256(Domain ‖ body). The verifier must hash exactly the bytes that were signed.
    /// </summary>
    static byte[] Digest(byte[] body)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(Domain); h.AppendData(body);
        return h.GetHashAndReset();
    }

    /// <summary>
    /// Web defaults give camelCase names. Keep the signed bytes, since re-serializing can differ.
    /// </summary>
    public static byte[] Serialize(UpdateFeed f) => JsonSerializer.SerializeToUtf8Bytes(f, Json);

    public static byte[] Sign(byte[] body, RSA key)
    {
        if (key.KeySize != 3072) throw new CryptographicException("RSA-3072 required");
        // SignHash takes the finished digest, so verification must rebuild it with the same
        // Digest, SHA-256 and PSS.
        return key.SignHash(Digest(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <summary>
    /// 공지 한 벌을 공개키 하나로 검사한다. 서명을 먼저 보고(서명되지 않은 바이트는 읽지 않는다), 그다음
    /// 형식·시각·주소·파일 정보. 통과하면 FEED_OK 와 그 안내.
    /// </summary>
    /// <remarks>
    /// FEED_SIGNATURE means this key did not sign the bytes (or is not an RSA-3072 SPKI), so the
    /// caller may try its next key. Every other reason is final for these bytes.
    /// </remarks>
    public static FeedCheck Verify(byte[] feed, byte[] sig, byte[] publicKey, DateTime nowUtc)
    {
        if (feed.Length == 0 || feed.Length > MaxBytes) return new(false, "OFFER_FORMAT", null);
        bool signed;
        try
        {
            using var rsa = RSA.Create();
            // Trailing bytes after the SPKI and any key size other than 3072 are refused, as in
            // TrustedKeys.Load. An RSA-3072 signature is 384 bytes.
            rsa.ImportSubjectPublicKeyInfo(publicKey, out var read);
            signed = read == publicKey.Length && rsa.KeySize == 3072 && sig.Length == 384
                     && rsa.VerifyHash(Digest(feed), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (CryptographicException) { signed = false; }
        if (!signed) return new(false, "FEED_SIGNATURE", null);

        UpdateFeed? f;
        try { f = JsonSerializer.Deserialize<UpdateFeed>(feed, Json); }
        catch (JsonException) { return new(false, "OFFER_FORMAT", null); }
        if (f is null || f.Version != 1 || !Channels.Contains(f.Channel) || !Ver(f.Release) || !Ver(f.MinFrom))
            return new(false, "OFFER_FORMAT", null);

        // At exactly MaxAge the notice is still fresh; ClockSkew allows a notice stamped a little
        // ahead of this clock.
        if (nowUtc - f.PublishedUtc > MaxAge) return new(false, "FEED_STALE", null);
        if (f.PublishedUtc - nowUtc > ClockSkew) return new(false, "FEED_FUTURE", null);

        if (!Uri.TryCreate(f.Url, UriKind.Absolute, out var u) || !HostAllowed(u))
            return new(false, "FEED_URL", null);
        // Sha256 must be uppercase hex, the form PackageMatches compares against.
        if (f.Size <= 0 || !Regex.IsMatch(f.Sha256 ?? "", @"\A[0-9A-F]{64}\z"))
            return new(false, "FEED_PACKAGE", null);
        return new(true, "FEED_OK", f);
    }

    /// <summary>허용된 곳이거나 그 하위 이름인지.</summary>
    public static bool HostAllowed(Uri u) =>
        AllowedHosts.Any(h => u.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                           || u.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));

    /// <summary>이쪽도 같은 형식만 쓰게 한다.</summary>
    static bool Ver(string v) => Regex.IsMatch(v ?? "", @"\A(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\.(0|[1-9][0-9]{0,5})\z");

    /// <summary>파일이 안내와 길이·해시가 같은지.</summary>
    public static bool PackageMatches(System.IO.Stream s, UpdateFeed f)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[81920]; long got = 0; int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            got += n;
            // Stops once past Size, so an oversized stream is not read to the end.
            if (got > f.Size) return false;
            h.AppendData(buf, 0, n);
        }
        // Sha256 must be uppercase hex to match.
        return got == f.Size && Convert.ToHexString(h.GetHashAndReset()) == f.Sha256;
    }

    public static long Seq(string v) => Zennerix.Core.Updates.ReleaseVersionLab.Initial(v).Sequence;
}
