namespace Zennerix.Core.Readiness;

/// <summary>
/// 재해복구 준비도 등급.
/// </summary>
public enum ReadyLevel
{
    /// <summary>
    /// Higher values mean more ready; NotApplicable sits below Missing.
    /// </summary>
    Ready = 2,
    NeedsAttention = 1,
    Missing = 0,
    NotApplicable = -1
}

/// <summary>
/// 재해복구 준비도 채점 항목 1개.
/// </summary>
public sealed record ReadyItem(string Id, string Title, int Weight, ReadyLevel Level, string Evidence, string Todo);
