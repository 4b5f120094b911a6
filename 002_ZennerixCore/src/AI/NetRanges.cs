namespace Zennerix.Core.AI;

using System.Net;
using System.Net.Sockets;

/// <summary>네트워크 격리 중 서버 한 대만 통신 가능하게 하는 방화벽 원격 주소 범위 문자열.
/// 서버 주소를 뺀 나머지 주소 범위를 콤마로 잇는다.</summary>
public static class NetRanges
{
    public const string AllV6 = "::-ffff:ffff:ffff:ffff:ffff:ffff:ffff:ffff";

    /// <summary>serverIp 를 제외한 IPv4·IPv6 범위 문자열. null/빈 값이면 전부 차단("any").
    /// serverIp 가 IPv4 주소가 아니면 예외.</summary>
    public static string BlockAllExcept(string? serverIp)
    {
        if (string.IsNullOrWhiteSpace(serverIp)) return "any";
        if (!IPAddress.TryParse(serverIp, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("격리 예외 서버 주소는 IPv4 하나여야 함", nameof(serverIp));

        var b = ip.GetAddressBytes();
        uint n = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
        string S(uint x) => $"{x >> 24}.{(x >> 16) & 255}.{(x >> 8) & 255}.{x & 255}";

        var parts = new List<string>();
        if (n > 0)          parts.Add("0.0.0.0-" + S(n - 1));
        if (n < uint.MaxValue) parts.Add(S(n + 1) + "-255.255.255.255");
        parts.Add(AllV6);   // IPv6 는 전부
        return string.Join(",", parts);
    }
}
