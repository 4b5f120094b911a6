namespace Zennerix.Core.Licensing;

/// <summary>사무실이 내려받는 답(지금 요청의 상태 + 완료 시 답파일). 열쇠(받아 가기 열쇠)를 대야만 내줍니다.</summary>
public sealed record LicenseAnswer(
    string Id,
    // 대기 | 완료 | 보류 | 무시.
    string Status,
    string Result,
    // 완료일 때 답파일 문장 전체. 그 외에는 비어 있습니다.
    string Code);
