using Zennerix.Core.Incidents;

namespace Zennerix.Core.Changes;

/// <summary>
/// 변경 점 앞뒤의 충돌·오류를 비교해 "이 변경이 이 문제를 불렀을 수 있다"는 제안을 만든다.
///
/// 함께 보는 조건:
/// 1) 원인 종류와 문제 종류가 맞물린다 — 사건 규칙의 원인 종류가 변경의 원인 종류와 같은 것만 본다.
///    프로그램 설치 뒤의 앱 충돌은 충돌 기록에 같은 프로그램 이름이 나오면 더 강하게 본다.
/// 2) 변경 전 7일의 비율(건/일)과 변경 뒤(최대 7일)의 비율을 비교해 두 배 이상이고
///    변경 뒤 3건 이상이면 증가로 본다. 변경 뒤 지난 기간이 1일 미만이면 비율은 내지 않는다.
/// 변경 뒤 48시간 안에 발생이 있거나 증가한 경우에만 제안한다.
/// 이미 더 안전한 쪽으로 바꾼 변경과 원래대로 되돌린 변경은 제안하지 않는다.
/// </summary>
public static class ChangeAnalysis
{
    public const double WindowHours = 48;
    public const double BeforeSlackHours = 1;
    public const double CompareDays = 7;
    public const double IncreaseRatio = 2;
    public const double MinAfter = 3;
    public const double ZeroAs = 0.5;
    public const double SameProgramWeight = 0.9;

    /// <summary>
    /// Generic words, matched case-insensitively, that would otherwise tie a program to unrelated
    /// crash records.
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
        { "Microsoft", "Windows", "Update", "Driver", "Runtime", "Redistributable",
          "Client", "Service", "Software", "Edition", "Office" };

    public static List<Suspicion> Analyze(ConfigChange c, IncidentFile f, DateTime now)
    {
        var result = new List<Suspicion>();
        // 더 안전한 쪽으로 바꾼 변경과 원래대로 되돌린 변경은 제안하지 않는다.
        if (c.Safer || c.State == "원래대로") return result;
        var at = c.When;

        foreach (var rule in IncidentEngine.Rules.Where(r => r.Prior == c.CauseType))
        {
            var occ = f.Items.Where(i => i.TypeId == rule.Consequent).SelectMany(i => i.Occurrences).ToList();
            if (occ.Count == 0) continue;
            // First cannot throw here, because a non-empty occ means an item with this TypeId
            // exists.
            var title = f.Items.First(i => i.TypeId == rule.Consequent).Title;
            var w = rule.Weight;
            // 같은 프로그램이 고장 나면 더 강하게 본다(설치 시각 점에서 앱 충돌)
            if (c.CauseType == "chg-program" && rule.Consequent == "app-crash" && NameHit(c.Target, occ))
                w = SameProgramWeight;

            var beforeStart = at.AddDays(-CompareDays);
            var beforeEnd = at.AddHours(-BeforeSlackHours);
            var afterEnd = Min(now, at.AddDays(CompareDays));
            // Days elapsed after the change, capped at seven by afterEnd. A change made two days
            // before now gives 2.
            var afterSpanDays = (afterEnd - at).TotalDays;
            var before = occ.Count(o => o.At >= beforeStart && o.At < beforeEnd);
            // The after window starts one hour before the change, exactly where the before window
            // ends, so no occurrence is counted in both.
            var after = occ.Count(o => o.At >= at.AddHours(-BeforeSlackHours) && o.At <= afterEnd);
            if (after == 0) continue;
            var near = occ.Where(o => o.At >= at.AddHours(-BeforeSlackHours) && o.At <= at.AddHours(WindowHours)).ToList();

            // 변경 뒤 비율(건/일)을 변경 전 7일 비율과 비교한다. 변경 전에 기록이 없으면 0.5건으로 친다.
            double? ratio = afterSpanDays >= 1
                ? after / afterSpanDays / (Math.Max(before, ZeroAs) / CompareDays)
                : null;
            // A null ratio makes this false. Example: zero before (counted as 0.5, or 0.071 per
            // day) and three after in two days (1.5 per day) gives ratio 21, an increase.
            var increased = ratio >= IncreaseRatio && after >= MinAfter;
            if (near.Count == 0 && !increased) continue;

            // Occurrences in the slack hour before the change count as zero hours.
            double? firstHours = near.Count > 0 ? near.Min(o => Math.Max(0, (o.At - at).TotalHours)) : null;
            // Falls linearly from 1 at the change to the 0.3 floor at 33.6 hours, and is also 0.3
            // when nothing occurred within 48 hours.
            double timeFactor = firstHours is double fh ? Math.Max(0.3, 1 - fh / WindowHours) : 0.3;
            // Example: weight 0.9, first occurrence after 12 hours (factor 0.75) and three after
            // gives 0.675 + 0.1 = 0.775, never above 0.95.
            double conf = Math.Min(0.95, w * timeFactor + 0.05 * (after - 1));
            var basis = $"규칙 가중치 {w:0.0}{(w == SameProgramWeight && rule.Weight != SameProgramWeight ? " (충돌 기록에 같은 프로그램 이름)" : "")} × 시간 근접도 {timeFactor:0.00}"
                      + $"{(firstHours is double h ? $"(변경 뒤 첫 발생 {h:0.#}시간)" : "(48시간 안 발생 없음)")}"
                      + $" + 0.05×({after}−1) = {conf:0.00}"
                      + $" · 변경 전 7일 {before}건 → 변경 후 {(afterSpanDays >= CompareDays ? "7일" : $"{afterSpanDays:0.#}일")} {after}건"
                      + $"{(ratio is double ir ? $" (오류율 비 {ir:0.0}배{(increased ? ", 증가" : "")})" : "")}";
            result.Add(new Suspicion(c.Id, rule.Consequent, title, conf, before, after, ratio, increased, basis));
        }
        return result.OrderByDescending(s => s.Confidence).ToList();
    }

    /// <summary>원래대로 되돌린 것을 뺀 모든 변경 점을 분석해 신뢰도 순으로 모은다.</summary>
    public static List<(ConfigChange Change, Suspicion Suspicion)> AnalyzeAll(ChangeFile cf, IncidentFile f, DateTime now)
        => cf.Changes.Where(c => c.State != "원래대로")
            .SelectMany(c => Analyze(c, f, now).Select(s => (Change: c, s)))
            .OrderByDescending(x => x.s.Confidence).ToList();

    /// <summary>앞뒤 12시간 안의 다른 변경 점 수(되돌린 것·더 안전한 쪽 변경은 뺌).</summary>
    public static int SameTime(ChangeFile cf, ConfigChange c)
        => cf.Changes.Count(x => x.Id != c.Id && x.State != "원래대로" && !x.Safer
           && Math.Abs((x.When - c.When).TotalHours) <= 12);

    /// <summary>사건 분석에 넘길 변경 원인 목록.</summary>
    public static IEnumerable<ChangeCause> Causes(ChangeFile cf) =>
        cf.Changes.Where(c => c.State != "원래대로" && !c.Safer) // 되돌린 변경과 더 안전한 쪽 변경은 뺀다
          .Select(c => new ChangeCause(c.CauseType, c.KindText + ": " + c.Title, c.When));

    /// <summary>설정 이름 안의 앱 이름 조각(네 글자 이상, 흔한 이름과 숫자로 시작하는 것은 뺌)이 발생 기록에도 나오는지 본다.</summary>
    private static bool NameHit(string program, List<Occurrence> occ)
    {
        var tokens = program.Split(new[] { ' ', '(', ')', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(x => x.Length >= 4 && !Common.Contains(x) && !char.IsDigit(x[0])).ToList();
        // With no qualifying token there is no match, so the rule's own weight is kept.
        return tokens.Count > 0 && occ.Any(o => tokens.Any(t => o.Value.Contains(t, StringComparison.OrdinalIgnoreCase)));
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}

/// <param name="Ratio">변경 전 7일 비율 대비 변경 후 비율. 변경 뒤 지난 기간이 1일 미만이면 null.</param>
public sealed record Suspicion(string ChangeId, string EffectTypeId, string EffectTitle,
    double Confidence, int Before, int After, double? Ratio, bool Increased, string Basis);
