using Zennerix.Core.Diagnostics;

namespace Zennerix.Core.Monitoring;

/// <summary>이벤트 로그·서비스·디스크에서 수집한 건강 신호 — Stability Index의 입력.</summary>
public sealed class HealthSignals
{
    public List<string> AppCrashes { get; } = new();          // 지난 24시간
    public List<string> AppHangs { get; } = new();            // 지난 24시간
    public int UnexpectedShutdowns { get; set; }              // 지난 7일
    public List<int> WheaIds { get; } = new();                // 지난 14일(EventId)
    public List<string> UpdateFailures { get; } = new();      // 지난 30일
    public List<string> StoppedServices { get; } = new();     // 보호해야 하는 서비스 중 실행 중지
    /// <summary>읽지 못한 기록(<see cref="Events"/>, <see cref="Services"/>) — 그 수치는 0 이 아니라 모름이다.</summary>
    public List<string> Unread { get; } = new();
    public const string Events = "이벤트 기록", Services = "서비스 상태";
    /// <summary>
    /// Unlike the lists above, Disks and FirewallOffProfiles have no initializer and stay null
    /// until assigned, so readers must check for null.
    /// </summary>
    public List<PhysicalDiskInfo> Disks { get; set; }
    public NetCheck? Net { get; set; }
    public double? ClockOffsetSeconds { get; set; }
    public bool? DefenderRealTime { get; set; }
    public int? DefenderSignatureAgeDays { get; set; }
    public List<string> FirewallOffProfiles { get; set; }
    /// <summary>도메인 정책으로 방화벽이 통제되는지. 네트워크 프로파일의 꺼짐은 정상으로 간주.</summary>
    public bool FirewallPolicyManaged { get; set; }
}
