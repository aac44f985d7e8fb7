/*
 * Storage for IP address blocks that can expire. Enforcement checks one exact address with
 * GetActiveByAddressAsync. Administration lists, adds and removes blocks, and a scheduled prune
 * deletes blocks that expired more than keepFor ago.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IBlockedIpRepository
{
    /// <summary>Return the unexpired block for an exact IP address, or null.</summary>
    Task<BlockedIpAddress?> GetActiveByAddressAsync(string ipAddress, CancellationToken ct = default);

    /// <summary>List blocks. Pass activeOnly=true to filter out expired ones.</summary>
    Task<IReadOnlyList<BlockedIpAddress>> GetAllAsync(bool activeOnly, CancellationToken ct = default);

    /// <summary>
    /// Returns the stored block, so the caller gets the persisted instance back after the add.
    /// </summary>
    Task<BlockedIpAddress> AddAsync(BlockedIpAddress block, CancellationToken ct = default);

    /// <summary>
    /// The boolean reports whether a block with that id was removed.
    /// </summary>
    Task<bool> RemoveAsync(Guid id, CancellationToken ct = default);

    /// <summary>Delete blocks whose ExpiresAtUtc has been in the past for longer than keepFor.</summary>
    Task<int> PruneExpiredAsync(TimeSpan keepFor, CancellationToken ct = default);
}
