using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zennerix.Core.Remote;
using Zennerix.Core.Safety;

namespace DravoRia.Platform;

/// <summary>
/// 원격 연결용 기기 키 — Windows CNG 키 저장소의 ECDSA P-256 키. 만들 때 내보내기 권한을 주지 않으므로
/// 개인키는 이 PC(이 계정의 키 저장소)를 떠나지 않는다. 먼저 TPM, 없으면 소프트웨어 저장소에 둔다.
/// 서버에는 서명 요청(PKCS#10)만 보내고, 받은 기기 인증서는 쓸 때마다 이 키에 붙인다.
/// </summary>
public sealed class CngDeviceKey : IDeviceKey, IDisposable
{
    private const string TpmName = "Microsoft Platform Crypto Provider";
    private const string TpmStorage = "tpm";
    private const string SoftwareStorage = "software";

    private readonly CngKey _key;

    /// <summary>키가 있는 곳 — "tpm" 또는 "software" (remote.json 의 KeyStorage, 열 때 공급자를 고른다).</summary>
    public string Storage { get; }

    private CngDeviceKey(CngKey key, string storage) { _key = key; Storage = storage; }

    private static CngProvider Provider(string storage) =>
        storage == TpmStorage ? new CngProvider(TpmName) : CngProvider.MicrosoftSoftwareKeyStorageProvider;

    /// <summary>새 기기 키. TPM 에 먼저, 안 되면 소프트웨어 저장소에 만든다. 둘 다 안 되면 CryptographicException.</summary>
    public static CngDeviceKey Create(string name)
    {
        // CNG 를 쓰는 부분은 따로 둔 메서드 안에 있다 — CNG 가 없는 런타임의 예외(형식 로드 포함)를 여기서 받는다.
        try { return CreateCore(name); }
        catch (Exception e) when (e is NotImplementedException or PlatformNotSupportedException or TypeLoadException)
        { throw new CryptographicException("이 PC 에서는 Windows 키 저장소(CNG)를 쓸 수 없어 기기 키를 만들지 못했습니다", e); }
    }

    private static CngDeviceKey CreateCore(string name)
    {
        foreach (var storage in new[] { TpmStorage, SoftwareStorage })
        {
            try
            {
                var key = CngKey.Create(CngAlgorithm.ECDsaP256, name, new CngKeyCreationParameters
                {
                    Provider = Provider(storage),
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                });
                return new CngDeviceKey(key, storage);
            }
            catch (CryptographicException) { /* 이 저장소에는 못 만든다. 다음으로 */ }
        }
        throw new CryptographicException("기기 키를 만들지 못했습니다 (TPM·소프트웨어 키 저장소 모두 실패)");
    }

    /// <summary>등록 때 만든 키를 연다. 없거나 열 수 없으면 CryptographicException.</summary>
    public static CngDeviceKey Open(string keyName, string keyStorage)
    {
        try { return OpenCore(keyName, keyStorage); }
        catch (Exception e) when (e is NotImplementedException or PlatformNotSupportedException or TypeLoadException)
        { throw new CryptographicException("이 PC 에서는 Windows 키 저장소(CNG)를 쓸 수 없어 기기 키를 열지 못했습니다", e); }
    }

    private static CngDeviceKey OpenCore(string keyName, string keyStorage)
    {
        var provider = Provider(keyStorage);
        if (!CngKey.Exists(keyName, provider))
            throw new CryptographicException($"기기 키가 없습니다 ({keyName}, {keyStorage})");
        return new CngDeviceKey(CngKey.Open(keyName, provider), keyStorage);
    }

    /// <summary>기기 인증서 서명 요청(PKCS#10, DER). 서버 CA 가 이것으로 기기 인증서를 발급한다.</summary>
    public byte[] CreateSigningRequest(string subject)
    {
        using var ecdsa = new ECDsaCng(_key);
        return new CertificateRequest(subject, ecdsa, HashAlgorithmName.SHA256).CreateSigningRequest();
    }

    /// <summary>서버가 준 기기 인증서(공개 부분)에 이 키를 붙인 인증서. 키와 맞지 않으면 개인키 없는 사본.</summary>
    public X509Certificate2 Attach(X509Certificate2 pub)
    {
        using var ecdsa = new ECDsaCng(_key);
        try { return pub.CopyWithPrivateKey(ecdsa); }
        catch (ArgumentException) { return new X509Certificate2(pub.RawData); }
    }

    /// <summary>키를 지운다(변경 기록·모의 실행을 지남). 지웠으면 true.</summary>
    public Task<bool> DeleteAsync(IChangeExecutor exec, string title, CancellationToken ct) =>
        exec.RunAsync(title, _ => { _key.Delete(); return Task.CompletedTask; }, ct);

    public void Dispose() => _key.Dispose();
}
