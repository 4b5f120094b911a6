namespace Zennerix.Core.Licensing;

/// <summary>발급 대장 한 줄의 오늘 상태(<see cref="LicenseLedger.State"/>).</summary>
public enum LedgerState
{
    /// <summary>유효 — 만료까지 <see cref="LicenseLedger.SoonDays"/>일보다 많이 남음.</summary>
    Valid,
    /// <summary>곧 만료 — 만료까지 <see cref="LicenseLedger.SoonDays"/>일 이하.</summary>
    ExpiringSoon,
    /// <summary>시작 전 — 시작일이 아직 오지 않음.</summary>
    NotStarted,
    /// <summary>만료 — 만료일이 지남.</summary>
    Expired,
    /// <summary>폐기.</summary>
    Revoked,
}
