using System.Text.Json.Serialization;

namespace Zennerix.Core.Results;

/// <summary>점검 결과 상태 — 값이 작을수록 나쁘다 (정렬하면 위험이 먼저). 파일에는 이름으로 저장한다.</summary>
public enum Status { Danger, Warn, Info, Ok }

public static class StatusText
{
    /// <summary>위험·주의만 문제로 본다.</summary>
    public static bool IsIssue(this Status s) => s is Status.Danger or Status.Warn;

    public static string Korean(Status s) => s switch
    { Status.Danger => "위험", Status.Warn => "주의", Status.Info => "정보", _ => "정상" };
}

/// <summary>점검 결과 한 줄. Key 는 "영역|항목".</summary>
public sealed record CheckResult(string Area, string Item, Status Status, string Value, string Action)
{
    [JsonIgnore] public string Key => Area + "|" + Item;
}

/// <summary>한 번의 점검 결과 모음과 건강 점수.</summary>
public sealed class ResultSet
{
    private readonly List<CheckResult> _items = new();

    public IReadOnlyList<CheckResult> Items => _items;

    public void Add(string area, string item, Status status, string value, string action = "")
        => _items.Add(new CheckResult(area, item, status, value, action));

    /// <summary>같은 자리에서 바꾼다 (없으면 아무것도 하지 않음).</summary>
    public void Replace(CheckResult old, CheckResult @new)
    {
        var i = _items.IndexOf(old);
        if (i >= 0) _items[i] = @new;
    }

    public int Count(Status s) => _items.Count(r => r.Status == s);

    /// <summary>100 − 15×위험 − 5×주의, 0 미만은 0.</summary>
    public int Score => Math.Max(0, 100 - 15 * Count(Status.Danger) - 5 * Count(Status.Warn));

    public static string Grade(int score) => score >= 90 ? "좋음" : score >= 70 ? "보통" : score >= 50 ? "관리 필요" : "점검 시급";

    /// <summary>나쁜 것부터 (같은 상태는 점검 순서대로).</summary>
    public IEnumerable<CheckResult> Sorted() => _items.OrderBy(r => r.Status);

    /// <summary>지금 할 일 — 위험·주의 항목의 권장 조치, 나쁜 것부터, 같은 글은 한 번만.</summary>
    public IReadOnlyList<string> TodoList(int max) => Sorted()
        .Where(r => r.Status.IsIssue() && !string.IsNullOrWhiteSpace(r.Action))
        .Select(r => $"[{StatusText.Korean(r.Status)}] {r.Item}: {r.Action}")
        .Distinct().Take(max).ToList();
}
