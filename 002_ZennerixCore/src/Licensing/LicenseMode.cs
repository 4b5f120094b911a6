namespace Zennerix.Core.Licensing;

/// <summary>
/// 서버의 이용 상태(<see cref="LicenseCodec.Status(LicenseInfo?, DateOnly, DateOnly, TrialTerms)"/>).
/// Licensed·Free·Trial 은 조치가 열리고, TrialEnded·Expired·Revoked 는 새 PC 등록과 원격 조치가 잠긴다.
/// </summary>
public enum LicenseMode
{
    /// <summary>체험 — 서버 첫 가동부터 체험 일수 동안.</summary>
    Trial,
    /// <summary>정식 라이선스 — 만료일까지.</summary>
    Licensed,
    /// <summary>라이선스 없이 체험 기간이 지남.</summary>
    TrialEnded,
    /// <summary>무료 대수로 기한 없이 계속.</summary>
    Free,
    /// <summary>공급자가 폐기 목록에 올린 라이선스.</summary>
    Revoked,
    /// <summary>라이선스 만료일이 지남.</summary>
    Expired,
}
