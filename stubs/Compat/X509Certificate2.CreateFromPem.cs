// net48 stand-in for X509Certificate2.CreateFromPem(ReadOnlySpan<char>) (.NET 5): the first RFC 7468 "CERTIFICATE" block in the text.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// In namespace System so that the extension is found even where X509Certificate2 is written fully qualified (001 RemoteAgent.cs).
namespace System;

public static class X509Certificate2PemCompat
{
    extension(X509Certificate2)
    {
        /// <summary>
        /// Loads the first PEM block labelled CERTIFICATE; blocks with other labels or bad base64 are skipped.
        /// Throws CryptographicException when there is none.
        /// </summary>
        public static X509Certificate2 CreateFromPem(ReadOnlySpan<char> certPem)
        {
            const string Begin = "-----BEGIN ", Dashes = "-----";
            var text = certPem.ToString();
            for (var at = text.IndexOf(Begin, StringComparison.Ordinal); at >= 0; at = text.IndexOf(Begin, at + 1, StringComparison.Ordinal))
            {
                // The header must start a line or follow white space.
                if (at > 0 && !char.IsWhiteSpace(text[at - 1])) continue;
                var labelStart = at + Begin.Length;
                var labelEnd = text.IndexOf(Dashes, labelStart, StringComparison.Ordinal);
                if (labelEnd < 0) break;
                var label = text.Substring(labelStart, labelEnd - labelStart);
                var footer = "-----END " + label + Dashes;
                var bodyStart = labelEnd + Dashes.Length;
                var bodyEnd = text.IndexOf(footer, bodyStart, StringComparison.Ordinal);
                if (bodyEnd < 0) continue;
                var after = bodyEnd + footer.Length;
                if (after < text.Length && !char.IsWhiteSpace(text[after])) continue;
                if (label != "CERTIFICATE") { at = after - 1; continue; }
                byte[] der;
                try { der = Convert.FromBase64String(text.Substring(bodyStart, bodyEnd - bodyStart)); }
                catch (FormatException) { continue; }
                return new X509Certificate2(der);
            }
            throw new CryptographicException("The contents do not contain a PEM with a CERTIFICATE label, or the content is malformed.");
        }
    }
}
