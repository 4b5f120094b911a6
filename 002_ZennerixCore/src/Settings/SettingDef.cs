namespace Zennerix.Core.Settings;

/// <summary>한 프로그램(또는 시스템)의 설정 항목 정의.</summary>
public sealed record SettingDef(
    string Id,                 // 안정적 식별자.
    string Group,              // 어떤 단원에 속하는 항목인지
    string Title,              // 어르신이 이해하는 말
    SettingKind Kind,
    string[]? Choices = null,  // Kind == Choice 일 때 고를 수 있는 이름들
    string Note = "");         // 무엇을 뜻하고 언제 바꾸는지 (쉬운 말)
