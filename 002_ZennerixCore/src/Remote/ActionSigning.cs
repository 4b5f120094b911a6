using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zennerix.Core.Remote;

public sealed record ActionPayload(int V, string Id, string DeviceId, string DeviceName, string Kind, Dictionary<string, string> Args, string Summary, string IssuedBy, DateTime IssuedAt, DateTime ExpiresAt);

public sealed record SignedAction(string Payload, string Signature, string Signer);

public sealed record ActionResult(string Id, string Status, string Message, DateTime Time);

public sealed record SignerKey(string Fingerprint, string PublicKey, string Name);

/// <summary>
/// 操作指令の署名フォーマット。
///
/// 鍵種別は ECDSA P-256。SubjectPublicKeyInfo (SPKI DER) で持ち回る。
/// 署名は IEEE-P1363 の (r||s) 固定長で、System.Security.Cryptography.ECDsa で検査する。
///
/// Wire format:
///   要求: MTRQ1.{base64url(UTF8(ActionPayload JSON))}
///   応答: MTRS1.{base64url(署名)}.{公開鍵 SHA-256 hex (64文字)}
///   鍵:   MTRK1.{base64url(UTF8(人間用ラベル))}.{base64url(公開鍵 SPKI DER)}
/// </summary>
public static class ActionSigning
{
    public const int Version = 1;
    const string RequestPrefix = "MTRQ1.";
    const string ResponsePrefix = "MTRS1.";
    const string KeyPrefix = "MTRK1.";

    // 寿命の上限と時刻ずれの許容幅。
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);

    public static string Fingerprint(byte[] spki) => Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();

    public static byte[] PayloadBytes(ActionPayload p) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(p, RemoteProtocol.Json));

    public static string Request(byte[] payload) => RequestPrefix + B64Url(payload);

    public static (ActionPayload Payload, byte[] Bytes)? ParseRequest(string? text)
    {
        text = text?.Trim();
        // The prefix check is ordinal and case-sensitive. Only surrounding whitespace is
        // tolerated.
        if (text is null || !text.StartsWith(RequestPrefix, StringComparison.Ordinal)) return null;
        try
        {
            var bytes = FromB64Url(text[RequestPrefix.Length..]);
            var p = JsonSerializer.Deserialize<ActionPayload>(bytes, RemoteProtocol.Json);
            // The decoded bytes are returned as received, not re-serialised from p, so a signature
            // check covers exactly what was sent.
            return p is null ? null : (p, bytes);
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return null; }
    }

    public static string Respond(IActionSigner signer, byte[] payload)
        => ResponsePrefix + B64Url(signer.Sign(payload)) + "." + Fingerprint(signer.PublicKey);

    public static (byte[] Signature, string Fingerprint)? ParseResponse(string? text)
    {
        text = text?.Trim();
        if (text is null || !text.StartsWith(ResponsePrefix, StringComparison.Ordinal)) return null;
        var parts = text[ResponsePrefix.Length..].Split('.');
        // A fingerprint is a SHA-256 hash in hex, so it is always 64 chars. It is lowercased to
        // match what Fingerprint produces.
        if (parts.Length != 2 || parts[1].Length != 64 || !parts[1].All(Uri.IsHexDigit)) return null;
        try { return (FromB64Url(parts[0]), parts[1].ToLowerInvariant()); }
        catch (FormatException) { return null; }
    }

    /// <summary>全体が SPKI DER として読める P-256 なら true。</summary>
    public static bool IsP256(byte[] spki)
    {
        using var e = ECDsa.Create();
        // Requiring read == spki.Length rejects trailing bytes after the DER, and KeySize 256
        // rejects other curve sizes.
        try { e.ImportSubjectPublicKeyInfo(spki, out var read); return read == spki.Length && e.KeySize == 256; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>IEEE-P1363 署名を検査。不正な鍵・署名は false。</summary>
    public static bool Verify(byte[] spki, byte[] data, byte[] signature)
    {
        using var e = ECDsa.Create();
        try
        {
            e.ImportSubjectPublicKeyInfo(spki, out _);
            // For P-256 a P1363 signature is r||s, 32 bytes each, so 64 bytes in all.
            return e.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException) { return false; }
    }

    public static string KeyLine(string name, byte[] spki) => KeyPrefix + B64Url(Encoding.UTF8.GetBytes(name)) + "." + B64Url(spki);

    public static (string Name, byte[] Spki)? ParseKeyLine(string? text)
    {
        text = text?.Trim();
        if (text is null || !text.StartsWith(KeyPrefix, StringComparison.Ordinal)) return null;
        var parts = text[KeyPrefix.Length..].Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var name = Encoding.UTF8.GetString(FromB64Url(parts[0]));
            var spki = FromB64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            // The length counts UTF-16 code units, so a label must be 1 to 40 units.
            if (name.Length is <= 0 or > 40) return null;

            return (name, spki);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Base64url never emits '.', so the wire formats can use '.' as a field separator and split on
    /// it.
    /// </summary>
    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding stripped by B64Url so the length is a multiple of 4: 22 chars
        // get 2, 23 get 1, 24 get 0. A length of 1 mod 4 stays invalid and throws FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
