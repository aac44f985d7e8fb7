/*
 * Stores self-service signing requests per owner and expires stale pending ones in bulk. Single
 * updates stamp UpdatedAt before saving. Expiry writes straight to the database in one statement,
 * which also blanks the stored private key.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class PortalCsrRepository(TeldaBexDbContext db) : IPortalCsrRepository
{
    public Task<PortalCsrRequest?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.PortalCsrRequests.FindAsync([id], ct).AsTask();

    public async Task<IReadOnlyList<PortalCsrRequest>> GetByOwnerAsync(string ownerUsername, CancellationToken ct = default)
        => await db.PortalCsrRequests
            .Where(r => r.OwnerUsername == ownerUsername)
            .OrderByDescending(r => r.CreatedAt)
            .ToListAsync(ct);

    public async Task SaveAsync(PortalCsrRequest request, CancellationToken ct = default)
    {
        db.PortalCsrRequests.Add(request);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PortalCsrRequest request, CancellationToken ct = default)
    {
        request.UpdatedAt = DateTime.UtcNow;
        db.PortalCsrRequests.Update(request);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Runs a single UPDATE without loading any rows and returns the number of rows changed.
    /// Entities this context already tracks keep their old values. The cutoff is strict: with a
    /// cutoff of 12:00, a request created at exactly 12:00 stays pending.
    /// </summary>
    public async Task<int> ExpirePendingAsync(DateTime createdBeforeUtc, CancellationToken ct = default)
    {
        // Captured once, so every expired row gets the same timestamp.
        var now = DateTime.UtcNow;
        return await db.PortalCsrRequests
            .Where(r => r.Status == PortalCsrStatus.Pending && r.CreatedAt < createdBeforeUtc)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, PortalCsrStatus.Expired)
                .SetProperty(r => r.EncryptedPrivateKeyBase64, string.Empty)
                .SetProperty(r => r.UpdatedAt, now),
                ct);
    }
}
