namespace Zennerix.Core.Licensing;

/// <summary>사무실에서 보내는 라이선스 요청 본문입니다.</summary>
public sealed record LicenseAsk(
    int Version,
    // "free" | "cloud" | "server".
    string Kind,
    // 무료판: 설치 ID("I-"로 시작), 서버: 서버 ID("S-"로 시작).
    string Who,
    string Company,
    string Contact,
    string Message,
    // 클라우드/서버의 지금 라이선스 ID(갱신일 때).
    string Current,
    int WantDevices,
    int WantMonths,
    // 답을 받아 가기 위해 만든 무작위 열쇠(원본). 저장소에는 해시(Hash)만 남깁니다.
    string Ticket,
    // 갱신 보고서 원문(무료 갱신 전용).
    string Payload = "");
