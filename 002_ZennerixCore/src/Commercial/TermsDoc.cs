namespace Zennerix.Core.Commercial;

using System.Security.Cryptography;
using System.Text;

/// <summary>이용약관 한 벌. <see cref="Sha256"/> 은 본문 바이트로 즉시 계산한다 — 문서 안에 적지 않는다.</summary>
/// <remarks>
/// 해시를 문서에 같이 적으면 그 해시 문자열도 본문 바이트라서 해시가 바뀌고, 그러면 다시 적어야 하고,
/// 다시 적으면 또 바뀐다. 어느 수렴점도 없다. 해시는 항상 본문에서 뽑는다.
/// </remarks>
public sealed record TermsDoc(string Id, string Title, string Version, bool Required, string Text)
{
    /// <summary>본문의 LF 해시 — 다른 어떤 필드의 영향도 받지 않는다.</summary>
    public string Sha256 => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Text.Replace("\r\n", "\n"))));
}

/// <summary>동의 한 건 — 어느 판에 동의했고 그 판의 지문이 무엇이었고 언제.</summary>
public sealed record ConsentItem(string Id, string Version, string Sha256, bool Agreed, DateTime AtUtc);

/// <summary>
/// 동의 기록. 기록이 버전·해시를 같이 남겨 둔다 — 나중에 "무엇에" 동의했는지 증명할 수 있어야 한다.
/// </summary>
public sealed record ConsentRecord(string Edition, List<ConsentItem> Items);

/// <summary>동의 상태 — 빠진 동의와 바뀐 약관.</summary>
public sealed record ConsentStatus(ConsentLevel Level, List<string> Missing, List<string> Changed)
{
    /// <summary>
    /// Only the Level decides this. Terms listed in Changed do not block change unless the level is
    /// Blocked.
    /// </summary>
    public bool CanChange => Level != ConsentLevel.Blocked;
}
