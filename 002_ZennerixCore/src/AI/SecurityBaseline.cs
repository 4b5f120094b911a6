namespace Zennerix.Core.AI;

/// <summary>
/// 이 PC의 "평소" 목록(시작 프로그램 등). 처음 본 날부터 <see cref="LearnDays"/>일은 배우기만 하고,
/// 그 뒤에 처음 나타난 항목만 새 항목으로 알린다 — 설치 첫날 이미 있던 것을 모두 의심하지 않게.
/// </summary>
public sealed class SecurityBaseline
{
    /// <summary>배우는 기간.</summary>
    public const int LearnDays = 30;

    /// <summary>기준선을 처음 만든 시각(UTC). 처음 쓰일 때 정해진다.</summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>종류별("startup" 등) 이미 본 항목. 대소문자는 구분하지 않는다.</summary>
    public Dictionary<string, List<string>> Known { get; set; } = new();

    /// <summary>배우는 기간이 끝나 새 항목을 알리는 중인지.</summary>
    public bool Active(DateTime nowUtc) => StartedUtc != default && nowUtc - StartedUtc >= TimeSpan.FromDays(LearnDays);

    /// <summary>
    /// 처음 보는 항목을 기억하고, 기준선이 켜져 있으면 그 항목들을 돌려준다. 배우는 중이면 기억만 하고 빈 목록.
    /// 한 번 알린 항목은 기억되므로 다시 알리지 않는다.
    /// </summary>
    public IEnumerable<string> NewItems(string kind, List<string> items, DateTime nowUtc)
    {
        if (StartedUtc == default) StartedUtc = nowUtc;
        if (!Known.TryGetValue(kind, out var known)) Known[kind] = known = new();
        var seen = new HashSet<string>(known, StringComparer.OrdinalIgnoreCase);
        var fresh = items.Where(i => !string.IsNullOrWhiteSpace(i) && seen.Add(i)).ToList();
        known.AddRange(fresh);
        return Active(nowUtc) ? fresh : [];
    }
}
