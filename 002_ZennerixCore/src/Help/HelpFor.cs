namespace Zennerix.Core.Help;

/// <summary>
/// 설명서 주제를 읽는 사람. 비트 묶음이라 한 주제가 여럿에게 보일 수 있다(<see cref="Manual.For"/>).
/// </summary>
[Flags]
public enum HelpFor
{
    /// <summary>PC 를 쓰는 사람.</summary>
    User = 1,
    /// <summary>회사 관리자(웹 콘솔·서버).</summary>
    Admin = 2,
    /// <summary>공급자(LORMEVAN Labs 운영).</summary>
    Supplier = 4,
    /// <summary>PC 프로그램의 도움말을 보는 사람 — 사용자와 회사 관리자.</summary>
    Operator = User | Admin,
    /// <summary>모두.</summary>
    All = User | Admin | Supplier,
}
