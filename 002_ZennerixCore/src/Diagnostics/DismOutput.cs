namespace Zennerix.Core.Diagnostics;

/// <summary>
/// DISM /CheckHealth 출력 판정. 순수 함수.
/// 판정을 한곳에 두어 테스트로 지킨다.
/// </summary>
public static class DismOutput
{
    /// <summary>"Healthy" / "Repairable" / "NonRepairable". 읽지 못하면 null.</summary>
    /// <remarks>
    /// 순서가 중요하다: "not repairable" 도 "repairable" 을 포함하므로
    /// 복구 불가를 먼저 본다.
    /// </remarks>
    public static string? ParseHealth(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;

        // The healthy phrase is checked first, so it decides the result even if the text also
        // mentions repair.
        if (text.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase))
            return "Healthy";

        if (text.Contains("not repairable", StringComparison.OrdinalIgnoreCase))
            return "NonRepairable";

        if (text.Contains("repairable", StringComparison.OrdinalIgnoreCase))
            return "Repairable";

        // Output with none of these English phrases yields null rather than a guess.
        return null;
    }
}
