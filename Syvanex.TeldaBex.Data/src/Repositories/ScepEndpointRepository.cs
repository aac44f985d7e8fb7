/*
 * Manages enrollment endpoint rows, and every read eager-loads the endpoint's template and issuing
 * CA. Endpoints are listed by name and looked up by id or by slug. Every write saves immediately
 * through the shared context.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class ScepEndpointRepository : IScepEndpointRepository
{
    private readonly TeldaBexDbContext _db;

    public ScepEndpointRepository(TeldaBexDbContext db) => _db = db;

    public async Task<IReadOnlyList<ScepEndpoint>> GetAllAsync(CancellationToken ct = default) =>
        await _db.ScepEndpoints
            .Include(e => e.Template)
            .Include(e => e.IssuingCa)
            .OrderBy(e => e.Name)
            .ToListAsync(ct);

    public Task<ScepEndpoint?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.ScepEndpoints
            .Include(e => e.Template)
            .Include(e => e.IssuingCa)
            .FirstOrDefaultAsync(e => e.Id == id, ct);

    public Task<ScepEndpoint?> GetBySlugAsync(string slug, CancellationToken ct = default) =>
        _db.ScepEndpoints
            .Include(e => e.Template)
            .Include(e => e.IssuingCa)
            .FirstOrDefaultAsync(e => e.Slug.ToLower() == slug.ToLower(), ct);

    public async Task SaveAsync(ScepEndpoint endpoint, CancellationToken ct = default)
    {
        _db.ScepEndpoints.Add(endpoint);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ScepEndpoint endpoint, CancellationToken ct = default)
    {
        endpoint.UpdatedAt = DateTime.UtcNow;
        // A CreatedAt read back with an unspecified kind is relabelled as UTC without shifting the
        // clock value. For example, 10:00 unspecified is written as 10:00 UTC, next to the UTC
        // UpdatedAt.
        if (endpoint.CreatedAt.Kind == DateTimeKind.Unspecified)
            endpoint.CreatedAt = DateTime.SpecifyKind(endpoint.CreatedAt, DateTimeKind.Utc);
        _db.ScepEndpoints.Update(endpoint);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(ScepEndpoint endpoint, CancellationToken ct = default)
    {
        _db.ScepEndpoints.Remove(endpoint);
        await _db.SaveChangesAsync(ct);
    }
}
