/*
 * Stores and lists directory domains, sorted by Name and optionally limited to enabled ones. Each
 * write stages one change on the shared TeldaBexDbContext and saves right away, which also commits
 * anything else the context is tracking.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AdDomainRepository(TeldaBexDbContext db) : IAdDomainRepository
{
    public async Task<IReadOnlyList<AdDomain>> GetAllAsync(CancellationToken ct = default) =>
        await db.AdDomains.OrderBy(d => d.Name).ToListAsync(ct);

    public async Task<IReadOnlyList<AdDomain>> GetEnabledAsync(CancellationToken ct = default) =>
        await db.AdDomains.Where(d => d.IsEnabled).OrderBy(d => d.Name).ToListAsync(ct);

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public Task<AdDomain?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        db.AdDomains.FirstOrDefaultAsync(d => d.Id == id, ct);

    public async Task SaveAsync(AdDomain domain, CancellationToken ct = default)
    {
        db.AdDomains.Add(domain);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update marks the whole passed entity as modified, so every column is written from its
    /// current values, not only the changed ones.
    /// </summary>
    public async Task UpdateAsync(AdDomain domain, CancellationToken ct = default)
    {
        db.AdDomains.Update(domain);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(AdDomain domain, CancellationToken ct = default)
    {
        db.AdDomains.Remove(domain);
        await db.SaveChangesAsync(ct);
    }
}
