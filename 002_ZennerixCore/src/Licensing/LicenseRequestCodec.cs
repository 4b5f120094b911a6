using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zennerix.Core.Remote;

namespace Zennerix.Core.Licensing;

/// <summary>
/// 사무실 ⇄ 라이선스 요청 경로를 잇는 부품 — 요청 본문 검사, 저장소 요청 만들기, 발급 요청 부호화.
/// </summary>
public static class LicenseRequestCodec
{
    /// <summary>발급 요청 원본 앞에 붙는 표식.</summary>
    public const string IssuePrefix = "MTLQ1.";

    public const int MaxCompany = 60;
    public const int MaxContact = 100;
    public const int MaxMessage = 1_000;
    public const int MaxCurrent = 300;

    /// <summary>갱신 보고서 원문 상한.</summary>
    public const int MaxPayload = 128 * 1024;

    /// <summary>받아 가기 열쇠 새로 만들기(32자 16진).</summary>
    public static string NewTicket() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>열쇠의 보관용 해시(원본을 남기지 않고도 답파일을 찾아 주는 거름쇠).</summary>
    public static string Hash(string ticket)
    {
        // Trimming before hashing lets a ticket copied with stray spaces still match. ToRequest
        // and Answer both hash through here, so changing this breaks every stored TicketHash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ticket.Trim())));
    }

    /// <summary>접수 번호 새로 만들기("Q-yyyyMMdd-XXXXXX").</summary>
    public static string NewId(DateTime now)
        => $"Q-{now:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}";

    /// <summary>요청 본문이 형식에 맞으면 null, 아니면 가까운 문장.</summary>
    public static string? Problem(LicenseAsk a)
    {
        if (a.Version != 1) return "지원하지 않는 요청 버전입니다";
        if (a.Kind is not ("free" or "cloud" or "server")) return "요청 종류가 잘못됐습니다";
        if (a.Who.Length is > 40 or 0) return "요청한 곳 번호가 잘못됐습니다";
        if (a.Kind == "free" && !a.Who.StartsWith("I-", StringComparison.Ordinal))
            return "무료판 설치 ID 가 잘못됐습니다";
        if (a.Kind == "server" && !a.Who.StartsWith("S-", StringComparison.Ordinal))
            return "서버 ID 가 잘못됐습니다";
        if (a.Kind == "server" && a.Company.Trim().Length == 0)
            return "라이선스에 넣을 회사 이름을 적어 주세요";
        if (a.Company.Length > MaxCompany || a.Contact.Length > MaxContact
            || a.Message.Length > MaxMessage || a.Current.Length > MaxCurrent)
            return "글이 너무 깁니다";
        if (a.Payload.Length > MaxPayload)
            return "요청이 너무 큽니다";
        if (a.WantDevices is < 0 or > 10_000 || a.WantMonths is < 0 or > 60)
            return "PC 대수·기간 값이 잘못됐습니다";
        // Length is measured on the raw text, before Hash trims it. NewTicket yields 32
        // characters.
        if (a.Ticket.Length is < 16 or > 64)
            return "받아 가기 열쇠가 잘못됐습니다";

        // 무료 갱신이면 보고서를 풀어 설치 ID 일치를 확인합니다.
        if (a.Kind == "free")
        {
            var (r, why) = FreeRenewal.ParseRequest(a.Payload);
            if (r is null) return why;
            // Exact ordinal match against the untrimmed Who.
            if (r.InstallId != a.Who) return "설치 ID 가 요청 내용과 다릅니다";
        }
        return null;
    }

    /// <summary>검증된 본문으로 저장소 요청을 만듭니다(접수 번호·열쇠 해시 채움).</summary>
    public static LicenseRequest ToRequest(LicenseAsk a, DateTime now) => new()
    {
        Id = NewId(now), Kind = a.Kind, Created = now,
        Who = a.Who.Trim(), Company = a.Company.Trim(), Contact = a.Contact.Trim(), Message = a.Message.Trim(),
        Current = a.Current.Trim(), WantDevices = a.WantDevices, WantMonths = a.WantMonths,
        TicketHash = Hash(a.Ticket),
        Payload = a.Payload.Trim(),
    };
    /// <summary>발급 요청 원본(Base64url JSON) — 앞에 <see cref="IssuePrefix"/> 를 붙입니다.</summary>
    public static string EncodeIssue(LicenseIssueAsk q)
        => IssuePrefix + ActionSigning.B64Url(JsonSerializer.SerializeToUtf8Bytes(q, Json));

    /// <summary>발급 요청 원본(<see cref="EncodeIssue"/>)을 되읽는다. 읽으면 문제는 "", 못 읽으면 요청 없이 그 이유.</summary>
    public static (LicenseIssueAsk? Ask, string Problem) ParseIssue(string? code)
    {
        var text = code?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(IssuePrefix, StringComparison.Ordinal))
            return (null, "발급 요청 형식이 아닙니다 (" + IssuePrefix + "로 시작해야 함)");
        LicenseIssueAsk? q;
        try { q = JsonSerializer.Deserialize<LicenseIssueAsk>(ActionSigning.FromB64Url(text[IssuePrefix.Length..]), Json); }
        catch (Exception ex) when (ex is FormatException or JsonException) { return (null, "발급 요청이 잘렸거나 바뀌었습니다"); }
        if (q is null || q.Version != 1) return (null, "지원하지 않는 요청 버전입니다");
        return (q, "");
    }

    /// <summary>발급될 만료일 — 원사본이 오늘 이후까지 남았으면 그 만료일에서, 아니면 어제부터 개월 수를 더합니다.</summary>
    public static DateOnly IssueExpires(LicenseIssueAsk q, DateOnly today)
    {
        // An expiry equal to today still counts as running and extends from itself. Otherwise the
        // months are counted from yesterday. AddMonths clamps the day, so a base on the 31st plus
        // one month lands on the last day of a 30-day month.
        var baseDate = q.CurrentExpires >= today ? q.CurrentExpires : today.AddDays(-1);
        return baseDate.AddMonths(q.Months);
    }

    /// <summary>
    /// Web defaults give camelCase property names in the encoded issue JSON.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
