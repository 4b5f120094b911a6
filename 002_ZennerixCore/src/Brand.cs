/*
 * Holds fixed brand strings and maps a server URL to a connection label: blank means personal use,
 * the cloud domain means cloud, and anything else means company server.
 */
namespace Zennerix.Core;

/// <summary>
/// Zennerix 브랜딩 — 회사/그룹/카피라이트.
/// </summary>
public static class Brand
{
    public const string Company = "LORMEVAN Labs";
    public const string CompanyKo = "elvilix";
    public const string Group = "RENROVEX";
    public const string Copyright = "© 2026 LORMEVAN Labs";
    public const string Line = "Zennerix by LORMEVAN Labs";
    public const string PcName = "Zennerix PC";
    public const string ConsoleName = "Zennerix 콘솔";
    public const string AppName = "Zennerix 앱";
    public static string PcConnection(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
            return "개인용 (무료)";
        // A relative or unparsable URL leaves the host empty, so it gets the company-server label.
        var host = Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : "";
        // The dot before the suffix means only true subdomains match, not hosts that just end in
        // the same letters.
        return host == "welritix.cloud" || host.EndsWith(".welritix.cloud", StringComparison.Ordinal)
            ? "클라우드 연결"
            : "회사 서버 연결";
    }
}
