using System.Globalization;
using System.Text.RegularExpressions;

namespace DravoRia.Platform;

/// <summary>
/// 네트워크 설정을 읽는 규칙 — 프록시 설정 글자, hosts 파일 줄, 시간 서버 설정 값, SNTP 응답, 랜 어댑터 이름.
/// 값만 다루고 PC 에는 닿지 않는다.
/// </summary>
public static class NetRules
{
    /// <summary>프록시 설정 글자에서 첫 주소. 포트가 없으면 80.</summary>
    public static (string Host, int Port)? ProxyEndpoint(string server)
    {
        var first = server.Split(';').Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0);
        if (first is null) return null;
        var eq = first.IndexOf('=');
        if (eq >= 0) first = first[(eq + 1)..];
        first = Regex.Replace(first, "^[a-z]+://", "", RegexOptions.IgnoreCase).TrimEnd('/');
        var colon = first.LastIndexOf(':');
        if (colon > 0 && int.TryParse(first[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536)
            return (first[..colon], port);
        return first.Length > 0 && !first.Contains(':') ? (first, 80) : null;
    }

    /// <summary>hosts 의 (주소, 이름) — 주석·빈 줄과 기본 localhost 항목은 뺀다.</summary>
    public static List<(string Address, string Host)> HostsEntries(IEnumerable<string> lines)
    {
        var list = new List<(string, string)>();
        foreach (var raw in lines)
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;
            foreach (var host in parts.Skip(1))
                if (!host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                    list.Add((parts[0], host.ToLowerInvariant()));
        }
        return list;
    }

    /// <summary>업데이트·보안·포털·금융 주소 — hosts 가 이 주소를 다른 곳으로 돌리면 의심한다.</summary>
    private static readonly string[] Sensitive =
    [
        "microsoft.com", "windowsupdate.com", "windows.com", "msftconnecttest.com", "live.com", "office.com", "microsoftonline.com",
        "bing.com", "google.com", "gstatic.com", "googleapis.com", "naver.com", "daum.net", "kakao.com", "nate.com",
        "ahnlab.com", "estsoft.com", "alyac.co.kr", "avast.com", "avg.com", "kaspersky.com", "norton.com", "mcafee.com",
        "eset.com", "bitdefender.com", "trendmicro.com", "malwarebytes.com", "hauri.co.kr", "virustotal.com",
        "kbstar.com", "shinhan.com", "wooribank.com", "hanabank.com", "ibk.co.kr", "nonghyup.com", "kakaobank.com",
        "gov.kr", "go.kr", "nts.go.kr",
    ];

    /// <summary>이름이 민감한 주소이거나 그 하위 주소인가.</summary>
    public static bool SuspiciousHost(string host) =>
        Sensitive.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

    /// <summary>NtpServer 값 ("time.windows.com,0x9 pool.ntp.org,0x8") 의 서버 이름들.</summary>
    public static List<string> NtpServers(string? value) =>
        (value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split(',')[0].Trim()).Where(x => x.Length > 0).ToList();

    /// <summary>
    /// SNTP 응답으로 시계 차이(초) — ((T2−T1) + (T3−T4)) / 2. T1 보낸 시각·T4 받은 시각(이 PC, UTC),
    /// T2 서버가 받은 시각(32바이트 위치)·T3 서버가 보낸 시각(40바이트 위치). 서버 응답이 아니거나(모드 4·5 아님)
    /// 계층이 0(서버가 거절)이면 null.
    /// </summary>
    public static double? SntpOffset(byte[] packet, DateTime t1, DateTime t4)
    {
        if (packet.Length < 48 || (packet[0] & 0x7) is not (4 or 5) || packet[1] == 0) return null;
        var t2 = NtpTime(packet, 32);
        var t3 = NtpTime(packet, 40);
        return ((t2 - t1).TotalSeconds + (t3 - t4).TotalSeconds) / 2;
    }

    /// <summary>NTP 타임스탬프(1900 년부터의 초 32비트 + 소수 32비트, 빅 엔디언). 맨 위 비트가 0 이면 2036 년 이후(다음 주기).</summary>
    private static DateTime NtpTime(byte[] b, int at)
    {
        ulong sec = (ulong)b[at] << 24 | (ulong)b[at + 1] << 16 | (ulong)b[at + 2] << 8 | b[at + 3];
        ulong frac = (ulong)b[at + 4] << 24 | (ulong)b[at + 5] << 16 | (ulong)b[at + 6] << 8 | b[at + 7];
        var epoch = (sec & 0x80000000UL) != 0
            ? new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)
            : new DateTime(2036, 2, 7, 6, 28, 16, DateTimeKind.Utc);
        return epoch.AddTicks((long)(sec * TimeSpan.TicksPerSecond + frac * TimeSpan.TicksPerSecond / 0x100000000UL));
    }

    private static readonly Regex Gigabit = new(@"gigabit|\bgbe\b|\b(2\.5|5|10)\s?g|\b1000\b|ethernet connection|killer e\d|\bi2[12]\d|\be3\d00|family controller",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// 어댑터 이름으로 본 기가비트 지원 — Windows 는 협상된 속도만 알려 주므로 이름으로 가른다
    /// ("Gigabit", "GbE", "2.5G", Intel "Ethernet Connection"·I2xx, Realtek "Family Controller", Killer E2xxx 등).
    /// </summary>
    public static bool GigabitCapable(string description) => Gigabit.IsMatch(description);
}
