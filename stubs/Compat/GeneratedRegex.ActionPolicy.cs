// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of ActionPolicy's [GeneratedRegex] methods, a cached Regex of the same pattern and options.
using System.Text.RegularExpressions;

namespace Zennerix.Core.Remote
{
    public static partial class ActionPolicy
    {
        private static Regex? _numbersRegex;
        private static partial Regex Numbers() => _numbersRegex ??= new(@"^[0-9]+(,[0-9]+){0,19}$");
        private static Regex? _symptomIdRegex;
        private static partial Regex SymptomId() => _symptomIdRegex ??= new(@"^s[0-9]{3}$", RegexOptions.CultureInvariant);
        private static Regex? _changeIdRegex;
        private static partial Regex ChangeId() => _changeIdRegex ??= new(@"^[a-z]{1,3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant);
    }
}
