using System.Text.Json;

namespace Zennerix.Core.AI
{
    /// <summary>
    /// <para>관리자가 긴급 상황 전에 정해 둔 조치 정책.</para>
    /// <para>이 정책에 맞는 사건은 사람의 응답을 기다리지 않고 정책 이름으로 승인된다.</para>
    /// </summary>
    public sealed record EmergencyPolicy(
        int      Version,
        string   PolicyId,         // 승인 기록에 남는 정책 이름
        bool     Enabled,
        SecLevel MinLevel,
        string[] Allowed,
        DateTime ExpiresUtc);      // 오래된 정책을 건 채 잊지 않게
}
