namespace Zennerix.Core.Replacement;

/// <summary>장애는 발생하지 않았으나 위험 징후가 보여 사람이 먼저 판단하고 처리하는 교체 후보의 한 건.</summary>
public sealed class ReplacementRequest
{
    public string Id { get; set; } = "";
    public string Component { get; set; } = "";
    public string CheckKey { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Evidence { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Os { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// A new request starts at 요청.
    /// </summary>
    public string Status { get; set; } = ReplacementStates.Requested;
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
    public List<string> History { get; set; } = new();
}

public static class ReplacementStates
{
    /// <summary>
    /// Status holds these exact strings.
    /// </summary>
    public const string Requested = "요청";
    public const string Approved = "승인";
    public const string Ordered = "발주";
    public const string Replaced = "교체 완료";
    public const string Verified = "재점검 확인";
    public const string Cancelled = "취소";

    /// <summary>운영자가 직접 고르는 단계 (재점검은 대상 점검을 받는 폼이 맡는다).</summary>
    public static readonly string[] Manual = { Requested, Approved, Ordered, Replaced, Cancelled };

    /// <summary>
    /// Only 재점검 확인 and 취소 close a request. Any other text, including an empty or unknown value,
    /// counts as open.
    /// </summary>
    public static bool IsOpen(string s) => s is not (Verified or Cancelled);
}
