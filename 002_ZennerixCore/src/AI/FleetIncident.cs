namespace Zennerix.Core.AI;

/// <summary>함대에서 보고된 사건 한 건.</summary>
public sealed record FleetIncident(string DeviceId, string TypeId, string Title, DateTime Utc);
