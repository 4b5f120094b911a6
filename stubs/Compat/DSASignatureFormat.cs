// net48 stand-in for System.Security.Cryptography.DSASignatureFormat (.NET 5) and the ECDsa SignData/VerifyData overloads that take it.
using System.Security.Cryptography;

namespace System.Security.Cryptography
{
    /// <summary>Signature encodings: r||s as fixed-size fields (what net48's ECDsa produces) or a DER SEQUENCE of two INTEGERs.</summary>
    public enum DSASignatureFormat
    {
        IeeeP1363FixedFieldConcatenation = 0,
        Rfc3279DerSequence = 1,
    }
}

// In namespace System so that the extensions are in scope wherever the implicit usings are.
namespace System
{
    public static class DSASignatureFormatCompat
    {
        /// <summary>Signs <paramref name="data"/> and returns the signature in <paramref name="signatureFormat"/>.</summary>
        public static byte[] SignData(this ECDsa ecdsa, byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (data is null) throw new ArgumentNullException(nameof(data));
            CheckFormat(signatureFormat);
            var p1363 = ecdsa.SignData(data, hashAlgorithm);
            return signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? p1363 : ToDer(p1363);
        }

        /// <summary>True when <paramref name="signature"/>, in <paramref name="signatureFormat"/>, is valid for <paramref name="data"/>; false for a malformed signature.</summary>
        public static bool VerifyData(this ECDsa ecdsa, byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (data is null) throw new ArgumentNullException(nameof(data));
            if (signature is null) throw new ArgumentNullException(nameof(signature));
            CheckFormat(signatureFormat);
            var fieldSize = (ecdsa.KeySize + 7) / 8;
            var p1363 = signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? signature : FromDer(signature, fieldSize);
            if (p1363 is null || p1363.Length != 2 * fieldSize) return false;
            return ecdsa.VerifyData(data, p1363, hashAlgorithm);
        }

        private static void CheckFormat(DSASignatureFormat format)
        {
            if (format is not (DSASignatureFormat.IeeeP1363FixedFieldConcatenation or DSASignatureFormat.Rfc3279DerSequence))
                throw new ArgumentOutOfRangeException("signatureFormat", format, "Unknown signature format.");
        }

        // r||s -> SEQUENCE { INTEGER r, INTEGER s }
        private static byte[] ToDer(byte[] p1363)
        {
            var half = p1363.Length / 2;
            var r = new byte[half];
            var s = new byte[half];
            Array.Copy(p1363, 0, r, 0, half);
            Array.Copy(p1363, half, s, 0, half);
            return Der.Tlv(0x30, Der.UnsignedInteger(r), Der.UnsignedInteger(s));
        }

        // SEQUENCE { INTEGER r, INTEGER s } -> r||s with each field left-padded to fieldSize; null when malformed.
        private static byte[]? FromDer(byte[] der, int fieldSize)
        {
            try
            {
                var outer = new Der(der);
                var seq = new Der(outer.Read(0x30));
                if (!outer.End) return null;
                var r = seq.ReadUnsignedInteger();
                var s = seq.ReadUnsignedInteger();
                if (!seq.End || r.Length > fieldSize || s.Length > fieldSize) return null;
                var result = new byte[2 * fieldSize];
                r.CopyTo(result, fieldSize - r.Length);
                s.CopyTo(result, 2 * fieldSize - s.Length);
                return result;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }
}
