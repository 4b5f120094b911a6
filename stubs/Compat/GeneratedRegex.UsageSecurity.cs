// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of UsageSecurity's [GeneratedRegex] methods, a cached Regex of the same pattern and options.
using System.Text.RegularExpressions;

namespace Zennerix.Core.Diagnostics
{
    public static partial class UsageSecurity
    {
        private static Regex? _driveRootRegex;
        private static partial Regex DriveRoot() => _driveRootRegex ??= new(@"^[A-Za-z]:\\?$");
    }
}
