namespace Zennerix.Core.Reporting;

/// <summary>점검 한 번의 요약: 언제, 몇 점, 위험·주의가 몇 개였나.</summary>
public sealed record ScorePoint(DateTime Time, int Score, int Danger, int Warn);
