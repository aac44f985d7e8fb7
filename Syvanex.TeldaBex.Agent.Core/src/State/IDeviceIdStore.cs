namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Persists this agent's device GUID so enrollment is idempotent across
/// restarts.
/// </summary>
public interface IDeviceIdStore
{
    /// <summary>Loads the persisted device id, or <c>null</c> if the agent has never registered.</summary>
    Task<Guid?> ReadAsync(CancellationToken ct = default);

    /// <summary>Writes the device id atomically. Overwrites any existing value.</summary>
    Task WriteAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>Removes the persisted id. Test/diagnostic helper — production code shouldn't call this.</summary>
    Task ClearAsync(CancellationToken ct = default);

    /// <summary>
    /// Writes both the device id and a hardware UUID advisory. Default
    /// implementation drops the hardware UUID — custom implementations override
    /// to persist both.
    /// </summary>
    Task WriteAsync(Guid deviceId, string? hardwareUuid, CancellationToken ct = default)
        => WriteAsync(deviceId, ct);

    /// <summary>
    /// Loads the persisted hardware UUID advisory, or <c>null</c> if the agent
    /// has never registered (or the store has no advisory field). Default
    /// implementation returns <c>null</c>.
    /// </summary>
    Task<string?> ReadHardwareUuidAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);
}
