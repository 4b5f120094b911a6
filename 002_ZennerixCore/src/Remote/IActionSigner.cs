namespace Zennerix.Core.Remote;

/// <summary>
/// 서명 키 하나. 개인키는 이 뒤에 숨어 있고 밖으로는 공개키와 서명만 나온다 — ECDSA P-256,
/// 서명은 IEEE-P1363 (r||s) 64바이트(<see cref="ActionSigning"/>).
/// 원격 조치 응답, 라이선스·폐기 목록, 갱신 코드, 긴급 정책, 서명 대기열 확인 머리글이 모두 이것으로 서명한다.
/// </summary>
public interface IActionSigner
{
    /// <summary>공개키 SubjectPublicKeyInfo (SPKI DER). 지문은 <see cref="ActionSigning.Fingerprint"/>.</summary>
    byte[] PublicKey { get; }

    /// <summary><paramref name="data"/> 바이트 그대로에 대한 SHA-256 서명(P1363).</summary>
    byte[] Sign(byte[] data);
}
