namespace Zennerix.Core.AI;

/// <summary>학습 배치 처리 결과 — 받음·중복·거부 건수.</summary>
public sealed record LearnBatchResult(int Accepted, int Duplicate, int Rejected);

/// <summary>원격 학습요약 배치.</summary>
public sealed record LearnBatch(int V, string RelayId, string Nonce, DateTime CreatedUtc, List<LearnSummary> Items);
