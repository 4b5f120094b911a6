// net48 stand-in for the [GeneratedRegex] source generator: the implementing part of ManualRender's [GeneratedRegex] methods, a cached Regex of the same pattern and options.
using System.Text.RegularExpressions;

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
