namespace Zennerix.Core.AI;

/// <summary>
/// 상담 문장 샘플 — 문장, 분류(증상 ID), 기록 시각(UTC).
/// </summary>
public sealed record PhraseSample(string Text, string SymptomId, DateTime Utc);
