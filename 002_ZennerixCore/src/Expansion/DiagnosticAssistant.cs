namespace Zennerix.Core.Expansion;

using System.Linq;
using System.Collections.Generic;

/// <summary>점검 결과를 요약·근거·권장 확인 목록으로 정리한 설명.</summary>
public sealed record DiagnosticExplanation(string Summary, IReadOnlyList<string> Evidence, IReadOnlyList<string> SuggestedChecks, bool MayExecuteCommands);

/// <summary>점검 결과를 사람이 읽을 설명으로 정리한다.</summary>
/// <remarks>
/// 설명만 만들며 명령은 실행하지 않는다.
/// </remarks>
public static class DiagnosticAssistant
{
    public static DiagnosticExplanation Explain(IEnumerable<PreventiveFinding> findings)
    {
        PreventiveFinding[] list = findings.ToArray();
        // Evidence has one entry per finding, in order. A repeated recommendation appears once.
        // Command execution is always reported as not allowed.
        return new DiagnosticExplanation(
            list.Length == 0 ? "확인된 위험 신호가 없거나 측정 정보가 부족합니다." : $"확인된 점검 항목 {list.Length}건",
            list.Select(r => r.Evidence).ToArray(),
            list.Select(r => r.Recommendation).Distinct().ToArray(),
            false);
    }
}
