using System.Security.Cryptography;
using System.Text;

namespace Zennerix.Core.Updates;

/// <summary>
/// Isolated release-manifest signature laboratory.
///
/// Ownership: Zennerix.Core.Updates.
/// This class is not registered in DI and is not called by the application.
/// It operates only on in-memory ASCII/JSON manifest bytes supplied by tests.
/// It never reads Zennerix data, updater state, native libraries, logs, peer certificates or network state.
/// </summary>
public static class ReleaseSignatureLab
{
    public const int MaxManifestBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Hashing this label first ties each signature to this manifest format. The trailing NUL ends
    /// the label.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("Zennerix.ReleaseManifest.v1\0");

    private static byte[] Digest(byte[] manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Lengths must be 1 byte to 4 MiB. An ArgumentException thrown here becomes false in
        // Verify.
        if (manifest.Length == 0 || manifest.Length > MaxManifestBytes) throw new ArgumentException("Invalid manifest length");
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        h.AppendData(Domain);
        h.AppendData(manifest);
        return h.GetHashAndReset();
    }

    /// <summary>Creates an RSA-PSS signature over the domain-separated SHA256 digest of a bounded manifest. Requires RSA-3072.</summary>
    public static byte[] Sign(byte[] manifest, RSA privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        if (privateKey.KeySize != 3072) throw new CryptographicException("RSA-3072 required");
        return privateKey.SignHash(Digest(manifest), HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <summary>Returns false for any malformed key/signature/manifest and true only for the supplied raw SPKI key.</summary>
    public static bool Verify(byte[]? manifest, byte[]? signature, byte[]? trustedSpki)
    {
        // 3072 / 8 = 384 bytes, the exact length of an RSA-3072 signature.
        if (manifest is null || signature is null || trustedSpki is null || signature.Length != (3072 / 8) || trustedSpki.Length > 1024 || trustedSpki.Length == 0) return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(trustedSpki, out int read);
            // Requiring read == Length rejects bytes trailing the SPKI. The key size is also
            // pinned to 3072.
            return read == trustedSpki.Length && rsa.KeySize == 3072 && rsa.VerifyHash(Digest(manifest), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Identifier for UI/audit only; it is not an authorization decision.</summary>
    public static string KeyId(byte[] trustedSpki) => Convert.ToHexString(SHA256.HashData(trustedSpki));
}
