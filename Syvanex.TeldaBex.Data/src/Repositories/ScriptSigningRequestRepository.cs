/*
 * Persists script signing requests and finds them by id, by the enrollment request they are linked
 * to, or by owner username. Writes are saved straight away and leave timestamps as the caller set
 * them.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class ScriptSigningRequestRepository : IScriptSigningRequestRepository
{
    private readonly TeldaBexDbContext _db;
    public ScriptSigningRequestRepository(TeldaBexDbContext db) => _db = db;

    public Task<ScriptSigningRequest?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.ScriptSigningRequests.FirstOrDefaultAsync(r => r.Id == id, ct);

    public Task<ScriptSigningRequest?> GetByEnrollmentRequestIdAsync(Guid enrollmentRequestId, CancellationToken ct = default) =>
        _db.ScriptSigningRequests.FirstOrDefaultAsync(r => r.EnrollmentRequestId == enrollmentRequestId, ct);

    public async Task<IReadOnlyList<ScriptSigningRequest>> GetByOwnerAsync(string owner, CancellationToken ct = default) =>
        await _db.ScriptSigningRequests
            .Where(r => r.OwnerUsername == owner)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync(ct);

    public async Task AddAsync(ScriptSigningRequest req, CancellationToken ct = default)
    {
        _db.ScriptSigningRequests.Add(req);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ScriptSigningRequest req, CancellationToken ct = default)
    {
        _db.ScriptSigningRequests.Update(req);
        await _db.SaveChangesAsync(ct);
    }
}
