namespace Zennerix.Core.Remote;

/// <summary>
/// Certificates arrive as PEM text; HeartbeatSeconds is an interval in seconds.
/// </summary>
public sealed record EnrollResponse(string DeviceId, string ClientCertPem, string CaCertPem,
    int HeartbeatSeconds);
