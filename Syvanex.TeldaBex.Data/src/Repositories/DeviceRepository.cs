/*
 * Reads and writes agent devices and their heartbeats through the shared EF Core context. Lookups
 * and lists order devices by Fqdn, and QueryPagedAsync builds one query from optional filters,
 * counts it, then fetches a single page. Online and Unreachable are derived from the time of the
 * last heartbeat against a cutoff rather than read from the stored status, and the paged filter
 * and the status summary use the same rule. Add, update and heartbeat writes are saved with
 * SaveChangesAsync, while purge and delete run set-based deletes that skip change tracking.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class DeviceRepository(TeldaBexDbContext db) : IDeviceRepository
{
    /// <summary>
    /// Loads the device with its group (as the paged list does), or null when none exists.
    /// </summary>
    public Task<Device?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.Devices.Include(d => d.Group).FirstOrDefaultAsync(d => d.Id == id, ct);

    public Task<Device?> GetByFqdnAsync(string fqdn, CancellationToken ct = default)
        => db.Devices.FirstOrDefaultAsync(d => d.Fqdn == fqdn, ct);

    public Task<Device?> GetByHardwareUuidAsync(string uuid, CancellationToken ct = default)
        => db.Devices.FirstOrDefaultAsync(d => d.HardwareUuid == uuid, ct);

    public async Task<IReadOnlyList<Device>> GetAllAsync(CancellationToken ct = default)
        => await db.Devices.OrderBy(d => d.Fqdn).ToListAsync(ct);

    public async Task<IReadOnlyList<Device>> GetActiveAsync(CancellationToken ct = default)
        => await db.Devices
            .Where(d => d.IsActive && !d.IsDecommissioned)
            .OrderBy(d => d.Fqdn)
            .ToListAsync(ct);

    /// <summary>
    /// A device that has never sent a heartbeat (null) counts as inactive, as does one whose last
    /// heartbeat is before the threshold.
    /// </summary>
    public async Task<IReadOnlyList<Device>> GetInactiveHeartbeatAsync(DateTime threshold, CancellationToken ct = default)
        => await db.Devices
            .Where(d => d.IsActive && !d.IsDecommissioned && (d.LastHeartbeatAt == null || d.LastHeartbeatAt < threshold))
            .ToListAsync(ct);

    /// <summary>
    /// Counts every device that is not decommissioned, whatever IsActive holds, so it can exceed
    /// the number GetActiveAsync returns.
    /// </summary>
    public Task<int> CountActiveAsync(CancellationToken ct = default)
        => db.Devices.CountAsync(d => !d.IsDecommissioned, ct);

    public async Task<(IReadOnlyList<Device> Items, int Total)> QueryPagedAsync(
        DeviceListFilter filter,
        CancellationToken ct = default)
    {
        // Group is included so pages carry it and the search can match group names; each filter
        // below adds a Where clause, and EF combines them with AND.
        var query = db.Devices.Include(d => d.Group).AsQueryable();

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // ILike is PostgreSQL's case-insensitive LIKE, and every match passes a backslash as
            // its escape character.
            var pattern = LikePatternHelper.ContainsPattern(filter.Search);
            query = query.Where(d =>
                EF.Functions.ILike(d.Fqdn, pattern, "\\")
                || (d.Domain != null && EF.Functions.ILike(d.Domain, pattern, "\\"))
                || (d.Group != null && EF.Functions.ILike(d.Group.Name, pattern, "\\")));
        }

        // UngroupedOnly takes precedence, so a GroupId set alongside it is ignored.
        if (filter.UngroupedOnly)
            query = query.Where(d => d.GroupId == null);
        else if (filter.GroupId is { } groupId)
            query = query.Where(d => d.GroupId == groupId);

        if (!string.IsNullOrWhiteSpace(filter.Platform))
        {
            var pattern = LikePatternHelper.ContainsPattern(filter.Platform);
            query = query.Where(d =>
                EF.Functions.ILike(d.Platform ?? "", pattern, "\\")
                || (d.OsVersion != null && EF.Functions.ILike(d.OsVersion, pattern, "\\")));
        }

        if (!string.IsNullOrWhiteSpace(filter.AgentVersion))
        {
            var pattern = LikePatternHelper.ContainsPattern(filter.AgentVersion);
            query = query.Where(d =>
                d.AgentVersion != null && EF.Functions.ILike(d.AgentVersion, pattern, "\\"));
        }

        if (filter.Status is { } st)
        {
            // The cutoff is computed once in UTC. Devices that are Disabled, PendingReenroll or
            // PendingDelete are excluded from both derived states, so each device lands in at most
            // one of them. For example, if the window were five minutes at 12:00, a heartbeat at
            // 11:57 is Online and one at 11:54 is Unreachable.
            var cutoff = DateTime.UtcNow - DeviceStatusRules.OnlineWindow;
            switch (st)
            {
                case AgentStatus.Online:
                    query = query.Where(d =>
                        d.AgentStatus != AgentStatus.Disabled
                        && d.AgentStatus != AgentStatus.PendingReenroll
                        && d.AgentStatus != AgentStatus.PendingDelete
                        && d.LastHeartbeatAt != null
                        && d.LastHeartbeatAt >= cutoff);
                    break;
                case AgentStatus.Unreachable:
                    query = query.Where(d =>
                        d.AgentStatus != AgentStatus.Disabled
                        && d.AgentStatus != AgentStatus.PendingReenroll
                        && d.AgentStatus != AgentStatus.PendingDelete
                        && (d.LastHeartbeatAt == null || d.LastHeartbeatAt < cutoff));
                    break;
                // Any other status is matched against the stored AgentStatus exactly.
                default:
                    query = query.Where(d => d.AgentStatus == st);
                    break;
            }
        }

        // The total is counted before paging, so it covers every matching row.
        var total = await query.CountAsync(ct);
        // Page and size are clamped to at least 1, so page 0 acts as page 1. Page 3 with size 25
        // skips 50 rows and takes 25.
        var page = Math.Max(1, filter.Page);
        var size = Math.Max(1, filter.PageSize);

        var items = await query
            .OrderBy(d => d.Fqdn)
            .Skip((page - 1) * size)
            .Take(size)
            .ToListAsync(ct);

        return (items, total);
    }

    public async Task<DeviceStatusSummary> GetStatusSummaryAsync(CancellationToken ct = default)
    {
        // Six separate queries run one after another, so the counts are not one snapshot. When no
        // rows change between them, the last five add up to total, because Online and Unreachable
        // split all remaining devices.
        var cutoff = DateTime.UtcNow - DeviceStatusRules.OnlineWindow;
        var total = await db.Devices.CountAsync(ct);
        var disabled = await db.Devices.CountAsync(d => d.AgentStatus == AgentStatus.Disabled, ct);
        var pendingReenroll = await db.Devices.CountAsync(d => d.AgentStatus == AgentStatus.PendingReenroll, ct);
        var pendingDelete = await db.Devices.CountAsync(d => d.AgentStatus == AgentStatus.PendingDelete, ct);
        var online = await db.Devices.CountAsync(d =>
            d.AgentStatus != AgentStatus.Disabled
            && d.AgentStatus != AgentStatus.PendingReenroll
            && d.AgentStatus != AgentStatus.PendingDelete
            && d.LastHeartbeatAt != null
            && d.LastHeartbeatAt >= cutoff, ct);
        var unreachable = await db.Devices.CountAsync(d =>
            d.AgentStatus != AgentStatus.Disabled
            && d.AgentStatus != AgentStatus.PendingReenroll
            && d.AgentStatus != AgentStatus.PendingDelete
            && (d.LastHeartbeatAt == null || d.LastHeartbeatAt < cutoff), ct);
        return new DeviceStatusSummary(total, online, unreachable, disabled, pendingReenroll, pendingDelete);
    }

    public async Task SaveAsync(Device device, CancellationToken ct = default)
    {
        db.Devices.Add(device);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(Device device, CancellationToken ct = default)
    {
        // Update marks the entity as modified, so every column is written, not only those that
        // changed.
        db.Devices.Update(device);
        await db.SaveChangesAsync(ct);
    }

    public async Task AddHeartbeatAsync(DeviceHeartbeat heartbeat, CancellationToken ct = default)
    {
        // The heartbeat insert and the device's LastHeartbeatAt change are saved in one
        // SaveChangesAsync. If no device has that id, the heartbeat is still queued and only the
        // device update is skipped.
        db.DeviceHeartbeats.Add(heartbeat);
        var device = await db.Devices.FindAsync(new object[] { heartbeat.DeviceId }, ct);
        if (device != null)
        {
            device.LastHeartbeatAt = heartbeat.ReceivedAt;
            db.Devices.Update(device);
        }
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// ExecuteDeleteAsync issues one DELETE without loading rows, returns the number removed, and
    /// leaves already tracked entities untouched.
    /// </summary>
    public Task<int> PurgeOldHeartbeatsAsync(DateTime olderThan, CancellationToken ct = default)
        => db.DeviceHeartbeats
            .Where(h => h.ReceivedAt < olderThan)
            .ExecuteDeleteAsync(ct);

    /// <summary>
    /// An unknown id deletes zero rows and raises no error.
    /// </summary>
    public Task DeleteAsync(Guid id, CancellationToken ct = default)
        => db.Devices.Where(d => d.Id == id).ExecuteDeleteAsync(ct);
}
