using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zennerix.Core.Licensing;

/// <summary>갱신을 요청할 때 보내는 내용(유지보수 현황 + 익명 통계).</summary>
public sealed record RenewalReport(
    int Version,
    string InstallId,
    string Nonce,
    DateTime CreatedAt,
    string AgentVersion,
    string Windows,
    DateTime From,
    DateTime To,
    DateOnly CurrentUntil,
    List<TypeStat> Types,
    List<Incidents.FixStat> Fixes,
    bool Stats = true);

/// <summary>서버의 갱신 응답(새 만료일).</summary>
public sealed record RenewalGrant(int Version, string InstallId, string Nonce, DateOnly Until, DateTime Issued);

/// <summary>무료판 상태(설치 ID·코드·갱신 요청 진행 상태).</summary>
public sealed class FreeState
{
    /// <summary>
    /// RenewalGrant carries an InstallId and a Nonce, which a grant can be compared against
    /// alongside PendingNonce.
    /// </summary>
    public string InstallId { get; set; } = "";                 // 이 PC 고유 ID(갱신을 요청할 때 보냄)
    public DateOnly FirstStart { get; set; }                   // 첫 실행 날짜
    public string Code { get; set; } = "";                     // 설치 코드
    public List<string> History { get; set; } = [];           // 지금까지 사용했던 코드들
    public string PendingNonce { get; set; } = "";            // 전송한 갱신 요청의 NONCE(응답 대조용)
    public DateTime? PendingCreated { get; set; }             // 그 요청을 보낸 시각
    public DateTime? LastSent { get; set; }                    // 마지막 전송 시각
    /// <summary>
    /// RenewalReport.Stats defaults to true, so this consent reaches a report only when it is
    /// passed in explicitly.
    /// </summary>
    public bool ShareStats { get; set; }                      // 익명 통계 공유 동의
    public string RequestId { get; set; } = "";               // 웹 요청 ID
    public string RequestTicket { get; set; } = "";           // 상태 조회용 티켓
    public string RequestNonce { get; set; } = "";           // 웹 요청용 응답 대조키(자동 갱신의 PendingNonce와 별개)
    public DateTime? RequestAt { get; set; }                 // 웹 요청을 보낸 시각
}

/// <summary>무료판 사용 상태 계산 결과(만료 여부·남은 일수·끝나는 날짜).</summary>
public sealed record FreeStatus(bool Active, DateOnly Until, int DaysLeft, bool RenewSoon, string? Problem)
{
    /// <summary>
    /// Neither message includes Problem, so callers must show it separately. The renewal suffix
    /// appears only when Active and RenewSoon are both true; with DaysLeft 3 the text reads "(3일
    /// 남음)".
    /// </summary>
    public string Text => Active
        ? $"무료판 사용 기한 {Until:yyyy-MM-dd} ({DaysLeft}일 남음){(RenewSoon ? " — 갱신할 때가 됐습니다" : "")}"
        : $"무료판 사용 기간이 {Until:yyyy-MM-dd}에 끝났습니다. 점검·안내·감시 알림은 계속 쓸 수 있고, 수정·백업·자동 복구는 갱신 뒤 다시 쓸 수 있습니다.";
}
