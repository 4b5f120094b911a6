using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Zennerix.Core.AI;

/// <summary>
/// 보안 사건의 "들어온 길" 찾기와 증거 묶음. 사건 앞뒤 기록(원본 이벤트)을 탐지·조치와 함께 시간순으로 엮고,
/// 원격 접속 주소·내려받은 곳·문서에서 띄운 명령·Base64 명령처럼 유입 경로 후보를 근거 수와 함께 고른다.
/// 원본 이벤트(앱의 수집기가 채움)는 <see cref="TimelineEvent"/>로 받는다: Ip(원격 접속·통신 상대), Url(내려받은 곳),
/// Image·Parent(실행한 프로그램과 부모), Text(명령줄 등), Kind에 "실패"가 들어 있으면 실패한 로그온.
/// 증거 묶음은 폴더 하나에 파일과 SHA-256 목록(<see cref="Manifest"/>)을 남겨, 나중에 바뀌지 않았는지 검증한다.
/// </summary>
public static class IncidentOrigin
{
    /// <summary>첫 신호 전에 거슬러 보는 시간 — 들어온 길은 탐지보다 앞선다.</summary>
    public static readonly TimeSpan Before = TimeSpan.FromHours(24);
    /// <summary>마지막 신호 뒤로 보는 시간.</summary>
    public static readonly TimeSpan After = TimeSpan.FromHours(1);
    public const string Manifest = "증거목록_SHA256.txt";
    const string OriginFile = "origin.txt";

    static readonly string[] Openers = ["winword", "excel", "powerpnt", "outlook", "hwp", "acrord32", "chrome", "msedge", "firefox", "iexplore", "whale", "kakaotalk"];
    static readonly string[] Shells = ["powershell", "pwsh", "cmd", "wscript", "cscript", "mshta", "rundll32", "regsvr32", "certutil", "bitsadmin"];

    /// <summary>원본 기록을 읽을 시간 창(UTC): 첫 신호 24시간 전부터 마지막 신호 1시간 뒤까지. 신호가 있어야 한다.</summary>
    public static (DateTime from, DateTime to) Window(SecurityIncident i) =>
        (i.Signals.Min(s => s.Utc) - Before, i.Signals.Max(s => s.Utc) + After);

    /// <summary>창 안의 원본 기록 + 탐지 신호 + 조치 기록을 시간순으로 (같은 시각은 들어온 순서).</summary>
    public static List<TimelineEvent> Timeline(SecurityIncident i, IEnumerable<TimelineEvent> raw)
    {
        var (from, to) = Window(i);
        return raw.Where(e => e.Utc >= from && e.Utc <= to)
            .Concat(i.Signals.Select(s => new TimelineEvent(s.Utc, "탐지", $"{s.Title}: {s.Evidence}", "Zennerix " + s.RuleId)))
            .Concat(i.Log.Select(e => new TimelineEvent(e.Utc, "조치", $"{e.By}: {e.What}", "Zennerix")))
            .Distinct().OrderBy(e => e.Utc).ToList();
    }

    /// <summary>
    /// 들어온 길 후보 — 첫 탐지까지의 기록에서 고르고, 먼저 나타난 것부터. 후보마다 근거 건수를 단다.
    /// </summary>
    public static List<OriginFinding> Origins(SecurityIncident i, List<TimelineEvent> timeline)
    {
        var firstHit = i.Signals.Count == 0 ? DateTime.MaxValue : i.Signals.Min(s => s.Utc);
        var before = timeline.Where(e => e.Kind is not ("탐지" or "조치") && e.Utc <= firstHit).ToList();
        var found = new List<(DateTime At, OriginFinding F)>();

        foreach (var g in before.Where(e => !string.IsNullOrEmpty(e.Ip)).GroupBy(e => e.Ip!))
        {
            int failed = g.Count(e => e.Kind.Contains("실패"));
            var accounts = g.Select(e => e.Account).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
            found.Add((g.Min(e => e.Utc), new OriginFinding("원격 접속",
                $"{g.Key}{(accounts.Count > 0 ? " (계정 " + string.Join(", ", accounts.Take(3)) + ")" : "")}",
                $"기록 {g.Count():N0}건 · 실패 {failed:N0}건 · 처음 {g.Min(e => e.Utc).ToLocalTime():MM-dd HH:mm}")));
        }
        foreach (var g in before.Where(e => !string.IsNullOrEmpty(e.Url)).GroupBy(e => Host(e.Url!)))
            found.Add((g.Min(e => e.Utc), new OriginFinding("내려받기", g.Key,
                $"{g.Count():N0}건 · 처음 {g.Min(e => e.Utc).ToLocalTime():MM-dd HH:mm} · {g.First().Url}")));
        var spawned = before.Where(e => Is(e.Parent, Openers) && Is(e.Image, Shells)).ToList();
        foreach (var g in spawned.GroupBy(e => $"{Name(e.Parent)} → {Name(e.Image)}"))
            found.Add((g.Min(e => e.Utc), new OriginFinding("문서·메일·브라우저에서 실행", g.Key,
                $"{g.Count():N0}건 · 처음 {g.Min(e => e.Utc).ToLocalTime():MM-dd HH:mm} (프로그램 실행 기록 {before.Count(e => e.Image != null):N0}건 중)")));
        var b64 = before.Where(e => e.Text.IndexOf("-enc", StringComparison.OrdinalIgnoreCase) >= 0
                                 || e.Text.IndexOf("frombase64string", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        if (b64.Count > 0)
            found.Add((b64.Min(e => e.Utc), new OriginFinding("Base64 명령", Clip(b64[0].Text, 80),
                $"{b64.Count:N0}건 · 처음 {b64.Min(e => e.Utc).ToLocalTime():MM-dd HH:mm}")));
        return found.OrderBy(x => x.At).Select(x => x.F).ToList();
    }

    /// <summary>한 줄 요약 (앞선 후보 3개까지).</summary>
    public static string Short(List<OriginFinding> origins) =>
        origins.Count == 0 ? "들어온 길 후보 없음 (기록 부족)"
            : string.Join(" · ", origins.Take(3).Select(o => $"{o.Kind} {o.Summary}"));

    /// <summary>사건의 증거 묶음 폴더. 사건 ID에서 글자·숫자·-·_ 만 쓴다(경로를 벗어나지 않게).</summary>
    public static string Folder(string reportDir, string id) =>
        Path.Combine(reportDir, "보안사건_" + new string((id ?? "").Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').Take(40).ToArray()));

    /// <summary>증거 묶음에 남긴 들어온 길 한 줄. 묶음이 없으면 null.</summary>
    public static string? Load(string reportDir, string id)
    {
        var f = Path.Combine(Folder(reportDir, id), OriginFile);
        return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
    }

    /// <summary>
    /// 파일들을 폴더에 쓰고(UTF-8, BOM 포함) 파일별 SHA-256 목록을 남긴다. 돌려주는 값은 목록 파일 자체의 SHA-256 —
    /// 보고서에 찍어 두면 목록까지 바뀌지 않았음을 보일 수 있다.
    /// </summary>
    public static string WriteBundle(string dir, Dictionary<string, string> files, DateTime utc)
    {
        Directory.CreateDirectory(dir);
        var sb = new StringBuilder();
        sb.Append($"# Zennerix 증거 목록 · {Path.GetFileName(dir)} · {utc:yyyy-MM-dd HH:mm:ss}Z · SHA-256\r\n");
        foreach (var (name, text) in files.OrderBy(f => f.Key, StringComparer.Ordinal))
        {
            if (Path.GetFileName(name) != name || name == Manifest) throw new ArgumentException("증거 파일 이름: " + name, nameof(files));
            var bytes = Utf8Bom(text);
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            sb.Append($"{Hex(bytes)}  {name}\r\n");
        }
        var manifest = Utf8Bom(sb.ToString());
        File.WriteAllBytes(Path.Combine(dir, Manifest), manifest);
        return Hex(manifest);
    }

    /// <summary>목록과 다른 파일들 ("… 없음", "… 바뀜"). 모두 같으면 빈 목록.</summary>
    public static List<string> VerifyBundle(string dir)
    {
        var mf = Path.Combine(dir, Manifest);
        if (!File.Exists(mf)) return [Manifest + " 없음"];
        var issues = new List<string>();
        foreach (var line in File.ReadAllLines(mf, Encoding.UTF8))
        {
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int sp = line.IndexOf("  ", StringComparison.Ordinal);
            if (sp != 64) { issues.Add("목록 형식 오류: " + Clip(line, 40)); continue; }
            string hash = line[..sp], name = line[(sp + 2)..];
            var f = Path.Combine(dir, Path.GetFileName(name));
            if (!File.Exists(f)) issues.Add(name + " 없음");
            else if (!string.Equals(Hex(File.ReadAllBytes(f)), hash, StringComparison.OrdinalIgnoreCase)) issues.Add(name + " 바뀜");
        }
        return issues;
    }

    /// <summary>사람이 보는 타임라인 한 장 (들어온 길 후보 + 시간순 기록, 탐지·조치 줄은 강조).</summary>
    public static string TimelineHtml(SecurityIncident i, List<TimelineEvent> timeline, List<OriginFinding> origins, string machine, string hash)
    {
        static string H(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\"><title>보안 사건 ").Append(H(i.Id)).Append(" 타임라인</title>");
        sb.Append("<style>body{font-family:'Malgun Gothic',sans-serif;margin:24px}table{border-collapse:collapse;width:100%}td,th{border:1px solid #ccc;padding:4px 8px;text-align:left;vertical-align:top}")
          .Append("tr.hit{background:#fde2e2}tr.act{background:#e2effd}.small{color:#666;font-size:small}</style></head><body>");
        sb.Append("<h1>보안 사건 ").Append(H(i.Id)).Append(" 타임라인</h1>");
        sb.Append("<p>대상 PC: ").Append(H(machine)).Append(" · 위험 등급: ").Append(H(i.Level.ToString())).Append(" · 상태: ").Append(H(i.State.ToString())).Append("</p>");
        sb.Append("<p class=\"small\">").Append(H(i.RiskBasis)).Append("</p>");
        sb.Append("<h2>들어온 길 후보</h2>");
        if (origins.Count == 0) sb.Append("<p>후보 없음 (기록 부족)</p>");
        else
        {
            sb.Append("<ol>");
            foreach (var o in origins) sb.Append("<li><b>").Append(H(o.Kind)).Append("</b> ").Append(H(o.Summary)).Append(" <span class=\"small\">— ").Append(H(o.Basis)).Append("</span></li>");
            sb.Append("</ol>");
        }
        sb.Append("<h2>시간순 기록 (").Append(timeline.Count.ToString("N0")).Append("건)</h2><table><tr><th>시각</th><th>종류</th><th>내용</th><th>출처</th></tr>");
        foreach (var e in timeline)
        {
            var cls = e.Kind == "탐지" ? " class=\"hit\"" : e.Kind == "조치" ? " class=\"act\"" : "";
            sb.Append("<tr").Append(cls).Append("><td>").Append(e.Utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append("</td><td>")
              .Append(H(e.Kind)).Append("</td><td>").Append(H(e.Text)).Append("</td><td>").Append(H(e.Source)).Append("</td></tr>");
        }
        sb.Append("</table><p class=\"small\">증거 목록(").Append(H(Manifest)).Append(") SHA-256: ").Append(H(hash)).Append("<br>")
          .Append("이 문서는 Zennerix 가 기록으로 만든 참고용입니다.</p></body></html>");
        return sb.ToString();
    }

    static byte[] Utf8Bom(string s) => [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(s)];
    static string Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b));
    static string Clip(string s, int n) => s.Length > n ? s[..n] + "…" : s;
    static string Host(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;
    static string Name(string? path) => Path.GetFileNameWithoutExtension((path ?? "").Replace('/', '\\').Split('\\').Last()).ToLowerInvariant();
    static bool Is(string? path, string[] names) => path is { Length: > 0 } && names.Contains(Name(path));
}
