// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of each [GeneratedRegex] method in Zennerix.Core, a cached Regex of the same pattern and options.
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

namespace Zennerix.Core.Symptoms
{
    public static partial class SymptomMatcher
    {
        private static Regex? _junkRegex;
        private static partial Regex Junk() => _junkRegex ??= new(@"[\s\p{P}\p{S}]+");
    }
}

namespace Zennerix.Core.Licensing
{
    public sealed partial class LicenseLedger
    {
        private static Regex? _safeCharsRegex;
        private static partial Regex SafeChars() => _safeCharsRegex ??= new(@"[^\p{L}\p{N}\-_]");
    }
}

namespace Zennerix.Core.Diagnostics
{
    public static partial class SecurityPosture0230
    {
        private static Regex? _driveRootRegex;
        private static partial Regex DriveRoot() => _driveRootRegex ??= new(@"^[A-Za-z]:\\?$");
    }
}

namespace Zennerix.Core.Help
{
    public static partial class ManualRender
    {
        private static Regex? _boldRegex;
        private static partial Regex Bold() => _boldRegex ??= new("\\*\\*(.+?)\\*\\*");
        private static Regex? _codeRegex;
        private static partial Regex Code() => _codeRegex ??= new("`(.+?)`");
        private static Regex? _whereRegex;
        private static partial Regex Where() => _whereRegex ??= new("^\\[([^\\]]{1,20})\\]\\s*");
    }
}
