namespace Zennerix.Core.Commercial;

/// <summary>
/// 자동 업데이트 판단(<see cref="AutoUpdatePolicy.Decide"/>)의 결과. 값의 순서는 검사 순서와 같고,
/// 내려받기만 실제로 받는다(<see cref="UpdateDecision.Go"/>).
/// </summary>
public enum UpdateAction
{
    /// <summary>자동 업데이트가 꺼져 있음.</summary>
    꺼짐,
    /// <summary>공지 채널이 이 PC 채널과 다름.</summary>
    채널다름,
    /// <summary>설치된 것이 공지와 같거나 더 새것.</summary>
    최신,
    /// <summary>바로 올릴 수 없거나 실패가 너무 많아 자동 시도를 멈춤.</summary>
    차단,
    /// <summary>실패 뒤 기다리는 중.</summary>
    실패대기,
    /// <summary>아직 이 PC 의 배포 차례가 아님.</summary>
    배포대기,
    /// <summary>설치 시간대가 아님.</summary>
    시간대기,
    /// <summary>지금 내려받는다.</summary>
    내려받기,
}
