/*
 * Keeps single sign-on provider settings. It offers full and enabled-only lists sorted by
 * DisplayName, lookups by id or by case-insensitive slug, and add, update and delete, each saved
 * at once.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class SsoProviderRepository : ISsoProviderRepository
{
    private readonly TeldaBexDbContext _db;

    public SsoProviderRepository(TeldaBexDbContext db) => _db = db;

    public async Task<IReadOnlyList<SsoProvider>> GetAllAsync(CancellationToken ct = default) =>
        await _db.SsoProviders.OrderBy(p => p.DisplayName).ToListAsync(ct);

    /// <summary>
    /// Disabled providers are filtered out in the query, so if none are enabled the list is empty.
    /// </summary>
    public async Task<IReadOnlyList<SsoProvider>> GetEnabledAsync(CancellationToken ct = default) =>
        await _db.SsoProviders.Where(p => p.Enabled).OrderBy(p => p.DisplayName).ToListAsync(ct);

    public Task<SsoProvider?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.SsoProviders.FirstOrDefaultAsync(p => p.Id == id, ct);

    public Task<SsoProvider?> GetBySlugAsync(string slug, CancellationToken ct = default) =>
        _db.SsoProviders.FirstOrDefaultAsync(p => p.Slug.ToLower() == slug.ToLower(), ct);

    public async Task SaveAsync(SsoProvider provider, CancellationToken ct = default)
    {
        _db.SsoProviders.Add(provider);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(SsoProvider provider, CancellationToken ct = default)
    {
        // Only updates touch UpdatedAt. SaveAsync inserts the row with whatever value the caller
        // set.
        provider.UpdatedAt = DateTime.UtcNow;
        _db.SsoProviders.Update(provider);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(SsoProvider provider, CancellationToken ct = default)
    {
        _db.SsoProviders.Remove(provider);
        await _db.SaveChangesAsync(ct);
    }
}
