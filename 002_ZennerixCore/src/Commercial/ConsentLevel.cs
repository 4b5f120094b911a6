namespace Zennerix.Core.Commercial;

/// <summary>약관 동의 상태가 허용하는 정도(<see cref="TermsConsent.Check"/>).</summary>
public enum ConsentLevel
{
    /// <summary>모든 항목에 지금 판으로 동의함.</summary>
    Full,
    /// <summary>필수는 동의했고 선택 항목만 빠졌거나 바뀜.</summary>
    ReadOnly,
    /// <summary>필수 항목이 빠졌거나 바뀜 — 다시 동의해야 한다.</summary>
    Blocked,
}
