using System.Security.Cryptography;
using Zennerix.Core.Remote;

namespace DravoRia.Platform;

/// <summary>
/// 관리자 서명용 개인키. 만들 때 내보내기 정책에서 빼버렸으므로 옮길 수 없고,
/// 그 관리자 계정 안에서만 서명할 수 있다(다른 관리자는 서명 불가).
/// 먼저 TPM, 없으면 소프트웨어 저장소에 둔다.
/// </summary>
public sealed class AdminSigningKey : IActionSigner, IDisposable
{
    public const string KeyName = "Zennerix-Admin-Signing";
    /// <summary>
    /// Named provider for TPM-backed keys.
    /// </summary>
    private static readonly CngProvider Tpm = new("Microsoft Platform Crypto Provider");

    private readonly CngKey _key;
    public string Storage { get; }

    private AdminSigningKey(CngKey key, string storage) { _key = key; Storage = storage; }

    /// <summary>이미 만들어 둔 키를 연다. 없으면 null.</summary>
    public static AdminSigningKey? Open()
    {
        // TPM is tried first and the first provider that holds KeyName wins. A provider that
        // throws, for example when there is no TPM, is skipped.
        foreach (var (provider, label) in new (CngProvider, string)[]
                 { (Tpm, "TPM"), (CngProvider.MicrosoftSoftwareKeyStorageProvider, "소프트웨어 키 저장소") })
        {
            try
            {
                if (CngKey.Exists(KeyName, provider))
                    return new AdminSigningKey(CngKey.Open(KeyName, provider), label);
            }
            catch (Exception e) when (e is CryptographicException or NotImplementedException or PlatformNotSupportedException) { /* 이 공급자로는 못 연다. 다음으로 */ }
        }
        return null;
    }

    /// <summary>새로 만든다. 개인키에는 내보내기 권한을 주지 않는다.</summary>
    public static AdminSigningKey Create()
    {
        foreach (var (provider, label) in new (CngProvider, string)[]
                 { (Tpm, "TPM"), (CngProvider.MicrosoftSoftwareKeyStorageProvider, "소프트웨어 키 저장소") })
        {
            try
            {
                // Without the MachineKey flag the key belongs to the current user. If TPM creation
                // throws for any reason, including the name already existing there, the software
                // provider is tried next.
                var key = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
                {
                    Provider = provider,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                });
                return new AdminSigningKey(key, label);
            }
            catch (Exception e) when (e is CryptographicException or NotImplementedException or PlatformNotSupportedException) { /* 다음 */ }
        }
        // Reached only after both providers failed.
        throw new CryptographicException("서명 키를 만들지 못했습니다");
    }

    /// <summary>X.509 SubjectPublicKeyInfo. 다른 쪽이 이것으로만 검증하고 비공개키가 필요 없다.</summary>
    public byte[] PublicKey
    {
        get
        {
            using var ecdsa = new ECDsaCng(_key);
            return ecdsa.ExportSubjectPublicKeyInfo();
        }
    }

    public string Fingerprint => ActionSigning.Fingerprint(PublicKey);

    public byte[] Sign(byte[] data)
    {
        using var ecdsa = new ECDsaCng(_key);
        // For P-256 the fixed-field format is r||s, 32 bytes each, giving 64 bytes rather than
        // DER.
        return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public void Dispose() => _key.Dispose();
}
