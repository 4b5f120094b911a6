using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Zennerix.Core.Results;

namespace Zennerix.Core.Replacement;

// 부품 교체 요청 — 점검 결과에서 교체 후보를 목록으로 만들고, 인쇄용 요청서 HTML을 만듭니다.
//   상태 변경은 사람이 하는 기록일 뿐, 실제 교체 여부는 다시 점검(재점검)으로 근거를 확인합니다.
//   같은 항목으로 해결 전 요청을 또 만들지 않습니다(중복 방지).

/// <summary>요청의 윤곽 — 긴 필드는 잘라서 담습니다.</summary>
public sealed record ReplacementSummary(string Id, DateTime Created, string Component, string CheckKey, string Severity, string Evidence,
                                        string Model, string Serial, string Status, DateTime Updated);

public sealed class ReplacementFile
{
    public int Seq { get; set; }
    public List<ReplacementRequest> Items { get; set; } = new();
}

public static class Replacements
{
    /// <summary>
    /// Only issue results whose key is mapped below become candidates. The hardware error log and
    /// the disk error log count only at Error status, while a disk state key counts at any issue
    /// status.
    /// </summary>
    public static List<ReplacementCandidate> Candidates(IEnumerable<CheckResult> results)
    {
        var list = new List<ReplacementCandidate>();
        foreach (var r in results.Where(r => StatusText.IsIssue(r.Status)))
        {
            var status = r.Status;
            string? comp = r.Key switch
            {
                "하드웨어|배터리" => "배터리",
                "하드웨어|메모리 진단" => "메모리(RAM)",
                "하드웨어|하드웨어 오류 기록 (30일)" when status == Status.Danger => "CPU·메인보드 (점검 후)",
                "하드웨어|CPU 온도" or "하드웨어|과열·전원 제한 (30일)" => "냉각팬·방열 (점검 후)",
                "장치|그래픽 드라이버 멈춤 (30일)" => "그래픽카드 (드라이버 확인 후)",
                "장치|유선 랜 연결 속도" => "랜선·랜 포트",
                "장치|오류 장치" => "오류 장치 (드라이버 확인 후)",
                _ when r.Key.StartsWith("디스크|디스크 상태", StringComparison.Ordinal) => "디스크",
                _ when r.Key.StartsWith("디스크|", StringComparison.Ordinal) && r.Key.Contains("오류 기록", StringComparison.Ordinal) && status == Status.Danger => "디스크",
                _ => null,
            };
            if (comp != null) list.Add(new ReplacementCandidate(comp, r.Key, StatusText.Korean(r.Status), r.Value, r.Action));
        }
        // Keeps the first candidate for each check key, in first-seen order, so one check never
        // yields two candidates.
        return list.GroupBy(c => c.CheckKey).Select(g => g.First()).ToList();
    }

    /// <summary>후보로 새 요청을 만듭니다. 같은 항목의 해결 전 요청이 있으면 그대로 돌려줍니다(중복 방지).</summary>
    public static ReplacementRequest Create(ReplacementFile f, ReplacementCandidate c, DateTime now,
                                           string model, string serial, string os, string note)
    {
        // A request still open for the same check key is returned unchanged, and Seq is not
        // advanced, so repeated calls add no duplicate.
        var open = f.Items.FirstOrDefault(x => x.CheckKey == c.CheckKey && ReplacementStates.IsOpen(x.Status));
        if (open != null) return open;
        var req = new ReplacementRequest
        {
            Id = $"REQ-{now:yyyyMMdd}-{++f.Seq:D3}",
            Created = now,
            Updated = now,
            Component = c.Component,
            CheckKey = c.CheckKey,
            Severity = c.Severity,
            Evidence = c.Evidence,
            Model = model,
            Serial = serial,
            Os = os,
            Note = note,
        };
        req.History.Add($"{now:yyyy-MM-dd HH:mm} 요청 만듦");
        f.Items.Add(req);
        return req;
    }

    public static bool SetStatus(ReplacementRequest r, string status, DateTime now, string by)
    {
        // Only the manual states are accepted here. A closed request is frozen, and setting the
        // same status again is refused so the history gets no empty entries.
        if (!ReplacementStates.Manual.Contains(status)) return false;
        if (r.Status == status || !ReplacementStates.IsOpen(r.Status)) return false;
        // The history line is written before the assignment so that it records the old status.
        r.History.Add($"{now:yyyy-MM-dd HH:mm} {r.Status} → {status} ({by})");
        r.Status = status;
        r.Updated = now;
        return true;
    }

    /// <summary>
    /// 교체 완료로 적힌 요청을 재점검 결과로 확인합니다. 다시 점검한 값이 같은 항목으로 정상이면 '재점검 확인'으로 닫습니다.
    /// 근거는 현재 점검 결과뿐이고 사람의 주장이 아닙니다.
    /// </summary>
    public static int Verify(ReplacementFile f, IEnumerable<CheckResult> results, DateTime now)
    {
        // Grouped because one key can appear in several results.
        var byKey = results.GroupBy(r => r.Key).ToDictionary(g => g.Key, g => g.ToList());
        var verified = 0;
        foreach (var r in f.Items.Where(x => x.Status == ReplacementStates.Replaced))
        {
            // Any disk state request matches every disk state result. So it is confirmed only when
            // all disks read healthy, not just the one that was replaced.
            var targets = byKey.Where(kv => kv.Key == r.CheckKey ||
                (r.CheckKey.StartsWith("디스크|디스크 상태", StringComparison.Ordinal) && kv.Key.StartsWith("디스크|디스크 상태", StringComparison.Ordinal)))
                .SelectMany(kv => kv.Value).ToList();
            if (targets.Count == 0) continue; // 모양이 달라진 항목 → 그대로 둠
            if (targets.Any(x => StatusText.IsIssue(x.Status))) continue; // 아직 같은 항목이 지적됨 → 확정 보류
            // Only the first matching value is quoted as evidence.
            r.History.Add($"{now:yyyy-MM-dd HH:mm} 교체 완료 → 재점검 확인 (다시 점검한 값: {targets[0].Value})");
            r.Status = ReplacementStates.Verified;
            r.Updated = now;
            verified++;
        }
        return verified;
    }

    /// <summary>
    /// Caps evidence at 300, model at 120 and serial at 60 characters.
    /// </summary>
    public static ReplacementSummary Summary(ReplacementRequest r) => new(
        r.Id, r.Created, r.Component, r.CheckKey, r.Severity,
        Clip(r.Evidence, 300), Clip(r.Model, 120), Clip(r.Serial, 60), r.Status, r.Updated);

    /// <summary>문자열을 n자까지 자릅니다.</summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>요청서 파일 이름.</summary>
    public static string FileName(ReplacementRequest r) => "교체요청서_" + r.Id + ".html";

    /// <summary>요청서 HTML — 점검 근거와 적힌 이력을 넣은 인쇄용.</summary>
    public static string Html(ReplacementRequest r, string machine, string version)
    {
        // Every request field and every history entry passes through this encoder before reaching
        // the page.
        string E(string s) => WebUtility.HtmlEncode(s);
        return new StringBuilder()
            .Append("<!DOCTYPE html><html lang=ko><head><meta charset=utf-8><title>부품 교체 요청서</title><style>")
            .Append("body{font-family:'Malgun Gothic',sans-serif;margin:32px;color:#1b2a3a}table{border-collapse:collapse;width:100%}")
            .Append("th,td{border:1px solid #c9d2dc;padding:8px 10px;text-align:left;vertical-align:top}th{background:#f3f6f9;width:22%}.sub{color:#667;font-size:12px}")
            .Append("@media print{.noprint{display:none}}</style></head><body>")
            .Append($"<h1>부품 교체 요청서</h1><p class=sub>요청 번호 {E(r.Id)} · 만든 날 {r.Created:yyyy-MM-dd HH:mm} · Zennerix {E(version)}</p><table>")
            .Append($"<tr><th>PC 이름</th><td>{E(machine)}</td></tr>")
            .Append($"<tr><th>제조사·모델</th><td>{E(r.Model)}</td></tr>")
            .Append($"<tr><th>일련번호(시리얼)</th><td>{E(r.Serial.Length > 0 ? r.Serial : "읽지 못함")}</td></tr>")
            .Append($"<tr><th>운영체제</th><td>{E(r.Os)}</td></tr>")
            .Append($"<tr><th>교체 대상</th><td><b>{E(r.Component)}</b></td></tr>")
            .Append($"<tr><th>근거 (점검 결과)</th><td>[{E(r.Severity)}] {E(r.CheckKey.Replace("|", " · "))}<br>{E(r.Evidence)}</td></tr>")
            .Append($"<tr><th>메모</th><td>{E(r.Note)}</td></tr>")
            .Append($"<tr><th>상태</th><td>{E(r.Status)}</td></tr>")
            .Append($"<tr><th>기록</th><td>{string.Join("<br>", r.History.Select(E))}</td></tr></table>")
            .Append("<p class=sub>근거는 Zennerix가 Windows에서 읽은 값입니다 (읽기만 함). '(점검 후)'가 붙은 대상은 제조사·서비스센터 진단으로 확정한 뒤 교체하세요. ")
            .Append("교체 뒤 Zennerix에서 다시 점검하면 같은 항목이 정상일 때 '재점검 확인'으로 바뀝니다.</p></body></html>")
            .ToString();
    }

    public static ReplacementFile Load(string path)
    {
        try
        {
            // A missing file, a file holding JSON null, or a read or parse failure all yield an
            // empty file with Seq 0.
            if (File.Exists(path)) return JsonSerializer.Deserialize<ReplacementFile>(File.ReadAllText(path)) ?? new ReplacementFile();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return new ReplacementFile();
    }

    public static void Save(string path, ReplacementFile f)
    {
        // GetFullPath gives a bare file name a directory, so GetDirectoryName does not return
        // null.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The data is written to a temporary file first, so a failed write leaves the saved file
        // untouched. An existing file is swapped in and kept as .bak.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
        else File.Move(tmp, path);
    }
}
