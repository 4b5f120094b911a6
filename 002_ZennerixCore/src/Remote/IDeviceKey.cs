using System.Security.Cryptography.X509Certificates;

namespace Zennerix.Core.Remote;

/// <summary>
/// 이 기기의 개인키. 키는 PC 를 떠나지 않는다 — 등록 때 서명 요청(PKCS#10)만 내보내고, 서버가 발급한
/// 인증서를 쓸 때마다 이 키에 붙여 상호 인증(mTLS)에 쓴다(<see cref="RemoteClient"/>).
/// </summary>
public interface IDeviceKey
{
    /// <summary>이 키로 서명한 인증서 서명 요청(PKCS#10 DER). <paramref name="subject"/> 는 "CN=PC이름" 꼴.</summary>
    byte[] CreateSigningRequest(string subject);

    /// <summary>
    /// 공개 인증서에 이 키를 붙인 새 인증서. 호출한 쪽이 버린다(Dispose). 키와 맞지 않으면 개인키 없는
    /// 인증서(<see cref="X509Certificate2.HasPrivateKey"/> false)가 온다.
    /// </summary>
    X509Certificate2 Attach(X509Certificate2 certificate);

    /// <summary>키가 있는 곳 — 표시용(TPM·소프트웨어 키 저장소).</summary>
    string Storage { get; }
}
