namespace Zennerix.Core.AI;

/// <summary>
/// 보안 사건의 단계. 순서가 곧 심각도다 (정보 &lt; 주의 &lt; 경고 &lt; 위험) — 비교 연산으로 "이상"을 판정한다.
/// 파일에는 이름으로 남긴다 (emergency_policy.json·ai_state.json).
/// </summary>
public enum SecLevel { 정보, 주의, 경고, 위험 }

/// <summary>
/// 보안 사건의 상태. 탐지 → 알림 → (승인 | 거부 | 만료) → (조치완료 | 조치실패) → (되돌림) → 종료.
/// 전이는 <see cref="SecurityIncident"/>의 메서드만 한다.
/// </summary>
public enum SecState { 감지, 알림, 승인, 거부, 만료, 조치완료, 조치실패, 되돌림, 종료 }

/// <summary>
/// 방어 조치를 실제로 실행·되돌리는 쪽(Windows 구현은 앱에 있다). 결과는 성공 여부와 사람이 읽을 설명.
/// </summary>
public interface ISecurityActionRunner
{
    Task<(bool Ok, string Msg)> RunAsync(SecAction action);
    Task<(bool Ok, string Msg)> RevertAsync(SecAction action);
}
