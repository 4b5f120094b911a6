using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.AI;

/// <summary>중계 서버 — 회사 PC의 <see cref="RelayClient"/>에 대응하는 **순수 함수** 격자이다 (Core).</summary>
public static class Relay
{
    public const string BatchPath = "/api/v1/learn/batch";
    public const int MaxItems = 200;
    /// <summary>
    /// 1,048,576 bytes.
    /// </summary>
    public const int MaxBytes = 1 << 20;
    public const int DefaultLearnHours = 24;
    public const int DefaultDistMinutes = 60;

    /// <summary>회사 관리자가 직접 중지할 때 사유 앞에 붙는 머리말.</summary>
    public const string HoldPrefix = "회사 관리자 중지: ";

    /// <summary>상위 중지를 그대로 옮길 때 사유 앞에 붙는 머리말.</summary>
    public const string UpPrefix = "상위 중지: ";

    /// <summary>묶음 번호를 만든다 — <c>R</c> + 12바이트 암호학적 난수의 소문자 hex 24글자.</summary>
    public static string NewRelayId() => "R" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    /// <summary>신분표를 만든다 — <c>MRT-</c> + 16바이트 난수. 평문은 **그 순간에만** 보이며 저장하지 않는다.</summary>
    public static string NewToken() => "MRT-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>신분표 원본의 SHA-256 hex — **서버는 이 해시만 보관**한다.</summary>
    public static string TokenHash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim()))).ToLowerInvariant();

    /// <summary>신분표 점검 — 상수 시간 비교.</summary>
    public static bool TokenAllowed(string? bearer, IEnumerable<string> allowedHashes)
    {
        if (string.IsNullOrWhiteSpace(bearer) || !bearer.StartsWith("MRT-", StringComparison.Ordinal)) return false;
        var got = Encoding.ASCII.GetBytes(TokenHash(bearer!));
        bool ok = false;
        // Every stored hash is compared with no early exit, so timing does not reveal which entry
        // matched. Stored hashes are trimmed and lowercased to match the lowercase hex from
        // TokenHash. An empty list gives false.
        foreach (var h in allowedHashes) ok |= CryptographicOperations.FixedTimeEquals(got, Encoding.ASCII.GetBytes((h ?? "").Trim().ToLowerInvariant()));
        return ok;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize(LearnBatch b) => JsonSerializer.SerializeToUtf8Bytes(b, Json);

    /// <summary>형식 해석. <c>null</c> 또는 문제 목록이 있으면 <see cref="Problems"/>로 확인(서버는 400).</summary>
    public static LearnBatch? Parse(byte[] body)
    {
        try { return JsonSerializer.Deserialize<LearnBatch>(body, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>도입 조건 — <b>쓰기 전에</b> 전부 모아 열거한다.</summary>
    public static List<string> Problems(LearnBatch? b, DateTime nowUtc)
    {
        // Covers both JSON that failed to parse and a literal JSON null.
        if (b is null) return new() { "형식(JSON)" };
        var problems = new List<string>();
        if (b.V != 1) problems.Add("형식 버전");
        if (!Regex.IsMatch(b.RelayId ?? "", "^R[0-9a-f]{24}$")) problems.Add("중계 ID 형식");
        // Uppercase hex, unlike RelayId, which is lowercase.
        if (!Regex.IsMatch(b.Nonce ?? "", "^[0-9A-F]{24}$")) problems.Add("요청 번호 형식");
        // Allows up to 10 minutes of clock skew into the future and at most 1 day of age.
        if (b.CreatedUtc > nowUtc.AddMinutes(10) || b.CreatedUtc < nowUtc.AddDays(-1)) problems.Add("만든 시각 (1일 안이어야 함)");
        if (b.Items is null || b.Items.Count == 0) problems.Add("요약 없음");
        else if (b.Items.Count > MaxItems) problems.Add($"요약 수 {b.Items.Count} > {MaxItems}");
        return problems;
    }

    /// <summary>보낼 몫을 고른다(순수) — 아직 보내지 않은 관리 판 요약을 건마다 가장 새 것 하나로 추려 <see cref="MaxItems"/>개씩 나눈다.</summary>
    public static List<List<LearnSummary>> Pick(IEnumerable<(DateTime ReceivedUtc, LearnSummary Summary)> received, DateTime? sentUpTo) =>
        received.Where(x => sentUpTo is null || x.ReceivedUtc > sentUpTo.Value)
                .Where(x => x.Summary.Edition == "managed")               // 개인 판의 요약은 세지도 않고 돌아갈 대열에 없다
                .GroupBy(x => x.Summary.LearnId).Select(g => g.OrderByDescending(x => x.Summary.CreatedUtc).First())   // 같은 건의 되돌림 — 가장 새 것 하나로 구제
                .OrderBy(x => x.ReceivedUtc).Select(x => x.Summary).Chunk(Relay.MaxItems).Select(c => c.ToList()).ToList();

    /// <summary>사유에 <c>상위 중지:</c>가 남아 있는지와 그 자리부터의 꼬리(없으면 빈 문자열)를 돌려준다(순수).</summary>
    public static (bool Up, string Tail) AfterLocalResume(DistManifest m)
    {
        int i = (m.StopReason ?? "").IndexOf(UpPrefix, StringComparison.Ordinal);
        return i < 0 ? (false, "") : (true, m.StopReason![i..]);
    }

    /// <summary>상위 매니페스트를 회사 중계 몫으로 옮긴다(순수) — 회사 관리자 중지와 상위 중지를 사유에 합친다.</summary>
    public static MirrorResult Mirror(DistManifest up, DistManifest? local, string? holdReason, DateTime nowUtc)
    {
        // An equal sequence number is not ignored, so stop or percent changes within the same pack
        // still go through.
        if (local is not null && up.Seq < local.Seq)            // 회사 것보다 오래된 상위 순번은 무시한다
            return new(null, $"상위 순번 {up.Seq} < 회사 순번 {local.Seq} → 무시");
        bool self = !string.IsNullOrEmpty(holdReason);
        bool stopped = up.Stopped || self;
        var parts = new List<string>();
        if (self) parts.Add(HoldPrefix + holdReason);
        if (up.Stopped) parts.Add(UpPrefix + up.StopReason);
        string reason = string.Join(" · ", parts);
        // The reason is capped at MaxItems, which is 200 characters.
        if (reason.Length > MaxItems) reason = reason[..MaxItems];
        // Percent is clamped, so 150 becomes 100 and -5 becomes 0.
        var next = new DistManifest(1, up.PackId, up.Seq, Math.Clamp(up.Percent, 0, 100), stopped, reason, nowUtc, up.PackB64, up.SigB64);
        // The time argument is left out of this comparison, so a manifest is not rewritten only
        // because time has passed.
        if (local is not null && local.PackId == next.PackId && local.Seq == next.Seq && local.Percent == next.Percent
            && local.Stopped == next.Stopped && local.StopReason == next.StopReason && local.PackB64 == next.PackB64 && local.SigB64 == next.SigB64)
            return new(null, "변화 없음");
        string what = local is null || local.Seq != next.Seq ? $"새 팩 {next.PackId} (순번 {next.Seq})" : "배포 상태 변경";
        return new(next, $"{what} · 비율 {next.Percent}% · {(next.Stopped ? "중지 — " + next.StopReason : "배포 중")}");
    }

    /// <summary>거울 몫의 결과 — 새로 둘 매니페스트(변화 없으면 <c>null</c>)와 일지 한 줄.</summary>
    public sealed record MirrorResult(DistManifest? Next, string Text);
}
