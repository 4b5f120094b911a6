namespace Zennerix.Core.Diagnostics;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 보안 센터(Windows Security Center)가 알려주는 백신 상태의 해석. 읽기(
/// SecurityCenterProbe)와 떼어 순수 함수로 둬서 단위 테스트로 못 박는다 — 실기 검증에서
/// 암호화 드라이브의 모든 드라이브가 파괴/복구로 잡혔는데, 원인이 보안 제품(여기선 Norton
/// LiveProtect)을 Defender로 오인해 TPM+PIN으로 돌린 것이었다. 이 경계가 틀리면 또 그렇게
/// 동작한다.
///
/// productState(u32)는 WMI 문서상 AV_ProductState다: bit[8..16]은 보호 서비스 상태
/// 코드(0x10/0x11 실행 중), bit[0..8]은 시그니처 상태(0x00 최신, 0x10 오래됨)다.
/// </summary>
public static class AntivirusState
{
    /// <summary>Windows Security Center가 백신으로 인정하는 내장 제품. 이것만으로는
    /// 보안 제품이 없는 것과 구분되지 않는다(텔레메트리 프로브가 알려준 사실)</summary>
    public static bool IsDefender(string name) =>
        name.Contains("Defender", StringComparison.OrdinalIgnoreCase)
        || (name.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)
            && name.Contains("Antivirus", StringComparison.OrdinalIgnoreCase));

    public static Product Decode(string name, uint productState)
    {
        // Bits 8–15 hold the service state code, and anything above bit 15 is ignored. Example:
        // 0x061100 >> 8 = 0x0611, masked to 0x11, which means running.
        uint stateCode = (productState >> 8) & 0xFFu;
        uint signature = productState & 0xFFu;

        // Any other code, including 0x00 and 0x01, counts as not running.
        bool serviceRunning = stateCode is 0x10 or 0x11;
        bool signaturesCurrent = signature == 0x00;

        return new Product(name.Trim(), serviceRunning, signaturesCurrent);
    }

    /// <summary>실제로 설치된 서드파티 백신. 보안 센터가 Defender를 유일한 백신인 것처럼
    /// 내보내면 없는 것으로 본다</summary>
    public static List<Product> ThirdParty(IEnumerable<Product>? products) =>
        products?.Where(p => !p.IsDefender).ToList() ?? [];

    public sealed record Product(string Name, bool Enabled, bool UpToDate)
    {
        public bool IsDefender => AntivirusState.IsDefender(Name);
    }

    /// <summary>
    /// Signature freshness is shown only when real-time protection is on, so a disabled product
    /// gets no definitions note.
    /// </summary>
    public static string Line(Product p) =>
        $"{p.Name} — 실시간 보호 {(p.Enabled ? "켜짐" : "꺼짐")}"
        + (p.Enabled ? p.UpToDate ? " · 정의 최신" : " · 정의 오래됨" : "")
        + " (Windows 보안 센터 기준)";

    /// <summary>실제로 방어에 기여하는 서드파티 백신 — 실시간 보호가 켜진 것만.
    /// 하나라도 있으면 보호된 것으로 취급한다</summary>
    public static Product? ActiveThirdParty(IEnumerable<Product>? products) =>
        products?.FirstOrDefault(p => !p.IsDefender && p.Enabled);

    /// <summary>이 머신의 백신 보호 상태. Defender 실시간 보호는 적극 확인. 없으면 — Norton
    /// LiveProtect 같은 보안 제품은 WMI에 보고되지 않아 Defender 레지스트리가 거짓이 나와
    /// 보호된 머신이 백신 없음으로 읽혔다 — 보안 센터의 서드파티 백신으로 확인한다. 센터까지
    /// 없으면 양성 증거가 없는 것(Defender 값 그대로)</summary>
    public static bool? Protected(bool? defenderRealtime, IEnumerable<Product>? products)
    {
        // Defender's own confirmation wins first. After that, one enabled third-party product is
        // enough even when Defender reports false or null.
        if (defenderRealtime == true) return true;
        if (ActiveThirdParty(products) != null) return true;
        // False or null passes through unchanged, so null keeps meaning "no evidence" rather than
        // "unprotected".
        return defenderRealtime;
    }
}
