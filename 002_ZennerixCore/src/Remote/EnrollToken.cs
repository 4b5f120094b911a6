using System.Linq;
using System.Text.Json;

namespace Zennerix.Core.Remote;

/// <summary>
/// The installer payload encoded into an agent's seed URI: the server that minted the
/// enrolment, the single-use code, and the expected CA SHA-256. The agent decodes this and
/// POSTs the code back to prove it was shown the token (and from which installer).
/// </summary>
public sealed record EnrollToken(string ServerUrl, string Code, string CaSha256,
    IReadOnlyList<string>? Signers = null)
{
    private const string Prefix = "MTR1.";

    /// <summary>Allowed code signers (lowercase cert-SHA-256, optional <c>s</c> so v1 tokens
    /// stay byte-identical); only these may provide enrolment/diagnostic input to the agent.</summary>
    public IReadOnlyList<string>? Signers { get; init; } = Signers;

    public string Encode()
    {
        // Null and empty Signers both omit s, so signer-less tokens encode identically.
        var wire = new Wire(ServerUrl, Code, CaSha256,
            Signers is { Count: > 0 } s ? string.Join(",", s) : null);
        var json = JsonSerializer.Serialize(wire, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        });
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped, so the seed fits in a URI.
        return Prefix + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// 등록 토큰 글자(<c>MTR1.</c>…)를 읽는다. 형식이 틀리거나, 주소가 https 서버 주소가 아니거나
    /// (<see cref="ServerAddress.ValidUrl"/>), 코드가 비었거나, 지문이 64자리 16진이 아니면 null.
    /// </summary>
    public static EnrollToken? TryParse(string? text)
    {
        text = text?.Trim();
        // Like the other prefixes, this one is matched ordinally and case-sensitively.
        if (text is null || !text.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        Wire? w;
        try { w = JsonSerializer.Deserialize<Wire>(ActionSigning.FromB64Url(text[Prefix.Length..])); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
        var url = ServerAddress.ValidUrl(w?.u);
        // The fingerprint keeps its case: RemoteClient compares it ordinally with the lowercase
        // hash of the server CA, so an uppercase token is refused there.
        if (w is null || url is null || string.IsNullOrWhiteSpace(w.c) || w.h is not { Length: 64 } h || !h.All(Uri.IsHexDigit))
            return null;
        List<string>? signers = null;
        if (!string.IsNullOrEmpty(w.s))
        {
            signers = w.s.Split(',').Select(x => x.Trim().ToLowerInvariant()).ToList();
            if (signers.Any(x => x.Length != 64 || !x.All(Uri.IsHexDigit))) return null;
        }
        return new EnrollToken(url, w.c, h, signers);
    }

    /// <summary>
    /// Signer order matters; a null list and an empty one compare equal.
    /// </summary>
    public bool Equals(EnrollToken? o) => o is not null && ServerUrl == o.ServerUrl && Code == o.Code
                                          && CaSha256 == o.CaSha256 && (Signers ?? []).SequenceEqual(o.Signers ?? []);

    /// <summary>
    /// Signers is left out of the hash; equal tokens still hash alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ServerUrl, Code, CaSha256);

    // Property order fixes the seed's field order (u,c,h,s).
    private sealed record Wire(string u, string c, string h, string? s = null);
}
