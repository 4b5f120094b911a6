using System.IO;
using System.Text;

namespace Zennerix.Core.Safety;

/// <summary>
/// 변경 기록 CSV — 한 줄에 시각·구분(실제/모의)·내용·결과. 모든 칸은 따옴표로 감싼다.
/// 파일이 새로 생길 때만 제목 줄을 쓴다. 읽는 쪽: SimpleCsv, ActionTimeline, ComplianceReport.CountChanges.
/// </summary>
public sealed class CsvChangeLog(string changeLogFile, IClock clock)
{
    private const string Header = "\"시간\",\"구분\",\"내용\",\"결과\"";
    private static readonly object Gate = new();

    /// <summary>한 줄을 덧붙인다. 시각은 "yyyy-MM-dd HH:mm:ss".</summary>
    public void Write(string title, string result, bool dryRun = false)
    {
        var line = string.Join(",", Quote(clock.Now.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
            Quote(dryRun ? "모의" : "실제"), Quote(title), Quote(result));
        lock (Gate)
        {
            var dir = Path.GetDirectoryName(changeLogFile);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var isNew = !File.Exists(changeLogFile);
            File.AppendAllText(changeLogFile, (isNew ? Header + "\r\n" : "") + line + "\r\n", new UTF8Encoding(isNew));
        }
    }

    /// <summary>CSV 칸 하나: 따옴표로 감싸고 안의 따옴표는 두 번 쓰며, 줄바꿈은 빈칸으로 바꾼다.</summary>
    public static string Quote(string? s)
        => "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ') + "\"";
}
