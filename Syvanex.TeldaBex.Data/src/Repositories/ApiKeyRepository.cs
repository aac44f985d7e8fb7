/*
 * Persists API keys, which are found by their stored hex hash or by id. Every write commits at
 * once. TouchLastUsedAsync updates the row directly without loading or tracking the key.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

/// <summary>
/// EF-backed repository for API keys.
/// </summary>
public sealed class ApiKeyRepository(TeldaBexDbContext db) : IApiKeyRepository
{
    public Task<ApiKey?> GetByHashAsync(string keyHashHex, CancellationToken ct = default)
        => db.ApiKeys.FirstOrDefaultAsync(k => k.KeyHash == keyHashHex, ct);

    public Task<ApiKey?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.ApiKeys.FindAsync([id], ct).AsTask();

    public async Task<IReadOnlyList<ApiKey>> GetAllAsync(CancellationToken ct = default)
        => await db.ApiKeys
            .OrderByDescending(k => k.CreatedAt)
            .ToListAsync(ct);

    public async Task SaveAsync(ApiKey key, CancellationToken ct = default)
    {
        db.ApiKeys.Add(key);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update marks every property of the given object as modified, so all of its columns are
    /// written, including ones the caller did not change.
    /// </summary>
    public async Task UpdateAsync(ApiKey key, CancellationToken ct = default)
    {
        db.ApiKeys.Update(key);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// An unknown id returns quietly without an error or a database write.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        var existing = await db.ApiKeys.FindAsync([id], ct);
        if (existing is null) return;
        db.ApiKeys.Remove(existing);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Does nothing when no key has the id. A tracked copy of the key keeps its old LastUsedAt.
    /// </summary>
    public async Task TouchLastUsedAsync(Guid id, DateTime when, CancellationToken ct = default)
    {
        await db.ApiKeys
            .Where(k => k.Id == id)
            .ExecuteUpdateAsync(s => s.SetProperty(k => k.LastUsedAt, when), ct);
    }
}
