namespace Zennerix.Core.Updates;

/// <summary>
/// Puts a finished, flushed temporary file in place of a record file in one step, so a reader
/// sees the whole old file or the whole new one.
/// </summary>
public static class AuditReplaceLab
{
    /// <summary>
    /// File.Replace needs an existing target, so the first write moves the file into place
    /// instead. Neither file may be a link.
    /// </summary>
    public static void Move(string src, string dst)
    {
        FileBoundaryLab.CheckFile(src);
        if (File.Exists(dst))
        {
            FileBoundaryLab.CheckFile(dst);
            File.Replace(src, dst, null);
        }
        else File.Move(src, dst);
    }
}
