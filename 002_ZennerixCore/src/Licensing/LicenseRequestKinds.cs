namespace Zennerix.Core.Licensing;

// 신청서(LicenseRequest)의 종류.
public static class LicenseRequestKinds
{
    public const string Free = "free";
    public const string Cloud = "cloud";

    // 사내 설치형 서버 기기.
    public const string Server = "server";

    /// <summary>
    /// An unknown kind is shown as its raw string instead of being rejected.
    /// </summary>
    public static string Korean(string k) => k switch
    {
        Free => "개인 무료판 PC",
        Cloud => "클라우드 콘솔",
        Server => "사내 설치형 서버",
        _ => k,
    };
}
