namespace Zennerix.Core.Updates;

/// <summary>
/// Refuses links at the update boundary: a reparse point (symbolic link, junction, mount point)
/// could send a read or write outside the lab root. Every check throws InvalidDataException, the
/// same as the labs' own reparse checks.
/// </summary>
public static class FileBoundaryLab
{
    static void NotLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Reparse point: " + path);
    }

    /// <summary>
    /// The folder and everything under it. Links are refused before they are entered, so the walk
    /// never leaves the tree.
    /// </summary>
    public static void CheckTree(string dir)
    {
        NotLink(dir);
        if ((File.GetAttributes(dir) & FileAttributes.Directory) == 0) throw new InvalidDataException("Not a folder: " + dir);
        foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
        {
            NotLink(entry);
            if (Directory.Exists(entry)) CheckTree(entry);
        }
    }

    /// <summary>A single existing file, which must be a plain file and not a link.</summary>
    public static void CheckFile(string path)
    {
        NotLink(path);
        if ((File.GetAttributes(path) & FileAttributes.Directory) != 0) throw new InvalidDataException("Not a file: " + path);
    }

    /// <summary>The folder and each parent up to the volume root.</summary>
    public static void CheckAncestors(string dir)
    {
        for (var d = new DirectoryInfo(Path.GetFullPath(dir)); d != null; d = d.Parent)
            NotLink(d.FullName);
    }
}
