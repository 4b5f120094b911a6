// net48 stand-in for Enumerable.Select over MatchCollection, which is IEnumerable<Match> from .NET Core 2.0 on but not on net48.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Linq;

public static class MatchCollectionCompat
{
    /// <summary>Projects each match, lazily, as Enumerable.Select does.</summary>
    public static IEnumerable<TResult> Select<TResult>(this MatchCollection source, Func<Match, TResult> selector)
        => source.Cast<Match>().Select(selector);
}
