using Zennerix.Core;

namespace Zennerix.Core.Changes;

/// <summary>
/// 부팅 도우미 — 시작 프로그램을 분류한 결과.
/// </summary>
/// <param name="No">정렬된 번호(1부터).</param>
/// <param name="Entry">시작 프로그램 항목.</param>
/// <param name="Advice">권장 조치.</param>
/// <param name="Reason">분류 근거.</param>
/// <param name="SlowCount">부팅을 늦춘 기록과 맞은 횟수.</param>
public sealed record BootCandidate(int No, StartupEntry Entry, BootAdvice Advice, string Reason, int SlowCount)
{
    /// <summary>순위: 느림(1) → 업데이트 도우미·앱(2) → 은행(3) → 미분류(4) → 그대로 둘 항목(9).</summary>
    public int Priority { get; init; } = 4;
}
