namespace Zennerix.Core.Replacement;

/// <summary>진단 결과에서 골라낸, 사람 확인이 필요한 하드웨어 교체 후보.</summary>
public sealed record ReplacementCandidate(string Component, string CheckKey, string Severity, string Evidence, string Advice);
