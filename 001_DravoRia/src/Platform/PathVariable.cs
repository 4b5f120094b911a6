namespace DravoRia.Platform;

/// <summary>
/// 시스템 PATH 값(';'로 이은 목록, 확장하지 않은 그대로) 다루기. 폴더 비교는 대소문자와 끝의 '\',
/// 앞뒤 공백·따옴표를 무시하고, %SystemRoot% 같은 항목은 펼친 값으로도 비교한다.
/// 바꾸지 않는 항목은 적힌 그대로 둔다.
/// </summary>
public static class PathVariable
{
    public static bool Contains(string pathValue, string dir) =>
        Entries(pathValue).Any(e => Same(e, dir));

    /// <summary>목록 끝에 dir 을 붙인다(이미 있어도 그대로 붙이므로 먼저 <see cref="Contains"/> 로 본다).</summary>
    public static string Add(string pathValue, string dir)
    {
        var v = pathValue ?? "";
        // A trailing ';' is reused, so "A;" plus B gives "A;B", not "A;;B".
        return v.Length == 0 ? dir : v.EndsWith(";", StringComparison.Ordinal) ? v + dir : v + ";" + dir;
    }

    /// <summary>dir 과 같은 항목을 모두 뺀다.</summary>
    public static string Remove(string pathValue, string dir) =>
        string.Join(";", Entries(pathValue).Where(e => !Same(e, dir)));

    private static string[] Entries(string? pathValue) => (pathValue ?? "").Split(';');

    private static bool Same(string entry, string dir)
    {
        var a = Clean(entry);
        if (a.Length == 0) return false;
        var b = Clean(dir);
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Clean(Environment.ExpandEnvironmentVariables(a)), b, StringComparison.OrdinalIgnoreCase);
    }

    private static string Clean(string s) => s.Trim().Trim('"').TrimEnd('\\');
}
