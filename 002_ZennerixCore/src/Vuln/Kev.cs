using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zennerix.Core.Vuln;

/// <summary>CISA KEV 카탈로그(이름 후보 매칭). 받은 JSON을 읽기만 한다 — 추가 네트워크 0.
/// KEV는 CVE나 제품명만 주므로 설치된 제품을 이름 토큰으로 맞춘 "후보"다(확정 아님, 문구로 명시).</summary>
public static class Kev
{
    /// <summary>
    /// Read-only source of the feed; Parse below takes JSON text already downloaded.
    /// </summary>
    public const string FeedUrl = "https://www.cisa.gov/sites/default/files/feeds/known_exploited_vulnerabilities.json";
    public const string Note = "이름으로 맞춘 후보입니다. 설치된 버전이 이미 고쳐진 버전일 수 있으니 제조사 공지로 확인하세요 (CISA KEV 기준).";

    static readonly JsonSerializerOptions Opt = new() { PropertyNameCaseInsensitive = true };

    public static KevCatalog? Parse(string json)
    {
        try
        {
            var c = JsonSerializer.Deserialize<KevCatalog>(json, Opt);
            // A document without Items is treated like malformed JSON, so callers check only for
            // null.
            return c is { Items: not null } ? c : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Example: "Adobe Acrobat® Reader (64-bit)" becomes "adobe acrobat reader 64 bit".
    /// </summary>
    public static string Norm(string s) =>
        Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9가-힣]+", " ").Trim();

    // 윈도우 자체(OS)는 "이 소프트웨어 후보" 라벨이 부정확함. Product가 단독 'windows'/'win32k'(OS 자체)이거나
    // 'windows '로 시작하고 Vendor가 Microsoft면 소프트웨어 후보에서 제외한다.
    private static bool Skip(KevEntry e)
    {
        var p = Norm(e.Product);
        return p is "windows" or "win32k"
            || (p.StartsWith("windows ", StringComparison.Ordinal) && Norm(e.Vendor) == "microsoft");
    }

    /// <summary>설치 SW 이름 ↔ KEV(product,vendor) 토큰 일치 → 이름별 매치, 최근 추가 우선.</summary>
    public static List<KevMatch> Match(KevCatalog cat, IEnumerable<SoftwareItem> software, int latest = 3)
    {
        // Products under four characters after Norm are dropped. Norm runs once per entry, not
        // once per installed program.
        var rows = cat.Items.Where(e => !Skip(e)).Select(e => (e, p: Norm(e.Product), v: Norm(e.Vendor))).Where(x => x.p.Length >= 4).ToList();
        var matches = new List<KevMatch>();
        // Names are compared case-insensitively and the first item of each name wins, so later
        // versions are not matched.
        foreach (var sw in software.DistinctBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Spaces on both sides make Contains match whole tokens: " office " is found in "
            // microsoft office 2016 " but not in " officejet pro ".
            var sn = " " + Norm(sw.Name) + " ";
            var pub = " " + Norm(sw.Publisher) + " ";
            var hits = rows.Where(x => sn.Contains(" " + x.p + " ")
                && (sn.Contains(" " + x.v + " ") || pub.Contains(" " + x.v + " ") || pub.Contains(x.v))).Select(x => x.e).ToList();
            if (hits.Count != 0)
                matches.Add(new KevMatch(sw.Name, sw.Version, hits.Count,
                    hits.Any(h => h.Ransomware.Equals("Known", StringComparison.OrdinalIgnoreCase)),
                    hits.OrderByDescending(h => h.DateAdded, StringComparer.Ordinal).Take(latest).ToList()));
        }
        // latest must be at least 1, because Latest[0] is read here. Ordinal order follows date
        // order only for fixed-width, year-first date strings.
        return matches.OrderByDescending(m => m.Ransomware).ThenByDescending(m => m.Latest[0].DateAdded, StringComparer.Ordinal).ToList();
    }

    /// <summary>MissingUpdate 요약 — 짧은 문구.</summary>
    public static string UpdatesShort(IReadOnlyList<MissingUpdate> u) =>
        u.Count == 0 ? "빠진 업데이트 없음"
            : $"빠진 업데이트 {u.Count}개 (보안 {u.Count(x => x.Security)} · 긴급/중요 {u.Count(x => x.Severity is "Critical" or "Important")})";
}

/// <summary>KEV 매치 1건 — 설치 소프트웨어 이름 후보(이름 기반 추정).</summary>
public sealed record KevMatch(string Software, string Version, int Count, bool Ransomware, List<KevEntry> Latest);
