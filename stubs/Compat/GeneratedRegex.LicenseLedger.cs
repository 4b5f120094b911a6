// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of LicenseLedger's [GeneratedRegex] methods, a cached Regex of the same pattern and options.
using System.Text.RegularExpressions;

namespace Zennerix.Core.Licensing
{
    public sealed partial class LicenseLedger
    {
        private static Regex? _safeCharsRegex;
        private static partial Regex SafeChars() => _safeCharsRegex ??= new(@"[^\p{L}\p{N}\-_]");
    }
}
