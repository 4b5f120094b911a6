namespace Zennerix.Core.Updates;

/// <summary>
/// One gate for every update lab under a root: the exclusive <c>unified.lock</c> that the
/// persistent, staged and unified labs also hold. Public entry points enter it; the *UnderUnified
/// variants assume the caller already holds it. A second holder fails at once instead of waiting.
/// </summary>
public static class CommonUpdateGate
{
    public static IDisposable Enter(string root)
    {
        var full = Path.GetFullPath(root);
        FileBoundaryLab.CheckAncestors(full);
        var path = Path.Combine(full, "unified.lock");
        // A lock file that exists must be a plain file, not a link planted to redirect the lock.
        if (File.Exists(path)) FileBoundaryLab.CheckFile(path);
        return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
