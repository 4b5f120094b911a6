using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zennerix.Core.Remote;

namespace Zennerix.Core.Licensing;

/// <summary>폐기 목록 — <c>MTRV1.</c> + base64url(내용 JSON) + "." + base64url(서명) + "." + 서명키 지문(64 hex).
/// 내용: 폐기된 라이선스 id들 + 발급 시각.</summary>
public sealed record RevocationList(DateTime Issued, List<string> Ids, int Version = 1);

/// <summary>
/// The string layout matches LicenseCodec, but the MTRV1. prefix differs, so a license string is
/// always rejected here and vice versa.
/// </summary>
public static class RevocationCodec
{
    public const string Prefix = "MTRV1.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Bytes(RevocationList r) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(r, Json));

    /// <summary>서명한 뒤 전체 문자열을 만든다(목록 서명 키 지문도 뒤에 붙임).</summary>
    public static string Encode(RevocationList r, IActionSigner signer)
    {
        var bytes = Bytes(r);
        return Prefix + ActionSigning.B64Url(bytes) + "." + ActionSigning.B64Url(signer.Sign(bytes)) + "." + ActionSigning.Fingerprint(signer.PublicKey);
    }

    /// <summary>파일 글자 → 목록(서명이 지문으로 고른 발급자 공개키로 맞아야 한다).</summary>
    public static (RevocationList? List, string? Error) Verify(string? text, IEnumerable<byte[]> vendorKeys)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return (null, "폐기 목록 형식이 아닙니다 (MTRV1.로 시작해야 함)");
        var parts = text[Prefix.Length..].Split('.');
        if (parts.Length != 3 || parts[2].Length != 64 || !parts[2].All(Uri.IsHexDigit))
            return (null, "폐기 목록 글자가 잘렸거나 바뀌었습니다");

        byte[] body, sig;
        try { body = ActionSigning.FromB64Url(parts[0]); sig = ActionSigning.FromB64Url(parts[1]); }
        catch (FormatException) { return (null, "폐기 목록 글자가 잘렸거나 바뀌었습니다"); }

        // 지문 꼬리로 검증할 발급자 공개키를 고른다.
        var fp = parts[2].ToLowerInvariant();
        // The fingerprint is lowercased before comparing, so upper-case hex in the tail is
        // accepted. The key is only picked here; the signature check decides.
        var vendor = vendorKeys.FirstOrDefault(k => ActionSigning.Fingerprint(k) == fp);
        if (vendor == null)
            return (null, "이 서버가 모르는 발급자의 폐기 목록입니다");
        if (!ActionSigning.Verify(vendor, body, sig))
            return (null, "서명이 맞지 않습니다");

        try
        {
            // This is parsed only after the signature matches.
            var list = JsonSerializer.Deserialize<RevocationList>(body, Json);
            // Only version 1 is accepted, with at most 100000 ids; anything else is treated as
            // unsupported.
            return list is not null && list.Version == 1 && list.Ids.Count <= 100000 ? (list, null) : (null, "지원하지 않는 폐기 목록입니다");
        }
        catch (JsonException) { return (null, "폐기 목록 내용을 읽지 못했습니다"); }
    }
}
