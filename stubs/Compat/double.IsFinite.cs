// net48 stand-in for double.IsFinite(double) (.NET Core 2.1).
namespace System;

public static class DoubleCompat
{
    extension(double)
    {
        /// <summary>True for every value that is neither NaN nor an infinity.</summary>
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }
}
