using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Remote;

/// <summary>
/// 원격 조치 검증 정책.
///
/// 서명만 검사하는 것에서 한 단계 더 나아가, 종류별 인자까지 검사합니다.
/// 키를 잘못 준 사람이 PC를 망가뜨리지 못하도록 하는 마지막 빗장입니다.
///
/// 역직렬화 문제가 없도록 payload.Args는 JsonElement가 아닌 Dictionary&lt;string, string&gt;으로
/// 정의되어 있고, 이곳에서 종류별로 다시 검증합니다.
/// </summary>
public static partial class ActionPolicy
{
    /// <summary>
    /// Payload is null only when decoding, signer lookup, signature or parsing fails; later
    /// rejections still carry it. A null Error means the command is accepted.
    /// </summary>
    public sealed record Verdict(ActionPayload? Payload, string? Error);

    /// <summary>
    /// One to twenty comma-separated numbers, such as "3,7,12"; spaces, empty entries and a
    /// trailing comma do not match.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+(,[0-9]+){0,19}$")] private static partial Regex Numbers();
    [GeneratedRegex(@"^s[0-9]{3}$", RegexOptions.CultureInvariant)] private static partial Regex SymptomId();
    /// <summary>
    /// One to three lowercase letters, a dash, then twelve lowercase hex digits, such as
    /// "ab-0123456789ab".
    /// </summary>
    [GeneratedRegex(@"^[a-z]{1,3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant)] private static partial Regex ChangeId();

    /// <param name="trustedKeys">고정된 서명자의 지문 → 공개키</param>
    /// <param name="seenIds">이미 처리한 조치 ID (재사용, 즉 재전송 공격을 막기 위해)</param>
    public static Verdict Check(
        SignedAction a,
        string deviceId,
        IReadOnlyDictionary<string, byte[]> trustedKeys,
        ICollection<string> seenIds,
        DateTime utcNow)
    {
        byte[] payloadBytes, signature;
        try { payloadBytes = Convert.FromBase64String(a.Payload); signature = Convert.FromBase64String(a.Signature); }
        catch (FormatException) { return new(null, "형식 오류"); }

        // 1. 믿는 서명자가 한 말인가
        if (!trustedKeys.TryGetValue(a.Signer ?? "", out var pub))
            return new(null, "믿는 서명자가 아님");
        // The signature is checked over the raw payload bytes before they are parsed, so only
        // signed bytes reach the JSON parser.
        if (!ActionSigning.Verify(pub, payloadBytes, signature))
            return new(null, "서명이 맞지 않음");

        ActionPayload? p;
        try { p = JsonSerializer.Deserialize<ActionPayload>(payloadBytes, RemoteProtocol.Json); }
        catch (JsonException) { return new(null, "형식 오류"); }
        // Only version 1 is accepted; a null payload is rejected here too.
        if (p is null || p.V != 1) return new(null, "지원하지 않는 버전");

        // Device IDs match regardless of letter case.
        if (!string.Equals(p.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            return new(p, "다른 기기 대상");

        // 2. 유효 시간
        if (p.ExpiresAt - p.IssuedAt > ActionSigning.MaxLifetime || p.ExpiresAt <= p.IssuedAt)
            return new(p, "유효 시간이 규칙(최대 24시간)을 벗어남");
        // A command issued up to ClockSkew ahead of this clock is still accepted.
        if (utcNow < p.IssuedAt - ActionSigning.ClockSkew) return new(p, "아직 유효하지 않음 (시계 확인)");
        if (utcNow > p.ExpiresAt) return new(p, "만료됨");

        // 3. 재사용 금지
        if (seenIds.Contains(p.Id)) return new(p, "이미 받은 조치 (재사용 거부)");

        // 4. 종류별 정책
        if (!ActionKinds.All.Contains(p.Kind)) return new(p, "허용되지 않은 종류");

        // Missing Args is treated as empty, so "scan" may omit it.
        var args = p.Args ?? [];
        // Every branch also rejects keys it does not list; autofix-policy does this by requiring
        // the count to equal the flag count.
        var err = p.Kind switch
        {
            "scan" => args.Count == 0 ? null : "인자가 없어야 함",

            "apply-plan" =>
                args.Keys.All(k => k is "plan" or "items" or "consent")
                && (!args.TryGetValue("consent", out var consent) || consent is "ask" or "skip")
                && args.TryGetValue("plan", out var plan) && plan.Length is > 0 and <= 40
                && args.TryGetValue("items", out var items) && Numbers().IsMatch(items)
                    ? null : "계획·번호 인자 오류",

            // 원격으로 고치기 켬/끔. consent를 넣을 수 없으니 묻는 단계가 생길 일이 없다.
            "autofix-policy" =>
                args.Count == ActionKinds.PolicyFlags.Length
                && ActionKinds.PolicyFlags.All(f => args.TryGetValue(f, out var v) && v is "true" or "false")
                    ? null : "설정 인자 오류",

            // 등록은 지문으로만 고정 (이름은 사람이 보는 표시용)
            "signer-add" =>
                args.Keys.All(k => k is "fingerprint" || k == "name")
                && args.TryGetValue("fingerprint", out var fp) && fp.Length == 64 && fp.All(Uri.IsHexDigit)
                    ? null : "서명자 인자 오류",

            "revert-change" =>
                args.Keys.All(k => k is "change" || k == "consent")
                && (!args.TryGetValue("consent", out var cv) || cv == "ask")
                && args.TryGetValue("change", out var change) && ChangeId().IsMatch(change)
                    ? null : "변경 인자 오류",

            "symptom-check" =>
                args.Count == 1
                && ((args.TryGetValue("symptom", out var sym) && SymptomId().IsMatch(sym))
                    || (args.TryGetValue("text", out var text) && text.Length is > 0 and <= 100
                        && !text.Any(char.IsControl)))
                    ? null : "증상 인자 오류",

            // 카탈로그 항목만 (임의 패키지명 금지)
            "app-install" =>
                args.Keys.All(k => k is "id" || k == "version" || k == "consent")
                && (!args.TryGetValue("consent", out var appConsent) || appConsent is "ask" or "skip")
                && args.TryGetValue("id", out var appId) && Inventory.AppCatalog.ValidId(appId)
                && (!args.TryGetValue("version", out var appVer) || Inventory.AppCatalog.ValidVersion(appVer))
                    ? null : "앱 인자 오류",

            // 긴급 점검 조건 변경
            "emergency-policy" =>
                args.Keys.All(k => k is "enabled" or "level" or "allowed")
                && args.TryGetValue("enabled", out var eEnabled) && eEnabled is "true" or "false"
                && args.TryGetValue("level", out var eLevel) && eLevel is "위험" or "경고"
                && args.TryGetValue("allowed", out var eAllowed) && AI.LocalEmergency.ValidAllowed(eAllowed)
                    ? null : "긴급 정책 인자 오류",

            _ => "허용되지 않은 종류",
        };
        if (err is not null) return new(p, err);

        return new(p, null);
    }

    /// <summary>
    /// 서명은 유효하지만 아직 모르는 서명자들. 원격 등록 동의 카드용 후보 목록.
    /// 서명만 조작할 수 없다면 빗장의 나머지 절반(등록)도 조작할 수 없도록 이 목록은 후보일 뿐이다.
    /// </summary>
    public static List<(string Fp, string Label, string PublicKey)> NewSigners(
        IEnumerable<string> pinned, IEnumerable<SignerKey> offered)
    {
        // Pinned fingerprints are lowercased, then compared ordinally with computed fingerprints.
        var pin = pinned.Select(p => p.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        var list = new List<(string Fp, string Label, string PublicKey)>();
        foreach (var s in offered ?? [])
        {
            byte[] pub;
            try { pub = Convert.FromBase64String(s.PublicKey); } catch (FormatException) { continue; }
            // Only P-256 keys become candidates.
            if (!ActionSigning.IsP256(pub)) continue;
            var fp = ActionSigning.Fingerprint(pub);
            // Skips signers that are already pinned, and repeats of the same key within one offer.
            if (pin.Contains(fp) || list.Any(x => x.Fp == fp)) continue;
            // 이름은 화면에 나가는 텍스트 — 제어 문자를 제거한다.
            var label = new string((s.Name ?? "").Where(c => !char.IsControl(c)).Take(60).ToArray());
            // The label keeps at most 60 characters after control characters are removed; an empty
            // result shows a placeholder.
            list.Add((fp, label.Length == 0 ? "(이름 없음)" : label, s.PublicKey));
        }
        return list;
    }

    /// <summary>
    /// Returns offered keys whose fingerprint is pinned. A pinned fingerprint with no offered key
    /// is left out.
    /// </summary>
    public static Dictionary<string, byte[]> TrustedKeys(
        IEnumerable<string> pinned, IEnumerable<SignerKey> offered)
    {
        var pin = pinned.Select(p => p.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal);
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var s in offered ?? [])
        {
            byte[] pub;
            try { pub = Convert.FromBase64String(s.PublicKey); } catch (FormatException) { continue; }
            var fp = ActionSigning.Fingerprint(pub);
            if (pin.Contains(fp)) result[fp] = pub;
        }
        return result;
    }
}
