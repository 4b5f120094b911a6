namespace Zennerix.Core.Business;

public sealed record CustomerTenant(string Id, string Name, bool Enabled = true);

public sealed record TenantDevice(string TenantId, string DeviceId, string DisplayName);

public static class TenantAccess
{
    /// <summary>
    /// A disabled actor or blank tenant is always refused, and tenant ids must match exactly, case
    /// included.
    /// </summary>
    public static bool CanRead(string requestedTenant, string actorTenant, bool actorEnabled)
        => actorEnabled && !string.IsNullOrWhiteSpace(requestedTenant)
           && string.Equals(requestedTenant, actorTenant, StringComparison.Ordinal);

    /// <summary>
    /// A disabled actor gets an empty list without the devices being enumerated.
    /// </summary>
    public static IReadOnlyList<TenantDevice> Filter(IEnumerable<TenantDevice> devices, string actorTenant, bool enabled)
        => enabled ? devices.Where(x => CanRead(x.TenantId, actorTenant, enabled)).ToArray() : [];
}

public sealed record ServiceContract(string Id, string TenantId, DateOnly Starts, DateOnly Ends, int MaxDevices, bool Suspended = false);
