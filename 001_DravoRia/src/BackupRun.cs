namespace DravoRia;

/// <summary>
/// 백업 실행 결과 — 실행 여부, 성공 여부, 요약.
/// </summary>
public sealed record BackupRun(bool Ran, bool Ok, string Summary);
