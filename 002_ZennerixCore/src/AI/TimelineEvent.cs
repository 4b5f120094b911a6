namespace Zennerix.Core.AI;

/// <summary>장애 한 단계 — 응답 예시 A처럼 "10:11 로그인 → 10:13 악성코드 차단 → 10:30 재부팅"을 시간순으로 보여줍니다.</summary>
public sealed record TimelineEvent(DateTime Utc, string Kind, string Text, string Source,
    string? Ip = null, string? Url = null, string? Account = null, string? Image = null,
    string? Parent = null);

/// <summary>원인 관찰 한 건 — 응답 예시 B처럼 "행위 1,204건 · 통신 출발지 2,981건(외 1건) · Base64 30건"의 근거와 함께 보여줍니다.</summary>
public sealed record OriginFinding(string Kind, string Summary, string Basis);
