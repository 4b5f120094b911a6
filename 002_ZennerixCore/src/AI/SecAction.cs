using System;

namespace Zennerix.Core.AI;

/// <summary>방어가 한 일 하나 — <b>되돌릴 방법이 적혀 있을 때만</b> 만든다(되돌림이 없는 조치는 허용하지 않는다).</summary>
/// <param name="Kind">조치 종류.</param>
/// <param name="Target">프로세스 이름 등 대상.</param>
/// <param name="Critical">중요 조치 여부.</param>
public sealed record SecAction(string Id, string Title, string Kind, string Target, string RevertTitle, bool Reversible, bool Critical = true)
{
    /// <summary>되돌릴 방법 없는 조치는 만들지 않는다.</summary>
    public static SecAction Create(string id, string title, string kind, string target, string revertTitle, bool critical = true) =>
        string.IsNullOrWhiteSpace(revertTitle) ? throw new ArgumentException("되돌리기 방법이 없는 조치는 허용하지 않음", nameof(revertTitle))
                                               : new SecAction(id, title, kind, target, revertTitle, true, critical);
}

/// <summary>일지 한 줄.</summary>
public sealed record SecEvent(DateTime Utc, string By, string What);

/// <summary>징후 하나 — 규칙 id + 제목 + 확신도 + 근거.</summary>
public sealed record SecuritySignal(string RuleId, string Title, double Confidence, DateTime Utc, string Evidence);
