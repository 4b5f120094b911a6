// net48 stand-in for string.Create(IFormatProvider?, interpolated string) (.NET 6): formats the holes with the given provider.
namespace System;

public static class StringCreateCompat
{
    extension(string)
    {
        /// <summary>Formats <paramref name="handler"/> with <paramref name="provider"/> (e.g. the invariant culture).</summary>
        public static string Create(IFormatProvider? provider, FormattableString handler) => handler.ToString(provider);
    }
}
