// net48 stand-in for RSA/ECDsa ImportSubjectPublicKeyInfo and ExportSubjectPublicKeyInfo (.NET Core 3.0): X.509 SPKI DER for RSA and EC P-256/P-384/P-521 keys.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

// In namespace System so that the extensions are in scope wherever the implicit usings are.
namespace System;

public static class SubjectPublicKeyInfoCompat
{
    private static readonly byte[] RsaEncryption = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }; // 1.2.840.113549.1.1.1
    private static readonly byte[] EcPublicKey = { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01 };             // 1.2.840.10045.2.1
    private static readonly byte[] P256 = { 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07 };              // 1.2.840.10045.3.1.7
    private static readonly byte[] P384 = { 0x2B, 0x81, 0x04, 0x00, 0x22 };                                // 1.3.132.0.34
    private static readonly byte[] P521 = { 0x2B, 0x81, 0x04, 0x00, 0x23 };                                // 1.3.132.0.35

    /// <summary>Imports the public key from an X.509 SubjectPublicKeyInfo; bytesRead is the length of that DER value.</summary>
    public static void ImportSubjectPublicKeyInfo(this RSA rsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var (algorithm, parameters, key, read) = ReadSpki(source);
        if (!algorithm.SequenceEqual(RsaEncryption) || (parameters.Length != 0 && !parameters.SequenceEqual(new byte[] { 0x05, 0x00 })))
            throw new CryptographicException("The key is not an RSA SubjectPublicKeyInfo.");
        var seq = new Der(key);
        var inner = new Der(seq.Read(0x30));
        if (!seq.End) throw Der.Corrupt();
        var modulus = inner.ReadUnsignedInteger();
        var exponent = inner.ReadUnsignedInteger();
        if (!inner.End) throw Der.Corrupt();
        rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
        bytesRead = read;
    }

    /// <summary>Imports the public key from an X.509 SubjectPublicKeyInfo; bytesRead is the length of that DER value.</summary>
    public static void ImportSubjectPublicKeyInfo(this ECDsa ecdsa, ReadOnlySpan<byte> source, out int bytesRead)
    {
        var (algorithm, parameters, point, read) = ReadSpki(source);
        if (!algorithm.SequenceEqual(EcPublicKey)) throw new CryptographicException("The key is not an EC SubjectPublicKeyInfo.");
        var p = new Der(parameters);
        var curveOid = p.Read(0x06);
        if (!p.End) throw Der.Corrupt();
        ECCurve curve;
        if (curveOid.SequenceEqual(P256)) curve = ECCurve.NamedCurves.nistP256;
        else if (curveOid.SequenceEqual(P384)) curve = ECCurve.NamedCurves.nistP384;
        else if (curveOid.SequenceEqual(P521)) curve = ECCurve.NamedCurves.nistP521;
        else throw new CryptographicException("The EC curve is not supported.");
        // Only the uncompressed point form (0x04 || X || Y) is accepted, as in .NET.
        if (point.Length < 3 || point[0] != 0x04 || point.Length % 2 == 0) throw Der.Corrupt();
        var size = (point.Length - 1) / 2;
        ecdsa.ImportParameters(new ECParameters
        {
            Curve = curve,
            Q = new ECPoint { X = point.Skip(1).Take(size).ToArray(), Y = point.Skip(1 + size).ToArray() },
        });
        bytesRead = read;
    }

    /// <summary>The public key as a DER X.509 SubjectPublicKeyInfo (rsaEncryption, NULL parameters).</summary>
    public static byte[] ExportSubjectPublicKeyInfo(this RSA rsa)
    {
        var p = rsa.ExportParameters(false);
        var key = Der.Tlv(0x30, Der.UnsignedInteger(p.Modulus!), Der.UnsignedInteger(p.Exponent!));
        return WriteSpki(Der.Tlv(0x06, RsaEncryption), new byte[] { 0x05, 0x00 }, key);
    }

    /// <summary>The public key as a DER X.509 SubjectPublicKeyInfo (id-ecPublicKey, named curve, uncompressed point).</summary>
    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa ecdsa)
    {
        var p = ecdsa.ExportParameters(false);
        if (!p.Curve.IsNamed) throw new CryptographicException("Only named curves can be exported.");
        var curve = CurveOid(p.Curve.Oid);
        var point = new byte[1 + p.Q.X!.Length + p.Q.Y!.Length];
        point[0] = 0x04;
        p.Q.X.CopyTo(point, 1);
        p.Q.Y.CopyTo(point, 1 + p.Q.X.Length);
        return WriteSpki(Der.Tlv(0x06, EcPublicKey), Der.Tlv(0x06, curve), point);
    }

    // Windows reports curves by value or by CNG name ("nistP256"/"ECDSA_P256"), so both are matched.
    private static byte[] CurveOid(Oid oid)
    {
        bool Is(string value, params string[] names) => oid.Value == value || names.Contains(oid.FriendlyName, StringComparer.OrdinalIgnoreCase);
        if (Is("1.2.840.10045.3.1.7", "nistP256", "ECDSA_P256", "secp256r1")) return P256;
        if (Is("1.3.132.0.34", "nistP384", "ECDSA_P384", "secp384r1")) return P384;
        if (Is("1.3.132.0.35", "nistP521", "ECDSA_P521", "secp521r1")) return P521;
        throw new CryptographicException("The EC curve is not supported.");
    }

    // SubjectPublicKeyInfo ::= SEQUENCE { algorithm SEQUENCE { OID, parameters ANY OPTIONAL }, subjectPublicKey BIT STRING }
    private static (byte[] Algorithm, byte[] Parameters, byte[] Key, int BytesRead) ReadSpki(ReadOnlySpan<byte> source)
    {
        var outer = new Der(source.ToArray());
        var spki = new Der(outer.Read(0x30));
        var read = outer.Position;
        var algId = new Der(spki.Read(0x30));
        var algorithm = algId.Read(0x06);
        var parameters = algId.Rest();
        var bits = spki.Read(0x03);
        if (!spki.End || bits.Length < 1 || bits[0] != 0) throw Der.Corrupt();
        return (algorithm, parameters, bits.Skip(1).ToArray(), read);
    }

    private static byte[] WriteSpki(byte[] algorithmOid, byte[] parameters, byte[] key)
        => Der.Tlv(0x30, Der.Tlv(0x30, algorithmOid, parameters), Der.Tlv(0x03, new byte[] { 0 }, key));
}

/// <summary>Minimal DER reader/writer (definite, minimal lengths) for the SPKI and ECDSA signature helpers.</summary>
internal sealed class Der(byte[] data)
{
    public int Position { get; private set; }
    public bool End => Position == data.Length;

    public static CryptographicException Corrupt() => new("ASN1 corrupted data.");

    /// <summary>Reads one value with the given tag and returns its contents.</summary>
    public byte[] Read(byte tag)
    {
        if (End || data[Position] != tag) throw Corrupt();
        return ReadAny();
    }

    public byte[] ReadAny()
    {
        if (data.Length - Position < 2) throw Corrupt();
        if ((data[Position] & 0x1F) == 0x1F) throw Corrupt(); // no multi-byte tags here
        var i = Position + 1;
        int length = data[i++];
        if (length >= 0x80)
        {
            var n = length & 0x7F;
            if (n == 0 || n > 3 || data.Length - i < n || data[i] == 0) throw Corrupt();
            length = 0;
            for (var k = 0; k < n; k++) length = (length << 8) | data[i++];
            if (length < 0x80) throw Corrupt();
        }
        if (data.Length - i < length) throw Corrupt();
        var contents = new byte[length];
        Array.Copy(data, i, contents, 0, length);
        Position = i + length;
        return contents;
    }

    public byte[] Rest()
    {
        var rest = data.Skip(Position).ToArray();
        Position = data.Length;
        return rest;
    }

    /// <summary>Reads a non-negative minimal INTEGER and returns its magnitude without the sign byte.</summary>
    public byte[] ReadUnsignedInteger()
    {
        var v = Read(0x02);
        if (v.Length == 0 || (v[0] & 0x80) != 0) throw Corrupt();
        if (v.Length > 1 && v[0] == 0 && (v[1] & 0x80) == 0) throw Corrupt();
        return v[0] == 0 && v.Length > 1 ? v.Skip(1).ToArray() : v;
    }

    public static byte[] UnsignedInteger(byte[] magnitude)
    {
        var start = 0;
        while (start < magnitude.Length - 1 && magnitude[start] == 0) start++;
        var v = magnitude.Skip(start).ToList();
        if (v.Count == 0) v.Add(0);
        if ((v[0] & 0x80) != 0) v.Insert(0, 0);
        return Tlv(0x02, v.ToArray());
    }

    public static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var length = parts.Sum(p => p.Length);
        var result = new List<byte>(length + 6) { tag };
        if (length < 0x80) result.Add((byte)length);
        else
        {
            var bytes = new List<byte>();
            for (var l = length; l > 0; l >>= 8) bytes.Insert(0, (byte)l);
            result.Add((byte)(0x80 | bytes.Count));
            result.AddRange(bytes);
        }
        foreach (var p in parts) result.AddRange(p);
        return result.ToArray();
    }
}
