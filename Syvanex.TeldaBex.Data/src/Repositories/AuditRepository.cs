/*
 * Appends audit entries and reads them back one page at a time. Each optional filter is added to
 * the query only when its argument is given, so passing all nulls pages through every entry.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AuditRepository(TeldaBexDbContext db) : IAuditRepository
{
    public async Task AddAsync(AuditLogEntry entry, CancellationToken ct = default)
    {
        db.AuditLog.Add(entry);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AuditLogEntry>> QueryAsync(
        string? eventType,
        string? actor,
        Guid? resourceId,
        DateTime? from,
        DateTime? to,
        int skip,
        int take,
        CancellationToken ct = default)
    {
        IQueryable<AuditLogEntry> q = db.AuditLog.AsQueryable();
        if (eventType is not null)  q = q.Where(e => e.EventType == eventType);
        if (actor is not null)      q = q.Where(e => e.ActorIdentity == actor);
        if (resourceId.HasValue)    q = q.Where(e => e.ResourceId == resourceId);
        // Both bounds are inclusive. For example, with from and to both set to 10:00, only entries
        // at exactly 10:00 match.
        if (from.HasValue)          q = q.Where(e => e.OccurredAt >= from.Value);
        if (to.HasValue)            q = q.Where(e => e.OccurredAt <= to.Value);
        // The ordering comes before Skip and Take, so pages are cut newest first. For example,
        // skip 20 and take 10 return the 21st to 30th newest matches.
        return await q.OrderByDescending(e => e.OccurredAt).Skip(skip).Take(take).ToListAsync(ct);
    }
}
