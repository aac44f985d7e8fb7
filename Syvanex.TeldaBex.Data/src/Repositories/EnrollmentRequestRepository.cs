/*
 * Stores enrollment requests and reads them back with their template loaded, so callers can use
 * the template without a second query. The reads serve a queue of pending requests and a per-user
 * history. SaveAsync inserts a new request and UpdateAsync overwrites an existing one, and each
 * saves at once.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class EnrollmentRequestRepository(TeldaBexDbContext db) : IEnrollmentRequestRepository
{
    /// <summary>
    /// FirstOrDefaultAsync is used instead of FindAsync so that the Include applies to this lookup.
    /// </summary>
    public Task<EnrollmentRequest?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.EnrollmentRequests
            .Include(r => r.Template)
            .FirstOrDefaultAsync(r => r.Id == id, ct);

    /// <summary>
    /// Oldest first, so the request that has waited longest is at the head of the list.
    /// </summary>
    public async Task<IReadOnlyList<EnrollmentRequest>> GetPendingAsync(CancellationToken ct = default)
        => await db.EnrollmentRequests
            .Include(r => r.Template)
            .Where(r => r.Status == EnrollmentRequestStatus.Pending)
            .OrderBy(r => r.RequestedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Newest first, the reverse of the pending queue.
    /// </summary>
    public async Task<IReadOnlyList<EnrollmentRequest>> GetByRequesterAsync(string username, CancellationToken ct = default)
        => await db.EnrollmentRequests
            .Include(r => r.Template)
            .Where(r => r.RequestedBy == username)
            .OrderByDescending(r => r.RequestedAt)
            .ToListAsync(ct);

    public async Task SaveAsync(EnrollmentRequest request, CancellationToken ct = default)
    {
        db.EnrollmentRequests.Add(request);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(EnrollmentRequest request, CancellationToken ct = default)
    {
        db.EnrollmentRequests.Update(request);
        await db.SaveChangesAsync(ct);
    }
}
