namespace Zennerix.Core.Commercial;

/// <summary>
/// V is the offer format version; Verify accepts only 1 and treats anything else as OFFER_FORMAT.
/// </summary>
public sealed record UpdateOffer(int V, string FeedB64, string SigB64);
/// <summary>
/// LAN 자동 공지. 다운로드는 하지 않고 공지만 전한다. LORMEVAN 가 서명한 공지를 받아
/// 서명으로 위조를 막으므로 공지가 지나온 경로는 믿지 않아도 된다.
/// 실제 다운로드와 설치는 사용자가 한다.
/// </summary>
public static class UpdateOffers
{
    static readonly System.Text.Json.JsonSerializerOptions Json =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    public const string FeedPath = "/api/v1/update/feed";
    public const string PackagePath = "/api/v1/update/package";

    public static byte[] Serialize(UpdateOffer o) =>
        System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(o, Json);

    /// <summary>
    /// Malformed JSON gives null instead of throwing, and Verify turns a null offer into
    /// OFFER_FORMAT.
    /// </summary>
    public static UpdateOffer? Parse(byte[] b)
    {
        try { return System.Text.Json.JsonSerializer.Deserialize<UpdateOffer>(b, Json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>시도할 공개키를 주어진 순서대로 순회.</summary>
    public static FeedCheck Verify(
        UpdateOffer? o,
        System.Collections.Generic.IEnumerable<byte[]> keys,
        System.DateTime nowUtc)
    {
        if (o is null || o.V != 1) return new FeedCheck(false, "OFFER_FORMAT", null);
        byte[] feed, sig;
        try
        {
            // A missing field becomes an empty array, so it fails in verification instead of
            // throwing here.
            feed = System.Convert.FromBase64String(o.FeedB64 ?? "");
            sig = System.Convert.FromBase64String(o.SigB64 ?? "");
        }
        catch (System.FormatException) { return new FeedCheck(false, "OFFER_FORMAT", null); }
        // 서명이 맞지 않는 키는 건너뛰고, 통과했거나 서명 외의 이유로 거부되면
        // 그 결과를 돌려준다 (둘 다 통과 시 첫 번째가 이김).
        FeedCheck last = new(false, "NO_TRUSTED_KEY", null);
        // With no keys the loop never runs and NO_TRUSTED_KEY stands. If every key mismatches, the
        // last FEED_SIGNATURE result is returned.
        foreach (var key in keys)
        {
            last = UpdateFeeds.Verify(feed, sig, key, nowUtc);
            if (last.Ok || last.Reason != "FEED_SIGNATURE") break;
        }
        return last;
    }

    /// <summary>
    /// 확인용 — 서명은 유효하나 freshness(오래된 공지)로 거부된 경우의
    /// 그 feed. 서명이 틀리면 null — 위조는 안내 문구로 새지 않는다.
    /// </summary>
    public static UpdateFeed? StaleRelease(
        UpdateOffer? o,
        System.Collections.Generic.IEnumerable<byte[]> keys)
    {
        try
        {
            if (o is null) return null;
            // This unverified parse only supplies PublishedUtc. The returned feed always comes
            // from Verify, never from this copy.
            var f = System.Text.Json.JsonSerializer.Deserialize<UpdateFeed>(
                System.Convert.FromBase64String(o.FeedB64 ?? ""), Json);
            if (f is null) return null;
            // 검증은 Verify 가 그대로 한다 — nowUtc 를 게시 시점+1분으로 두어
            // 시각 검사만 비켜 간다.
            var probe = Verify(o, keys, System.DateTime.SpecifyKind(
                f.PublishedUtc, System.DateTimeKind.Utc).AddMinutes(1));
            // Any rejection other than freshness, such as a URL or package error, still gives
            // null.
            return probe.Ok ? probe.Feed : null;
        }
        catch (System.Exception e)
            when (e is System.FormatException or System.Text.Json.JsonException) { return null; }
    }

    public static string Explain(string reason) => reason switch
    {
        "FEED_OK" => "통과",
        "NO_TRUSTED_KEY" => "이 PC 에 믿는 업데이트 키가 없음",
        "FEED_SIGNATURE" => "서명이 맞지 않음 (LORMEVAN 가 서명한 공지가 아님)",
        "FEED_STALE" => "공지가 14일보다 오래됨 (되풀이 방지)",
        "FEED_FUTURE" => "공지 시각이 미래",
        "FEED_URL" => "내려받기 주소가 허용 도메인이 아님",
        "FEED_PACKAGE" => "파일 크기·해시 형식 오류",
        "OFFER_FORMAT" => "안내 형식 오류",
        _ => reason
    };
}
