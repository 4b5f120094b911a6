namespace Zennerix.Core.Licensing;

/// <summary>발급 요청으로 보내는 본문(<see cref="LicenseRequestCodec.EncodeIssue"/> 로 부호화).</summary>
public sealed record LicenseIssueAsk(
    int Version,
    // 대기 저장소의 요청 번호(없으면 비움).
    string RequestId,
    string Customer,
    string Contact,
    int Devices,
    int Months,
    // 원사본이 있으면 그 번호와, 그 만료일.
    string CurrentId,
    System.DateOnly CurrentExpires);
