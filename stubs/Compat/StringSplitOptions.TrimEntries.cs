// net48 stand-in for StringSplitOptions.TrimEntries (.NET 5) and the string.Split(char, StringSplitOptions) that honours it.
namespace System
{
    public static class StringSplitOptionsCompat
    {
        extension(StringSplitOptions)
        {
            /// <summary>Trim white space from each substring (value 2, as in .NET).</summary>
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }
    }
}

/// <summary>
/// In the global namespace on purpose: extension methods declared directly in a namespace are found before those
/// brought in by using directives, so this overload wins over Polyfill's (which passes the options on to net48's
/// string.Split, and that rejects TrimEntries).
/// </summary>
public static class StringSplitCompat
{
    /// <summary>Splits on <paramref name="separator"/>; TrimEntries trims each part, then RemoveEmptyEntries drops the empty ones.</summary>
    public static string[] Split(this string s, char separator, System.StringSplitOptions options = System.StringSplitOptions.None)
    {
        const System.StringSplitOptions trim = (System.StringSplitOptions)2;
        if ((options & ~(System.StringSplitOptions.RemoveEmptyEntries | trim)) != 0)
            throw new System.ArgumentException("Value of flags is invalid.", nameof(options));
        if ((options & trim) == 0) return s.Split(new[] { separator }, options);
        var list = new System.Collections.Generic.List<string>();
        foreach (var part in s.Split(new[] { separator }))
        {
            var t = part.Trim();
            if (t.Length > 0 || (options & System.StringSplitOptions.RemoveEmptyEntries) == 0) list.Add(t);
        }
        return list.ToArray();
    }
}
