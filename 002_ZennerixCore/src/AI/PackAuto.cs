namespace Zennerix.Core.AI;

/// <summary>학습팩 자동 설치 결정.</summary>
public static class PackAuto
{
    /// <summary>배포 상태 조회 주기.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    public enum Act { None, Pending, Install }

    /// <summary>주기 도달 여부 — 마지막 조회가 없거나 간격이 지났으면 true.
    /// 마지막 시각이 10분 넘게 미래면(시계 어긋남 등) 역시 true.</summary>
    public static bool Due(DateTime? lastUtc, DateTime nowUtc) =>
        lastUtc is null || nowUtc - lastUtc.Value >= Interval
        || lastUtc.Value > nowUtc.AddMinutes(10);

    /// <summary>배포 상태 → 이번에 할 일.
    /// included = 이 PC 가 배포 대상에 들어있는가.
    /// 규칙: 긴급 중지면 무시 / 범위 밖이면 기다림 / 검증 실패면 설치 안 함 /
    /// 검증 통과 + 자동 사전 승인 → 즉시 설치 / 검증 통과 + 승인 필요 → 대기(사람이 한 번 승인).</summary>
    public static (Act act, string text) Decide(DistManifest? m, bool included,
                                                PackVerdict? v, string autoBy)
    {
        if (m is null) return (Act.None, "배포 중인 학습팩 없음");
        // The stop flag is checked before inclusion, so a stopped pack is refused even on targeted
        // PCs.
        if (m.Stopped) return (Act.None, $"{m.PackId} 긴급 중지됨 — 받지 않음");
        if (!included) return (Act.None, $"{m.PackId} 배포 중 ({m.Percent}%) — 이 PC 는 아직 대상 아님");
        // A missing verdict counts as failed verification.
        if (v is null || !v.Ok) return (Act.None, $"{m.PackId} 설치 안 함 — {v?.Text ?? "확인 못 함"}");
        // Any non-blank autoBy counts as pre-approval, while a blank one leaves the pack waiting
        // for one approval.
        return string.IsNullOrWhiteSpace(autoBy)
            ? (Act.Pending, $"새 학습팩 {m.PackId} (순번 {m.Seq}) 대기 — 승인하면 설치")
            : (Act.Install, $"새 학습팩 {m.PackId} (순번 {m.Seq}) 자동 설치 (사전 승인 {autoBy})");
    }
}
