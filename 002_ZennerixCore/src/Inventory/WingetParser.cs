using System.Text.RegularExpressions;

namespace Zennerix.Core.Inventory;

/// <summary>A single pending upgrade as reported by
/// <c>winget upgrade</c>.</summary>
public sealed record AppUpdate(string Name, string Id, string Version, string Available, string Source);

/// <summary>
/// Turns the captured stdout of <c>winget upgrade</c> into updates.
///
/// <para>Winget renders a fixed-width table whose columns shift with
/// the package-name length and translation in use, so column offsets
/// cannot be trusted. Rows are split on whitespace and anchored on the
/// exact literal <c>winget</c>/<c>msstore</c> source that closes each
/// row. The available and version columns are then resolved by
/// position from the right, followed by the id; the remaining tokens
/// form the name.</para>
/// </summary>
public static class WingetUpgrade
{
    static readonly HashSet<string> Sources =
        new(StringComparer.OrdinalIgnoreCase) { "winget", "msstore" };

    /// <summary>
    /// An id is 2 to 128 characters and starts with a letter or digit.
    /// </summary>
    static readonly Regex IdRx =
        new(@"^[A-Za-z0-9][A-Za-z0-9.\-_+]{1,127}$", RegexOptions.CultureInvariant);

    public static bool ValidId(string id) => IdRx.IsMatch(id ?? "");

    public static List<AppUpdate> Parse(string output)
    {
        var list = new List<AppUpdate>();
        // Normalizes CRLF and lone CR line endings so every row splits on a single newline.
        var lines = (output ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // The table's rule line is the first row of at least ten dashes.
        // Anything above it is the source-refresh output and the table
        // caption.
        var rule = Array.FindIndex(lines, l =>
            l.Trim().Length >= 10 && l.Trim().All(c => c == '-'));
        if (rule < 0) return list;

        foreach (var raw in lines.Skip(rule + 1))
        {
            var toks = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Fewer than five tokens cannot hold a name, id, version, available version and
            // source.
            if (toks.Count < 5) continue;

            var src = toks[^1];
            if (!Sources.Contains(src)) continue;

            // The cursor starts just left of the source token and only moves left.
            var i = toks.Count - 2;

            // Takes the token at the cursor and moves left. When the
            // token before it is "<" or ">", the two are joined into a
            // single version bound such as "< 2.8.0".
            string Take()
            {
                var tok = toks[i--];
                if (i >= 0 && toks[i] is "<" or ">") tok = toks[i--] + " " + tok;
                return tok;
            }

            var available = Take();
            // Needs tokens left for at least the version and id. Rows that turn out too short are
            // dropped by the later checks.
            if (i < 1) continue;

            // A version shown as the complete three-token literal
            // "알 수 없음" (unknown) is taken as a whole; any other
            // version is read through Take().
            var version = i >= 2 && toks[i] == "없음" && toks[i - 1] == "수" && toks[i - 2] == "알"
                ? (i -= 3, "알 수 없음").Item2
                : Take();
            if (i < 1) continue;

            // The remainder is "<Name> <Id>". Rows without a valid id or
            // without a name are skipped.
            var id = toks[i--];
            // An i below zero means no tokens are left for the name.
            if (!ValidId(id) || i < 0) continue;

            list.Add(new AppUpdate(
                string.Join(' ', toks.Take(i + 1)), id, version, available, src));
        }
        return list;
    }
}
