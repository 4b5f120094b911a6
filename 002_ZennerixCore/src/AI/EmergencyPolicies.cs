using System.Text.Json;
using Zennerix.Core.Remote;
namespace Zennerix.Core.AI;

/// <summary>
/// 보안 긴급 정책 — 관리자가 서명해서 내려보내는 "해킹 대응 능동성" 설정.
/// 서명 구조는 ActionSigning을 쓴다.
/// 원칙: 무엇을 자동으로 보호 조치할지는 **관리자 결정**.
/// </summary>
public static class EmergencyPolicies
{
    /// <summary>
    /// Web defaults give camelCase names. The same options must serialize for Sign and deserialize
    /// for Verify.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static byte[] Bytes(EmergencyPolicy p) => JsonSerializer.SerializeToUtf8Bytes(p, Json);

    /// <summary>
    /// The token is body.signature.key-fingerprint. The signature covers exactly the body bytes
    /// carried in the first part.
    /// </summary>
    public static string Sign(EmergencyPolicy p, IActionSigner signer)
        => ActionSigning.B64Url(Bytes(p)) + "." + ActionSigning.B64Url(signer.Sign(Bytes(p)))
           + "." + ActionSigning.Fingerprint(signer.PublicKey);

    /// <summary>
    /// 내려받은 정책 파일을 검증한다. 어떤 이유로든 틀리면 null, 이유는 설명으로.
    /// 서명·버전·기한이 맞지 않으면 무시.
    /// </summary>
    public static (EmergencyPolicy? policy, string why) Verify(
        string? text, IEnumerable<byte[]> adminKeys, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(text)) return (null, "긴급 정책 없음 (기본 꺼짐)");
        var parts = text.Trim().Split('.');
        if (parts.Length != 3) return (null, "정책 형식 오류");
        try
        {
            var body = ActionSigning.FromB64Url(parts[0]);
            var sig = ActionSigning.FromB64Url(parts[1]);
            // The key is picked by fingerprint. A fingerprint matching no admin key leaves key
            // null and the policy is rejected.
            var key = adminKeys.FirstOrDefault(k => ActionSigning.Fingerprint(k) == parts[2]);
            if (key == null || !ActionSigning.Verify(key, body, sig)) return (null, "관리자 서명이 맞지 않음 → 무시");
            // The JSON is parsed only after the signature checks out.
            var p = JsonSerializer.Deserialize<EmergencyPolicy>(body, Json);
            if (p == null || p.Version != 1) return (null, "정책 버전 오류");
            if (!p.Enabled) return (null, "정책 꺼짐");
            // The comparison is strict, so a policy is still valid at exactly ExpiresUtc.
            if (nowUtc > p.ExpiresUtc) return (null, "정책 기한 지남 → 무시");
            // 알려지지 않은 종류의 조치는 발동 못 한다 — 정의된 능력만
            if (p.Allowed.Any(a => a is not ("isolate" or "block-ip" or "kill-process")))
                return (null, "긴급 정책에 허용되지 않는 조치 포함 → 무시");
            return (p, $"긴급 정책 {p.PolicyId}: {p.MinLevel} 이상 → {string.Join(", ", p.Allowed)}");
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return (null, "정책 해석 실패"); }
    }

    /// <summary>이 정책이 이 사건에 적용되는지 — 심각도·허용 조치를 모두 만족해야 자동 실행.</summary>
    public static bool Applies(EmergencyPolicy? p, SecurityIncident i)
        => p != null && i.Level >= p.MinLevel &&
           i.Proposed.Count > 0 && i.Proposed.All(a => p.Allowed.Contains(a.Kind));
}
