namespace Zennerix.Core.Licensing;

/// <summary>
/// 라이선스 파일 내용.
/// </summary>
/// <param name="Id">라이선스 ID(발급 번호).</param>
/// <param name="Customer">고객/회사명.</param>
/// <param name="MaxDevices">최대 설치(디바이스) 수.</param>
/// <param name="Issued">발급일.</param>
/// <param name="Expires">만료일.</param>
/// <param name="Version">license.json 스키마 버전(현재 1).</param>
public sealed record LicenseInfo(
    string Id,
    string Customer,
    int MaxDevices,
    DateOnly Issued,
    DateOnly Expires,
    int Version = 1
);
