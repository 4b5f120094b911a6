/*
 * Tests two network checks in NetRules. The first is the clock offset read from an SNTP reply,
 * which is built here by hand. The second is the parsing of hosts file lines and the check for
 * host names of update and security portals.
 */
using DravoRia.Platform;

namespace Zennerix.Tests;

public class CollectorTests
{
    /// <summary>NTP 타임스탬프: 1900-01-01 부터의 초와 소수, 빅 엔디언.</summary>
    private static void Put(byte[] p, int at, DateTime utc)
    {
        // Ticks since the NTP epoch are split into whole seconds and a fraction scaled to 2^32
        // units per second. Each is written as four big-endian bytes, the seconds at offset at and
        // the fraction four bytes later.
        var t = (utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks;
        var sec = (ulong)(t / TimeSpan.TicksPerSecond);
        var frac = (ulong)(t % TimeSpan.TicksPerSecond) * 0x100000000UL / TimeSpan.TicksPerSecond;
        for (var i = 0; i < 4; i++)
        {
            p[at + i] = (byte)(sec >> (24 - 8 * i));
            p[at + 4 + i] = (byte)(frac >> (24 - 8 * i));
        }
    }

    [Fact]
    public void Sntp_offset_is_the_mean_of_both_legs_and_a_refusal_gives_none()
    {
        var t1 = new DateTime(2026, 5, 1, 3, 0, 0, DateTimeKind.Utc);
        var t4 = t1.AddMilliseconds(200);
        var reply = new byte[48];
        reply[0] = 0x1C;                  // 버전 3 · 서버(4)
        reply[1] = 2;                     // 계층 2
        // 서버 시계가 PC 보다 125초 빠름: 받은 시각 = 보낸 시각 + 왕복 절반 + 125초.
        Put(reply, 32, t1.AddMilliseconds(100).AddSeconds(125));
        Put(reply, 40, t1.AddMilliseconds(100).AddSeconds(125));
        // Offsets 32 and 40 are the server's receive and transmit times. With the request at t1,
        // the reply at t4 200 ms later and both server times at t1 + 0.1 s + 125 s, the mean is
        // ((125.1) + (124.9)) / 2 = 125 s, checked to three decimals.
        Assert.Equal(125.0, NetRules.SntpOffset(reply, t1, t4)!.Value, 3);

        reply[1] = 0;                     // 계층 0 = 거절(kiss-o'-death)
        Assert.Null(NetRules.SntpOffset(reply, t1, t4));
    }

    [Fact]
    public void Hosts_entries_skip_comments_and_localhost_and_flag_only_update_security_portal_names()
    {
        var entries = NetRules.HostsEntries(new[]
        {
            "# 127.0.0.1 localhost",
            "127.0.0.1 localhost",
            "0.0.0.0 update.microsoft.com windowsupdate.com   # 업데이트 막기",
            "10.0.0.5 intranet.corp",
            "",
        });
        Assert.Equal(3, entries.Count);
        Assert.Equal(new[] { "update.microsoft.com", "windowsupdate.com" },
            entries.Where(e => NetRules.SuspiciousHost(e.Host)).Select(e => e.Host));
        // The check must match whole domain names, so a name that merely ends in the same letters
        // is not flagged.
        Assert.False(NetRules.SuspiciousHost("notmicrosoft.com"));
    }
}
