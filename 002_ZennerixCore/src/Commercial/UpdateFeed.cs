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
