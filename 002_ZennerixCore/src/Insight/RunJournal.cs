using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zennerix.Core.Insight;

/// <summary>
/// 조치 일지 한 줄 — 기능 하나를 한 번 실행한 기록. 창·명령·서비스가 같은 모양으로 남긴다.
/// </summary>
public sealed class RunEvent
{
    public DateTime At { get; set; }
    /// <summary>같은 실행의 "시작" 줄과 끝 줄을 잇는 값. 비어 있으면 끝 줄만 남긴 실행.</summary>
    public string RunId { get; set; } = "";
    /// <summary>어디에서 했는지 — "gui", "service", "cli".</summary>
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>화면 방식 ("간편"·"전문가"), 없으면 빈 문자열.</summary>
    public string Mode { get; set; } = "";
    public bool Dry { get; set; }
    /// <summary>실행을 막거나 허락한 관문(라이선스·승인 등)의 이름.</summary>
    public string Gate { get; set; } = "";
    /// <summary>"시작", "완료", "오류", "취소", "잠김" 가운데 하나 (RunJournal 의 상수).</summary>
    public string Result { get; set; } = "";
    public string? Error { get; set; }
    /// <summary>PC 를 실제로 바꿨는지. 모르면 null.</summary>
    public bool? Changed { get; set; }
    public double Seconds { get; set; }
    /// <summary>그때 열려 있던 조치 세션 ID.</summary>
    public string Session { get; set; } = "";
    /// <summary>화면과 같은 과정 줄.</summary>
    public List<string> Lines { get; set; } = new();
}

/// <summary>
/// 조치 일지 파일 — 로그 폴더의 "조치일지_yyyyMM.jsonl", 한 줄에 RunEvent 하나. 달마다 새 파일.
/// </summary>
public static class RunJournal
{
    public const string Started = "시작", Done = "완료", Failed = "오류", Stopped = "취소", Locked = "잠김";

    private static readonly object Gate = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string FileFor(string logDir, DateTime at) =>
        Path.Combine(logDir, "조치일지_" + at.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".jsonl");

    /// <summary>
    /// 한 줄을 덧붙인다. 일지는 실행을 기록할 뿐이라, 쓰지 못해도(디스크·권한) 실행 흐름을 멈추지 않는다.
    /// </summary>
    public static void Write(string logDir, RunEvent e)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(logDir);
                File.AppendAllText(FileFor(logDir, e.At), JsonSerializer.Serialize(e, Json) + "\n", new UTF8Encoding(false));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>from ~ to 사이의 기록을 시각 순으로. 읽지 못한 파일과 깨진 줄은 건너뛴다.</summary>
    public static List<RunEvent> Read(string logDir, DateTime from, DateTime to)
    {
        var list = new List<RunEvent>();
        for (var m = new DateTime(from.Year, from.Month, 1); m <= to; m = m.AddMonths(1))
        {
            var file = FileFor(logDir, m);
            if (!File.Exists(file)) continue;
            string[] lines;
            try { lines = File.ReadAllLines(file, Encoding.UTF8); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var line in lines.Where(l => l.Trim().Length > 0))
            {
                try
                {
                    if (JsonSerializer.Deserialize<RunEvent>(line, Json) is { } e && e.At >= from && e.At <= to) list.Add(e);
                }
                catch (JsonException) { }
            }
        }
        return list.OrderBy(e => e.At).ToList();
    }
}
