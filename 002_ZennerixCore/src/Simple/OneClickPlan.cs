using System.Collections.Generic;
using Zennerix.Core.Planning;

namespace Zennerix.Core.Simple;

/// <summary>제안서를 "자동으로 할 일"과 "직접 할 일"로 나눈다.</summary>
public static class OneClickPlan
{
    /// <param name="items">제안서의 항목.</param>
    /// <returns>(자동, 직접) — 각각 항목의 인덱스. 직접 몫의 근거는 Risk가 High인 것 하나뿐이다.</returns>
    public static (List<int> Auto, List<int> Manual) Split(IReadOnlyList<FixPlanItem> items)
    {
        var auto = new List<int>();
        var manual = new List<int>();
        for (int i = 0; i < items.Count; i++)
            (items[i].Risk == Risk.High ? manual : auto).Add(i);
        return (auto, manual);
    }

    /// <summary>상태 문자열을 접두 "성공"·"건너뜀"으로 세고, 그 밖은 모두 실패로 센다.
    /// 건너뜀과 실패는 합치지 않는다.</summary>
    public static (int Succeeded, int Skipped, int Failed, string Tail) Tally(IEnumerable<string> statuses)
    {
        int ok = 0, skip = 0, fail = 0;
        foreach (var s in statuses)
        {
            // Ordinal prefix match; an empty or any other status counts as a failure.
            if (s.StartsWith("성공", System.StringComparison.Ordinal)) ok++;
            else if (s.StartsWith("건너뜀", System.StringComparison.Ordinal)) skip++;
            else fail++;
        }
        var parts = new List<string>();
        if (ok > 0) parts.Add($"성공 {ok}");
        if (skip > 0) parts.Add($"건너뜀 {skip}");
        if (fail > 0) parts.Add($"실패 {fail}");
        // Empty input gives "없음"; otherwise 3 successes and 1 failure give "성공 3 · 실패 1".
        return (ok, skip, fail, parts.Count == 0 ? "없음" : string.Join(" · ", parts));
    }
}
