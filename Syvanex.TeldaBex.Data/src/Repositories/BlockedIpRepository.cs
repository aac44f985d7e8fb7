/*
 * Stores blocks of IP addresses in the database context. A row counts as active when its expiry is
 * null or in the future. Adding a block for an address that is already actively blocked merges
 * into that row instead of inserting a second one. Pruning bulk-deletes rows whose expiry passed
 * more than a retention span ago, and every write saves at once.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

/// <summary>
/// Repository for IP addresses blocked by the brute-force guard.
/// </summary>
public class BlockedIpRepository : IBlockedIpRepository
{
    private readonly TeldaBexDbContext _db;

    public BlockedIpRepository(TeldaBexDbContext db)
    {
        _db = db;
    }

    public async Task<BlockedIpAddress?> GetActiveByAddressAsync(string ipAddress,
        CancellationToken ct = default)
    {
        // The time is read once so the whole query uses one instant. A null ExpiresAt means a
        // permanent block, and among several active rows the most recently blocked one wins.
        DateTime now = DateTime.UtcNow;
        return await _db.BlockedIpAddresses
            .Where(b => b.IpAddress == ipAddress && (b.ExpiresAt == null || b.ExpiresAt > now))
            .OrderByDescending(b => b.BlockedAt)
            .FirstOrDefaultAsync(ct);
    }

    public async Task<IReadOnlyList<BlockedIpAddress>> GetAllAsync(bool activeOnly,
        CancellationToken ct = default)
    {
        DateTime now = DateTime.UtcNow;
        IQueryable<BlockedIpAddress> query = _db.BlockedIpAddresses.AsQueryable();
        if (activeOnly)
        {
            query = query.Where(b => b.ExpiresAt == null || b.ExpiresAt > now);
        }

        // Only the 500 most recently blocked rows come back, whether or not the active filter is
        // on.
        return await query
            .OrderByDescending(b => b.BlockedAt)
            .Take(500)
            .ToListAsync(ct);
    }

    public async Task<BlockedIpAddress> AddAsync(BlockedIpAddress block, CancellationToken ct = default)
    {
        // An expired row for the same address is not matched here, so a new row gets inserted
        // beside it.
        BlockedIpAddress? existing = await GetActiveByAddressAsync(block.IpAddress, ct);
        if (existing is not null)
        {
            // Keep the stricter (longer / permanent) window.
            existing.Reason = block.Reason;
            existing.FailedAttempts = Math.Max(existing.FailedAttempts, block.FailedAttempts);
            existing.LastUsernameTried = block.LastUsernameTried ?? existing.LastUsernameTried;
            existing.BlockedAt = block.BlockedAt;
            if (block.IsManual)
            {
                existing.IsManual = true;
                existing.CreatedBy = block.CreatedBy;
            }

            // For example, an existing expiry of 10:00 and a new one of 12:00 merge to 12:00,
            // while a null on either side makes the merged block permanent.
            existing.ExpiresAt = block.ExpiresAt is null || existing.ExpiresAt is null
                ? null
                : (block.ExpiresAt > existing.ExpiresAt ? block.ExpiresAt : existing.ExpiresAt);

            await _db.SaveChangesAsync(ct);
            return existing;
        }

        _db.BlockedIpAddresses.Add(block);
        await _db.SaveChangesAsync(ct);
        return block;
    }

    public async Task<bool> RemoveAsync(Guid id, CancellationToken ct = default)
    {
        BlockedIpAddress? row = await _db.BlockedIpAddresses.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (row is null) return false;

        _db.BlockedIpAddresses.Remove(row);
        await _db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<int> PruneExpiredAsync(TimeSpan keepFor, CancellationToken ct = default)
    {
        // With keepFor of seven days, rows that expired over a week ago are deleted in the
        // database without being loaded. Permanent rows are never pruned, and the method returns
        // the number of rows deleted.
        DateTime cutoff = DateTime.UtcNow - keepFor;
        return await _db.BlockedIpAddresses
            .Where(b => b.ExpiresAt != null && b.ExpiresAt < cutoff)
            .ExecuteDeleteAsync(ct);
    }
}
