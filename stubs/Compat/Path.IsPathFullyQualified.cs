// net48 stand-in for System.IO.Path.IsPathFullyQualified(string) (.NET Core 2.1).
using System.IO;

namespace System;

public static class PathCompat
{
    extension(Path)
    {
        /// <summary>
        /// True when the path names a fixed location: on Windows a drive with a separator ("C:\x"), a UNC path
        /// ("\\server\share") or a device path ("\\?\", "\\.\"); on Unix a path starting with '/'.
        /// </summary>
        public static bool IsPathFullyQualified(string path)
        {
            if (path is null) throw new ArgumentNullException(nameof(path));
            if (Path.DirectorySeparatorChar != '\\') return path.Length > 0 && path[0] == '/';
            if (path.Length < 2) return false;
            if (IsSeparator(path[0])) return path[1] == '?' || IsSeparator(path[1]);
            return path.Length >= 3 && path[1] == ':' && IsSeparator(path[2])
                && ((uint)((path[0] | 0x20) - 'a') <= 'z' - 'a');
        }
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';
}
