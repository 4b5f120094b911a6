namespace Zennerix.Core.Readiness;

/// <summary>
/// 재해복구 준비도 등급.
/// </summary>
public enum ReadyLevel
{
    /// <summary>
    /// Higher values mean more ready; 확인필요 sits below 미충족. The names are written out as CSS
    /// classes in the reports, so they stay as they are.
    /// </summary>
    충족 = 2,
    부분 = 1,
    미충족 = 0,
    확인필요 = -1
}

/// <summary>
/// 재해복구 준비도 채점 항목 1개.
/// </summary>
public sealed record ReadyItem(string Id, string Title, int Weight, ReadyLevel Level, string Evidence, string Todo);
