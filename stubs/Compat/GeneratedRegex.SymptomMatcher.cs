// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of SymptomMatcher's [GeneratedRegex] methods, a cached Regex of the same pattern and options.
using System.Text.RegularExpressions;

namespace Zennerix.Core.Symptoms
{
    public static partial class SymptomMatcher
    {
        private static Regex? _junkRegex;
        private static partial Regex Junk() => _junkRegex ??= new(@"[\s\p{P}\p{S}]+");
    }
}
