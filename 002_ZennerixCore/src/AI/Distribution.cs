using System.Text.Json;

namespace Zennerix.Core.AI;

/// <summary>탐지 패턴 <b>단조 롤아웃</b>.</summary>
/// <remarks>
/// <para><b>단조</b> — <c>bucket(rolloutId) &lt; percent</c>로 포함을 정하므로 단계를 올려도 이미 포함된 행위자는 빠지지 않는다.</para>
/// <para><b>단계</b> — 1 → 10 → 50 → 100%.</para>
/// <para><b>판정</b> — 오탐 비율(Σ오탐 ÷ Σ판정)이 기준군보다 <see cref="FalseRateTolerance"/>(10%p) 넘게 높으면 <b>중지</b>.
/// 판정이 <see cref="MinJudged"/>건을 넘는 규칙은 <see cref="MinJudged"/>건으로 환산해 센다.</para>
/// </remarks>
public static class Distribution
{
    public const string PackPath = "/api/v1/dist/pack";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>배포판 매니페스트를 UTF-8 JSON 으로 직렬화한다.</summary>
    public static byte[] Serialize(DistManifest m) => JsonSerializer.SerializeToUtf8Bytes(m, Json);

    /// <summary>썩은 입력을 예외 없이 받는다 — 읽을 수 없으면 null.</summary>
    public static DistManifest? Parse(byte[] b)
    {
        try
        {
            // Malformed JSON yields null, and so does the JSON literal null.
            return JsonSerializer.Deserialize<DistManifest>(b, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// <b>이 행위자가 시험군에 포함되는가</b>. <c>bucket(rolloutId) &lt; percent</c>여서 <b>낮은 쪽이 시험군</b>이고 단계를
    /// 올려도 빠지지 않는다(=단조). 배포 중지면 누구도 포함되지 않는다.
    /// </summary>
    public static bool Included(string rolloutId, DistManifest m)
        => !m.Stopped && AiMath.Bucket(rolloutId, m.PackId) < Math.Clamp(m.Percent, 0, 100);

    /// <summary>다음 단계 — 1 → 10 → 50 → 100.</summary>
    public static readonly int[] Stages = [1, 10, 50, 100];

    /// <summary>
    /// Returns the first stage above percent, so 100 or more stays at 100.
    /// </summary>
    public static int NextStage(int percent) => Stages.FirstOrDefault(s => s > percent, 100);

    public const double FalseRateTolerance = 0.1;//오탐 비율 허용치 +10%p
    public const int MinJudged = 20;//판단에 필요한 최소 판정 수

    /// <summary>
    /// 시험군의 오탐 비율(Σ오탐÷Σ판정) − 기준군이 <see cref="FalseRateTolerance"/>를 넘으면 <b>중지</b>, 아니면 유지.
    /// 어느 쪽이든 가중 판정이 <see cref="MinJudged"/>건에 못 미치면 판단하지 않는다(표본 대기).
    /// </summary>
    public static DistHealth Evaluate(string packId, IEnumerable<LearnSummary> all)
    {
        var latest = LearnSummaries.Latest(all);
        var (fp, tot) = Weighted(latest.Where(s => s.PackId == packId));
        // The baseline is the latest summaries of every other pack.
        var (bfp, btot) = Weighted(latest.Where(s => s.PackId != packId));

        double? fr = tot > 0 ? fp / tot : null, br = btot > 0 ? bfp / btot : null;
        var basis = $"오탐 비율 = Σ오탐/Σ판정 · 시험군 {fp:0.#}/{tot:0.#}{(fr is null ? "" : $" = {fr:P1}")} " +
                    $"· 기준군 {bfp:0.#}/{btot:0.#}{(br is null ? "" : $" = {br:P1}")} · 기준 +{FalseRateTolerance:P0}p, 최소 {MinJudged}건";

        // Weighted totals, not raw counts, are compared here. Because each rule is capped at 20, a
        // single busy rule is just enough on its own.
        if (tot < MinJudged || btot < MinJudged)
            return new("표본 대기", basis, fr, br, (int)tot, (int)btot);

        // fr and br are non-null here, since both totals are at least MinJudged and so above zero.
        var worse = fr - br;
        return worse > FalseRateTolerance
            ? new("중지", basis, fr, br, (int)tot, (int)btot)
            : new("유지", basis, fr, br, (int)tot, (int)btot);
    }

    /// <summary>규칙별 가중 오탐·판정 합. 판정이 <see cref="MinJudged"/>건을 넘는 규칙은 <see cref="MinJudged"/>건으로 환산한다.</summary>
    internal static (double False, double Total) Weighted(IEnumerable<LearnSummary> g)
    {
        double fp = 0, tot = 0;
        foreach (var r in g.SelectMany(s => s.Rules))
        {
            var j = r.Real + r.False;
            // A rule with no judgments is skipped, which also avoids dividing by zero when
            // computing w.
            if (j == 0) continue;
            // A rule with more than MinJudged judgments is scaled to count as exactly MinJudged,
            // so one busy rule cannot outweigh the rest. For example, 5 false of 100 judged gives
            // w = 0.2, which adds 1 false and 20 total.
            var w = j > MinJudged ? (double)MinJudged / j : 1.0;
            fp += r.False * w;
            tot += j * w;
        }
        return (fp, tot);
    }
}
