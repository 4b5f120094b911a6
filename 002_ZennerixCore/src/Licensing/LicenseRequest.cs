namespace Zennerix.Core.Licensing;

/// <summary>저장소에 보관되는 요청 1건. 받아 간 뒤에도 기록이 남습니다.</summary>
public sealed class LicenseRequest
{
    /// <summary>접수 번호("Q-yyyyMMdd-XXXXXX"). 답을 받아 가기 위한 열쇠는 원본이 아닌 <see cref="TicketHash"/> 만 남습니다.</summary>
    public string Id { get; set; } = "";

    public string Kind { get; set; } = "";
    public DateTime Created { get; set; }

    // 요청한 곳(무료판: "I-..." / 서버: "S-...").
    public string Who { get; set; } = "";
    /// <summary>
    /// Stored trimmed, but the MaxCompany-style length limits were checked on the untrimmed text.
    /// </summary>
    public string Company { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Message { get; set; } = "";

    // 갱신 요청이면 지금 라이선스 ID.
    public string Current { get; set; } = "";

    /// <summary>
    /// Problem accepts 0 to 10,000 devices and 0 to 60 months, so zero passes validation.
    /// </summary>
    public int WantDevices { get; set; }
    public int WantMonths { get; set; }

    /// <summary>받아 가기 열쇠(<see cref="LicenseAsk.Ticket"/>)의 해시(<see cref="LicenseRequestCodec.Hash"/>). 원본은 요청을 보낸 곳에만 있습니다.</summary>
    public string TicketHash { get; set; } = "";

    /// <summary>갱신 보고서(<see cref="LicenseAsk.Payload"/>) — 무료 갱신 전용.</summary>
    public string Payload { get; set; } = "";

    /// <summary>대기 | 완료 | 보류 | 무시.</summary>
    public string Status { get; set; } = "대기";

    /// <summary>완료/보류일 때 요청한 곳에 되돌려 보낼 글.</summary>
    public string Result { get; set; } = "";

    /// <summary>완료일 때 답파일로 만든 라이선스 코드.</summary>
    public string Code { get; set; } = "";

    /// <summary>완료일 때 운영자가 적어 둔 서명 메모.</summary>
    public string SignNote { get; set; } = "";

    /// <summary>
    /// Once a non-pending record's HandledAt is more than KeepDays old, Add removes it; while this
    /// stays null the record is never pruned.
    /// </summary>
    public DateTime? HandledAt { get; set; }

    /// <summary>처리된 답을 처음 내준 시각.</summary>
    public DateTime? Delivered { get; set; }

    public DateTime? ApprovedAt { get; set; }
    public int ApprovedDevices { get; set; }
    public int ApprovedMonths { get; set; }
}
