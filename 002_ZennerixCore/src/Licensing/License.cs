using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zennerix.Core.Remote;

namespace Zennerix.Core.Licensing;

/// <summary>라이선스 상태 요약 — 화면·알림에 쓸 한국어 문구(Korean)를 함께 만든다.</summary>
public sealed record LicenseStatus(
    LicenseMode Mode,
    string Customer,    // 정식 라이선스의 고객 이름. 라이선스 없이 체험·무료일 땐 ""
    int MaxDevices,     // 정식=약정 대수, 체험=체험 대수, 무료=무료 대수
    DateOnly Until,     // 정식=라이선스 만료, 체험=체험 만료, 무료=DateOnly.MaxValue(기한 없음)
    int DaysLeft,       // 남은 일수(0 이상) — 무료·만료·체험 종료는 0
    string? Problem = null)
{
    /// <summary>조치가 열리는 상태인가(Licensed·Free·Trial) — TrialEnded·Expired·Revoked는 조치가 잠긴다.</summary>
    public bool Active => Mode is LicenseMode.Licensed or LicenseMode.Free or LicenseMode.Trial;

    /// <summary>
    /// The default arm covers Expired, showing the customer and expiry date from the expired
    /// license.
    /// </summary>
    public string Korean => Mode switch
    {
        LicenseMode.Trial => $"체험판 (PC {MaxDevices}대까지, {Until:yyyy-MM-dd}까지, {DaysLeft}일 남음)",
        LicenseMode.Licensed => $"정식 라이선스 · {Customer} · PC {MaxDevices}대 · {Until:yyyy-MM-dd}까지 ({DaysLeft}일 남음)",
        LicenseMode.TrialEnded => $"체험 기간 끝남 ({Until:yyyy-MM-dd}) — 등록된 PC 보기·알림은 계속, 새 PC 등록·원격 조치는 정식 이용 필요",
        LicenseMode.Free => $"개인 무료 (PC {MaxDevices}대까지, 기한 없음)",
        LicenseMode.Revoked => $"라이선스 폐기됨 · {Customer} (공급자가 폐기 목록에 올림)",
        _ => $"라이선스 만료 · {Customer} ({Until:yyyy-MM-dd})",
    };
}

/// <summary>라이선스 파일 = <c>MTRL1.</c> + base64url(라이선스 내용 JSON) + "." + base64url(서명) + "." + 서명키 지문(64 hex).
/// 서명한 내용 바이트를 본문에 그대로 담아 재직렬화 문제가 없다.</summary>
public static class LicenseCodec
{
    public const string Prefix = "MTRL1.";
    public const int TrialDevices = 3;
    public const int TrialDays = 30;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static byte[] Bytes(LicenseInfo l) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(l, Json));

    /// <summary>서명한 뒤 전체 문자열을 만든다. 뒤에 서명키 지문을 붙여
    /// 검증 측이 지문으로 맞는 공개키를 찾게 한다.</summary>
    public static string Encode(LicenseInfo l, IActionSigner signer)
    {
        var bytes = Bytes(l);
        return Prefix + ActionSigning.B64Url(bytes) + "." + ActionSigning.B64Url(signer.Sign(bytes)) + "." + ActionSigning.Fingerprint(signer.PublicKey);
    }

    /// <summary>발급 id — 일자 붙임(L-20260526-AB12CD).</summary>
    public static string NewId(DateTime now) => $"L-{now:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(3))}";

    /// <summary>파일 글자 → 내용(서명이 지문으로 고른 발급자 공개키로 맞아야 한다).</summary>
    public static Parsed Verify(string? text, IEnumerable<byte[]> vendorKeys)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
            return new(null, "라이선스 형식이 아닙니다 (MTRL1.로 시작해야 함)");
        var parts = text[Prefix.Length..].Split('.');
        // Base64url never contains '.', so a valid string splits into exactly three parts. The
        // fingerprint must be exactly 64 hex characters before anything is decoded.
        if (parts.Length != 3 || parts[2].Length != 64 || !parts[2].All(Uri.IsHexDigit))
            return new(null, "라이선스 글자가 잘렸거나 바뀌었습니다");

        byte[] body, sig;
        try { body = ActionSigning.FromB64Url(parts[0]); sig = ActionSigning.FromB64Url(parts[1]); }
        catch (FormatException) { return new(null, "라이선스 글자가 잘렸거나 바뀌었습니다"); }

        // 지문 꼬리로 검증할 발급자 공개키를 고른다.
        var fp = parts[2].ToLowerInvariant();
        // The fingerprint only chooses which vendor key to try. Acceptance rests on the signature
        // check that follows, and an unknown fingerprint is refused outright.
        var vendor = vendorKeys.FirstOrDefault(k => ActionSigning.Fingerprint(k) == fp);
        if (vendor == null)
            return new(null, "이 서버가 모르는 발급자의 라이선스입니다 (서버 버전이 오래됐거나 위조)");
        if (!ActionSigning.Verify(vendor, body, sig))
            return new(null, "서명이 맞지 않습니다 (내용이 바뀌었거나 위조)");

        LicenseInfo? info;
        // The JSON is parsed only after the signature matches, so unsigned bytes never reach the
        // deserializer.
        try { info = JsonSerializer.Deserialize<LicenseInfo>(body, Json); }
        catch (JsonException) { return new(null, "라이선스 내용을 읽지 못했습니다"); }
        if (info is null || info.Version != 1) return new(null, "지원하지 않는 라이선스 버전입니다");
        if (string.IsNullOrWhiteSpace(info.Customer) || info.Customer.Length > MaxCustomerLength)
            return new(null, "고객 이름이 잘못됐습니다");
        // Accepted device counts run from 1 to 100000.
        if (info.MaxDevices is < 1 or > 100000) return new(null, "PC 수가 잘못됐습니다");
        // Expires equal to Issued is allowed, giving a license valid for that single day.
        if (info.Expires < info.Issued) return new(null, "기한이 잘못됐습니다");
        return new(info, null);
    }

    /// <summary>고객 이름 최대 길이.</summary>
    public const int MaxCustomerLength = 60;

    public sealed record Parsed(LicenseInfo? Info, string? Error);

    /// <summary>현재 파일 상태·오늘 → 화면에 보일 상태.</summary>
    public static LicenseStatus Status(LicenseInfo? l, DateOnly serverStarted, DateOnly today)
        => Status(l, serverStarted, today, TrialTerms.Default);

    /// <summary>t = 체험·무료 조건(체험 일수·대수, 체험·라이선스가 끝난 뒤의 무료 대수).</summary>
    public static LicenseStatus Status(LicenseInfo? l, DateOnly serverStarted, DateOnly today, TrialTerms t)
    {
        if (l is null)
        {
            // 체험(서버 첫 가동에서 t.Days 일): 이용 대수=체험 대수, 기한=체험 만료.
            // 지난 뒤 — t.FreeDevices>0이면 무료(Free)로 계속, 0이면 체험 종료(TrialEnded).
            var tEnd = serverStarted.AddDays(t.Days);
            // With Days 30, tDays is 30 on the start day and 0 on the thirtieth day after it,
            // which is still Trial. The next day it goes negative and the mode switches.
            var tDays = tEnd.DayNumber - today.DayNumber;
            if (tDays >= 0) return new(LicenseMode.Trial, "", t.Devices, tEnd, tDays);
            return t.FreeDevices > 0
                ? new(LicenseMode.Free, "", t.FreeDevices, DateOnly.MaxValue, 0)
                : new(LicenseMode.TrialEnded, "", t.Devices, tEnd, 0);
        }
        // Licensed includes the expiry day itself (days 0); from the following day the license is
        // past its term.
        var days = l.Expires.DayNumber - today.DayNumber;
        if (days >= 0) return new(LicenseMode.Licensed, l.Customer, l.MaxDevices, l.Expires, days);
        // 기한이 지나면 — 무료 대수가 있으면 무료로 계속, 없으면 만료.
        return t.FreeDevices > 0
            ? new(LicenseMode.Free, l.Customer, t.FreeDevices, DateOnly.MaxValue, 0)
            // 만료: 원격 조치(CanAct)·새 PC 등록(CanEnroll)은 막힌다.
            : new(LicenseMode.Expired, l.Customer, l.MaxDevices, l.Expires, 0);
    }

    /// <summary>원격 조치(명령 큐잉)가 이 상태에서 가능한가 — 불가면 막는 한국어 이유, 가능하면 null.</summary>
    /// <param name="s">서버 상태(Status()의 결과)</param>
    /// <param name="activeDevices">등록된 PC 대수 — 허용 대수를 넘으면 조치를 멈춘다.</param>
    public static string? CanAct(LicenseStatus s, int activeDevices)
    {
        if (!s.Active)
            return "라이선스(또는 체험 기간)가 끝나 원격 조치를 만들 수 없습니다. 라이선스를 등록·갱신하세요.";
        // This uses ">" so exactly MaxDevices devices still allows actions. With MaxDevices 3 and
        // 3 devices, actions run but enrolment is refused.
        if (activeDevices > s.MaxDevices)
            return $"등록된 PC({activeDevices}대)가 지금 허용 대수({s.MaxDevices}대)보다 많아 원격 조치를 멈췄습니다. 쓰지 않는 PC 를 폐기해 {s.MaxDevices}대 이하로 줄이거나, 유료 라이선스를 등록하세요 (보기·알림은 계속됩니다).";
        return null;
    }

    /// <summary>PC 등록(이용 시작)이 이 상태에서 가능한가 — 불가면 막는 한국어 이유, 가능하면 null.</summary>
    public static string? CanEnroll(LicenseStatus s, int activeDevices)
    {
        // Free counts as Active here, so only TrialEnded, Expired and Revoked reach this switch;
        // the default arm covers Expired.
        if (!s.Active)
            return s.Mode switch
            {
                LicenseMode.TrialEnded => "체험 기간이 끝나 새 PC를 등록할 수 없습니다. 서버 관리판 라이선스를 등록하세요 (이미 등록된 PC의 감시는 계속됩니다).",
                LicenseMode.Revoked => "이 라이선스는 폐기됐습니다. 공급자에게 새 라이선스를 받으세요 (이미 등록된 PC의 감시는 계속됩니다).",
                _ => "라이선스가 만료돼 새 PC를 등록할 수 없습니다. 라이선스를 갱신하세요 (이미 등록된 PC의 감시는 계속됩니다).",
            };
        // This uses ">=" because enrolling one more device would exceed the limit. With MaxDevices
        // 3, a fourth enrolment is refused.
        if (activeDevices >= s.MaxDevices)
            return $"라이선스 PC 수({s.MaxDevices}대)를 모두 썼습니다. 쓰지 않는 PC를 폐기하거나 PC 수를 늘린 라이선스를 등록하세요.";
        return null;
    }
}

/// <summary>체험·무료 조건: 체험 일수, 체험 대수, 체험·라이선스가 끝난 뒤의 무료 대수.</summary>
public sealed record TrialTerms(int Days, int Devices, int FreeDevices)
{
    /// <summary>허용 범위로 다듬는다(잘못된 값이 들어와도 안전): 일 0~3650, 대수 1~1000, 무료 대수 0~1000.</summary>
    public TrialTerms Clamp() => new(
        Math.Clamp(Days, 0, 3650),
        Math.Clamp(Devices, 1, 1000),
        Math.Clamp(FreeDevices, 0, 1000));

    /// <summary>
    /// These equal TrialDays and TrialDevices. FreeDevices 0 means that once the trial passes
    /// without a license, the mode is TrialEnded rather than Free.
    /// </summary>
    public static readonly TrialTerms Default = new(30, 3, 0);
}
