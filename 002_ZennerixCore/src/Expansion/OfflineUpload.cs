namespace Zennerix.Core.Expansion;

/// <summary>오프라인 분봉 하나를 올린 결과(<see cref="OfflineMetricDelivery.FlushAsync"/>).</summary>
public enum OfflineUploadOutcome
{
    /// <summary>받아들여짐.</summary>
    Accepted,
    /// <summary>같은 값이 이미 있음(재전송) — 받아들여진 것으로 친다.</summary>
    DuplicateAccepted,
    /// <summary>같은 id 에 다른 값 — 대기열에 남는다.</summary>
    Conflict,
    /// <summary>통신 장애·알 수 없는 회신 — 나중에 다시.</summary>
    RetryLater,
    /// <summary>인증 거부 — 다시 등록해야 한다.</summary>
    Unauthorized,
}

/// <summary>분봉 하나를 서버에 올리는 통로(원격 연결이면 <see cref="Remote.RemoteClient.UploadOfflineMetricAsync"/>).</summary>
public interface IOfflineMetricTransport
{
    Task<OfflineUploadOutcome> UploadAsync(OfflineMetricEnvelope metric, CancellationToken ct);
}
