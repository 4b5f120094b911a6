namespace DravoRia.Platform;

/// <summary>
/// 지우기 전에 쓰는 경로 안전 규칙. 관리자 권한으로 도는 정리가 링크(심볼릭 링크·정션)를 따라
/// 임시 폴더 밖의 파일을 지우는 일이 없도록, 재분석 지점은 파일이든 폴더든 건너뛴다.
/// </summary>
public static class SafePaths
{
    /// <summary>
    /// 폴더 아래 파일을 하위 폴더까지 훑는다. 재분석 지점(링크·정션)인 항목은 따라가지도 돌려주지도 않고,
    /// 읽지 못하는 폴더는 건너뛴다.
    /// </summary>
    public static IEnumerable<FileInfo> EnumerateFilesNoLinks(string dir)
    {
        var pending = new Stack<DirectoryInfo>();
        var top = new DirectoryInfo(dir);
        if (!top.Exists || top.Attributes.HasFlag(FileAttributes.ReparsePoint)) yield break;
        pending.Push(top);
        while (pending.Count > 0)
        {
            var d = pending.Pop();
            FileSystemInfo[] items;
            try { items = d.GetFileSystemInfos(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { continue; }
            foreach (var i in items)
            {
                if (i.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                if (i is DirectoryInfo sub) pending.Push(sub);
                else if (i is FileInfo f) yield return f;
            }
        }
    }

    /// <summary>
    /// 임시 폴더로 비워도 되는 경로인가. 드라이브 루트, 보호 폴더 자체, 보호 폴더를 품은 상위 폴더,
    /// 링크인 폴더는 false.
    /// </summary>
    public static bool IsSafeTempPath(string dir, IReadOnlyList<string> protectedRoots)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        string full, root;
        try { full = Norm(dir); root = Trim(Path.GetPathRoot(Path.GetFullPath(dir)) ?? ""); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        if (full.Length == 0 || string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var p in protectedRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            var r = Norm(p);
            if (string.Equals(full, r, StringComparison.OrdinalIgnoreCase) || IsUnder(r, full)) return false;
        }
        try { return !Directory.Exists(full) || !new DirectoryInfo(full).Attributes.HasFlag(FileAttributes.ReparsePoint); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>path 가 dir 의 하위(같은 경로 제외)인가. 둘 다 <see cref="Norm"/> 을 거친 값.</summary>
    internal static bool IsUnder(string path, string dir) =>
        path.Length > dir.Length + 1 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
        && (path[dir.Length] == Path.DirectorySeparatorChar || path[dir.Length] == Path.AltDirectorySeparatorChar);

    /// <summary>전체 경로로 바꾸고 끝의 구분자를 뗀다("C:\Temp\" → "C:\Temp", 루트 "C:\" → "C:").</summary>
    internal static string Norm(string path) => Trim(Path.GetFullPath(path));

    private static string Trim(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
