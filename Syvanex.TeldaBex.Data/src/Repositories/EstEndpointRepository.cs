/*
 * Reads and writes enrollment endpoints through one shared EF Core context, loading each
 * endpoint's issuing authority and template on every read. Each write method stages one change and
 * commits it at once with SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class EstEndpointRepository(TeldaBexDbContext db) : IEstEndpointRepository
{
    public async Task<IReadOnlyList<EstEndpoint>> GetAllAsync(CancellationToken ct = default) =>
        await db.EstEndpoints
            .Include(e => e.IssuingCa)
            .Include(e => e.Template)
            .OrderBy(e => e.Name)
            .ToListAsync(ct);

    public Task<EstEndpoint?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        db.EstEndpoints
            .Include(e => e.IssuingCa)
            .Include(e => e.Template)
            .FirstOrDefaultAsync(e => e.Id == id, ct);

    /// <summary>
    /// Lowering both sides makes the match ignore case, so slug "Edge-01" finds a row stored as
    /// "edge-01".
    /// </summary>
    public Task<EstEndpoint?> GetBySlugAsync(string slug, CancellationToken ct = default) =>
        db.EstEndpoints
            .Include(e => e.IssuingCa)
            .Include(e => e.Template)
            .FirstOrDefaultAsync(e => e.Slug.ToLower() == slug.ToLower(), ct);

    public async Task SaveAsync(EstEndpoint endpoint, CancellationToken ct = default)
    {
        db.EstEndpoints.Add(endpoint);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(EstEndpoint endpoint, CancellationToken ct = default)
    {
        // SpecifyKind below only relabels CreatedAt as UTC without shifting its clock time, so a
        // value of Unspecified kind is taken as already being UTC.
        endpoint.UpdatedAt = DateTime.UtcNow;
        if (endpoint.CreatedAt.Kind == DateTimeKind.Unspecified)
            endpoint.CreatedAt = DateTime.SpecifyKind(endpoint.CreatedAt, DateTimeKind.Utc);
        // Update marks the entity as modified, so all of its columns are written, not only the
        // changed ones.
        db.EstEndpoints.Update(endpoint);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(EstEndpoint endpoint, CancellationToken ct = default)
    {
        db.EstEndpoints.Remove(endpoint);
        await db.SaveChangesAsync(ct);
    }
}
