using System.Threading;
using System.Threading.Tasks;

namespace Zennerix.Core.Simple;

/// <summary>
/// 한 번에 점검하기의 단계. 선언 순서가 곧 실행·보고 순서다(<see cref="OneClickFlow.Order"/>).
/// </summary>
public enum StepKind
{
    점검,
    분석,
    조치확인,
    조치,
    다시점검,
    보고서,
    판정,
    학습전송,
    업데이트확인,
}

/// <summary>단계 하나의 결과(<see cref="OneClickFlow.Mark"/>: ✔ – ✘ ■).</summary>
public enum StepState
{
    완료,
    건너뜀,
    실패,
    취소,
}

/// <summary>
/// <see cref="OneClickFlow"/> 가 단계마다 부르는 실제 동작 — 화면(간편 모드)이 채운다.
/// 문자열을 돌려주는 단계는 그 글이 결과 한 줄이 되고, 예외는 실패, <see cref="StepSkippedException"/> 은 이유가 붙은 건너뜀이 된다.
/// </summary>
public interface IOneClickSteps
{
    /// <summary>점검 — 점수와 문제 수(자동·직접 조치 몫).</summary>
    Task<DiagnoseInfo> DiagnoseAsync(CancellationToken ct);
    /// <summary>분석 — 한 줄 판단.</summary>
    Task<string> AnalyzeAsync(CancellationToken ct);
    /// <summary>조치 확인 — 사용자가 승인한 조치 수. null 이나 0 이면 아무것도 바꾸지 않는다.</summary>
    Task<int?> ApproveFixesAsync(CancellationToken ct);
    /// <summary>조치 — 승인한 것만 적용한다.</summary>
    Task<string> ApplyFixesAsync(CancellationToken ct);
    /// <summary>다시 점검 — 조치 뒤 점수.</summary>
    Task<int> RecheckAsync(CancellationToken ct);
    /// <summary>보고서 — <paramref name="afterFix"/> 면 조치 전·후 보고서.</summary>
    Task<string> ReportAsync(bool afterFix, CancellationToken ct);
    /// <summary>판정 — 새 경고가 없으면 null.</summary>
    Task<string?> FeedbackAsync(CancellationToken ct);
    /// <summary>학습 요약 보내기에 동의했는가.</summary>
    bool LearnAllowed { get; }
    /// <summary>학습 전송.</summary>
    Task<string> LearnSendAsync(CancellationToken ct);
    /// <summary>업데이트 확인.</summary>
    Task<string> UpdateCheckAsync(CancellationToken ct);
}
