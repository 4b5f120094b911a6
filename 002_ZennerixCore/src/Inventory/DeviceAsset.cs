namespace Zennerix.Core.Inventory;

/// <summary>자산 목록 한 대 (WPF C#서 이식).</summary>
public sealed record DiskItem(string Model, long Size, string Bus, string Media);

public sealed record NicItem(string Name, string Mac, string Ips);

public sealed record SoftwareItem(string Name, string Version, string Publisher, string InstallDate);

public sealed class AssetInfo
{
    public string ComputerName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Cpu { get; set; } = "";
    /// <summary>Windows 사용 가능 메모리</summary>
    public long RamBytes { get; set; }
    /// <summary>장착된 총 물리 메모리(슬롯 합). 0 = 확인 불가.</summary>
    public long RamInstalledBytes { get; set; }
    public List<string> Gpus { get; } = [];
    public List<DiskItem> Disks { get; } = [];
    public string Os { get; set; } = "";
    public string OsBuild { get; set; } = "";
    public string OsInstalled { get; set; } = "";
    public List<NicItem> Nics { get; } = [];
    public List<SoftwareItem> Software { get; } = [];
    public List<string> Notes { get; } = [];
}

/// <summary>AssetInfo + 날짜 + 버전 → 사람이 보는 HTML 본문 (전부 이식).
/// 여기는 순수 포맷팅.</summary>
public static class InventoryReport
{
    /// <summary>
    /// The name has minute precision, so two reports made in the same minute share a file name.
    /// </summary>
    public static string FileName(DateTime now) => $"자산목록_{now:yyyyMMdd_HHmm}.html";

    public static string Html(AssetInfo a, DateTime now, string version)
    {
        static string Or(string s) => string.IsNullOrWhiteSpace(s) ? "(읽지 못함)" : s;
        var hw = new System.Text.StringBuilder();
        // Every hardware value passes through H here, so the Row callers pass raw text.
        void Row(string k, string i) => hw.Append($"<tr><th>{H(k)}</th><td>{H(i)}</td></tr>");
        Row("컴퓨터 이름", Or(a.ComputerName));
        // Trim turns a missing manufacturer and model into an empty string, so the placeholder
        // shows.
        Row("제조사 · 모델", Or($"{a.Manufacturer} {a.Model}".Trim()));
        Row("일련번호", Or(a.Serial));
        Row("CPU", Or(a.Cpu));
        // Installed memory comes first, with Windows-usable memory in parentheses. If installed is
        // 0, usable memory is shown alone. If both are 0, the placeholder is shown.
        Row("메모리", a.RamInstalledBytes > 0
            ? Diagnostics.Units.FormatSize(a.RamInstalledBytes) + " 장착 (Windows 사용 가능 "
              + Diagnostics.Units.FormatSize(a.RamBytes) + ")"
            : a.RamBytes > 0 ? Diagnostics.Units.FormatSize(a.RamBytes) : "(읽지 못함)");
        Row("그래픽", a.Gpus.Count == 0 ? "(읽지 못함)" : string.Join(", ", a.Gpus));
        Row("운영체제", Or($"{a.Os} (빌드 {a.OsBuild})"));
        Row("Windows 설치일", Or(a.OsInstalled));

        var disks = string.Concat(a.Disks.Select(d =>
            $"<tr><td>{H(d.Model)}</td><td>{H(Diagnostics.Units.FormatSize(d.Size))}</td><td>{H(d.Bus)}</td><td>{H(d.Media)}</td></tr>"));
        var nics = string.Concat(a.Nics.Select(n =>
            $"<tr><td>{H(n.Name)}</td><td>{H(n.Mac)}</td><td>{H(n.Ips)}</td></tr>"));
        var soft = string.Concat(a.Software.Select(s =>
            $"<tr><td>{H(s.Name)}</td><td>{H(s.Version)}</td><td>{H(s.Publisher)}</td><td>{H(s.InstallDate)}</td></tr>"));
        var notes = a.Notes.Count == 0 ? "" :
            $"<p class=\"muted\">{string.Join("<br>", a.Notes.Select(H))}</p>";

        return "<!DOCTYPE html><html lang=\"ko\"><head><meta charset=\"utf-8\">"
               + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n"
               + $"<title>Zennerix 자산 목록 {H(a.ComputerName)}</title>\n"
               + "<style>\n body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#1f2328;background:#fafafa;"
               + "max-width:1100px}\n h1{font-size:22px;margin:0 0 4px} h2{font-size:17px;margin:24px 0 8px} .muted{color:#666;font-size:13px}\n"
               + " table{border-collapse:collapse;width:100%;background:#fff;font-size:14px}"
               + " th,td{border:1px solid #e1e1e1;padding:6px 8px;text-align:left;vertical-align:top}"
               + " th{background:#f0f3f6;width:180px}\n table.list th{width:auto}\n</style></head><body>\n"
               + $"<h1>Zennerix 자산 목록 · {H(a.ComputerName)}</h1>\n"
               + $"<p class=\"muted\">만든 날 {now:yyyy-MM-dd HH:mm} · Zennerix {H(version)} · 읽기만 해서 모은 정보입니다</p>\n"
               + $"<h2>하드웨어 · 운영체제</h2><table>{hw}</table>\n"
               + $"<h2>디스크 ({a.Disks.Count}개)</h2><table class=\"list\"><tr><th>모델</th><th>용량</th><th>연결</th><th>종류</th></tr>{disks}</table>\n"
               + $"<h2>네트워크 어댑터 ({a.Nics.Count}개)</h2><table class=\"list\"><tr><th>이름</th><th>MAC 주소</th><th>IP 주소</th></tr>{nics}</table>\n"
               + $"<h2>설치된 프로그램 ({a.Software.Count}개)</h2><table class=\"list\"><tr><th>이름</th><th>버전</th><th>게시자</th><th>설치일</th></tr>{soft}</table>\n"
               + notes + "\n</body></html>";
    }

    /// <summary>설치 목록 CSV (Excel 등으로 열기 쉽게). 본문은 순수 포맷 — 기록·저장은 호출부.</summary>
    public static string SoftwareCsv(IEnumerable<SoftwareItem> items)
    {
        // The header ends with Environment.NewLine to match the AppendLine endings of the data
        // rows.
        var sb = new System.Text.StringBuilder("\"이름\",\"버전\",\"게시자\",\"설치일\"" + Environment.NewLine);
        foreach (var s in items)
            sb.AppendLine(string.Join(",", Csv(s.Name), Csv(s.Version), Csv(s.Publisher), Csv(s.InstallDate)));
        return sb.ToString();
    }

    /// <summary>가상/필터 어댑터 걸러내기(실제 연결 어댑터만).</summary>
    public static bool IsRealAdapter(string name, string description)
    {
        // A case-insensitive substring hit on either the name or the description excludes the
        // adapter.
        string[] skip = ["LightWeight Filter", "Packet Scheduler", "Filter Driver",
            "WAN Miniport", "Kernel Debug", "Teredo", "ISATAP", "6to4"];
        return !skip.Any(n => name.Contains(n, StringComparison.OrdinalIgnoreCase)
                              || description.Contains(n, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>YYYYMMDD → YYYY-MM-DD (형식이 다르면 원본).</summary>
    public static string Date(string raw)
        => raw is { Length: 8 } d && d.All(char.IsAsciiDigit)
            ? $"{d[..4]}-{d.Substring(4, 2)}-{d[6..]}"
            : raw ?? "";

    internal static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Every field is quoted, and embedded double quotes become single quotes. For example, a"b
    /// becomes "a'b", so commas and line breaks stay inside one field.
    /// </summary>
    internal static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "'") + "\"";
}
