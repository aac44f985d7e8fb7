/*
 * Stores managed devices and their heartbeat history. Lookups by id, FQDN or hardware UUID may
 * return null. List queries return read-only snapshots. Heartbeats are appended as separate
 * DeviceHeartbeat rows rather than written onto the Device, and PurgeOldHeartbeatsAsync trims
 * them.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IDeviceRepository
{
    Task<Device?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<Device?> GetByFqdnAsync(string fqdn, CancellationToken ct = default);
    Task<Device?> GetByHardwareUuidAsync(string uuid, CancellationToken ct = default);
    Task<IReadOnlyList<Device>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Device>> GetActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns Active devices whose LastHeartbeat is non-null and older than
    /// <paramref name="threshold"/>.
    /// </summary>
    Task<IReadOnlyList<Device>> GetInactiveHeartbeatAsync(DateTime threshold, CancellationToken ct = default);

    Task<int> CountActiveAsync(CancellationToken ct = default);
    Task SaveAsync(Device device, CancellationToken ct = default);
    Task UpdateAsync(Device device, CancellationToken ct = default);
    Task AddHeartbeatAsync(DeviceHeartbeat heartbeat, CancellationToken ct = default);
    /// <summary>
    /// Returns how many heartbeat rows were removed; with olderThan set to now minus 30 days, only
    /// heartbeats before that cutoff go.
    /// </summary>
    Task<int> PurgeOldHeartbeatsAsync(DateTime olderThan, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Items holds only the current page while Total counts every device matching the filter, so 45
    /// matches at 20 per page gives 3 pages.
    /// </summary>
    Task<(IReadOnlyList<Device> Items, int Total)> QueryPagedAsync(DeviceListFilter filter, CancellationToken ct = default);
    Task<DeviceStatusSummary> GetStatusSummaryAsync(CancellationToken ct = default);
}
