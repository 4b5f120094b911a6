using System.Globalization;
using System.Text;

namespace Zennerix.Core.Reporting;

/// <summary>
/// 작은 CSV 읽기(첫 줄은 제목). 결과 이력 파일 하나를 읽는 용도라 따옴표는 홑 토글만 처리한다.
/// 파일은 항상 읽기 전용으로만 연다(점검은 시스템을 바꾸지 않는다).
/// </summary>
public static class SimpleCsv
{
    /// <summary>제목 줄을 뺀 행들. 파일이 없거나 읽을 수 없으면 빈 목록.</summary>
    public static List<string[]> Read(string path)
    {
        var rows = new List<string[]>();
        if (!File.Exists(path)) return rows;

        string[] lines;
        // Only I/O and access errors give an empty list. Other exceptions still propagate.
        try
        {
            lines = File.ReadAllLines(path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return rows;
        }

        // A file with only the header line yields an empty list.
        foreach (string line in lines.Skip(1))   // 첫 줄은 열 이름
        {
            string t = line.TrimStart('\uFEFF'); // BOM 제거(첫 줄에 붙을 수 있음)
            if (t.Length == 0) continue;
            rows.Add(Split(t));
        }
        return rows;
    }

    /// <summary>한 줄을 칸으로 나눈다. 따옴표 안의 쉼표는 칸을 나누지 않는다.</summary>
    public static string[] Split(string line)
    {
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool q = false;
        foreach (char c in line)
        {
            // Quote characters are dropped, not kept. For example, "a,b",c gives ["a,b", "c"].
            if (c == '"') q = !q;
            else if (c == ',' && !q) { cells.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last cell is always added, so "a," gives ["a", ""].
        cells.Add(cur.ToString());
        return cells.ToArray();
    }

    /// <summary>"2026-08-06 09:15" 꼴의 시각을 해석한다. 못 읽으면 null.</summary>
    public static DateTime? Time(string s)
        => DateTime.TryParseExact(s, ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm"],
               CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t) ? t : null;
}
