/*
 * Keeps in-app notifications and their read state. Listing pages through them newest first.
 * GetCreatedSinceAsync walks forward oldest first from a timestamp. Read-marking uses bulk UPDATEs
 * that touch only unread rows, so entities already tracked in this context are not refreshed.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class NotificationRepository(TeldaBexDbContext db) : INotificationRepository
{
    public Task<Notification?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.Notifications.FindAsync([id], ct).AsTask();

    /// <summary>
    /// The unread filter is applied before paging, so skip and take count only the matching rows.
    /// For example, skip 20 with take 10 returns the 21st to 30th newest.
    /// </summary>
    public async Task<IReadOnlyList<Notification>> GetAllAsync(
        bool unreadOnly, int skip, int take, CancellationToken ct = default)
    {
        var q = db.Notifications.AsQueryable();
        if (unreadOnly) q = q.Where(n => !n.IsRead);
        return await q.OrderByDescending(n => n.CreatedAt)
                      .Skip(skip).Take(take)
                      .ToListAsync(ct);
    }

    public Task<int> CountUnreadAsync(CancellationToken ct = default)
        => db.Notifications.CountAsync(n => !n.IsRead, ct);

    /// <summary>
    /// Returns the newest notification for this resource and event type pair, or null when there is
    /// none.
    /// </summary>
    public Task<Notification?> GetLatestForResourceAsync(
        Guid resourceId, AlertEventType eventType, CancellationToken ct = default)
        => db.Notifications
            .Where(n => n.RelatedResourceId == resourceId && n.EventType == eventType)
            .OrderByDescending(n => n.CreatedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// The lower bound is inclusive, so a notification created exactly at sinceInclusive is
    /// returned again when that time is passed back in.
    /// </summary>
    public async Task<IReadOnlyList<Notification>> GetCreatedSinceAsync(
        DateTime sinceInclusive, int take, CancellationToken ct = default)
        => await db.Notifications
            .Where(n => n.CreatedAt >= sinceInclusive)
            .OrderBy(n => n.CreatedAt)
            .Take(take)
            .ToListAsync(ct);

    public async Task SaveAsync(Notification notification, CancellationToken ct = default)
    {
        db.Notifications.Add(notification);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Only an unread row matches, so ReadAt keeps the time of the first read. An unknown or
    /// already-read id changes nothing.
    /// </summary>
    public async Task MarkReadAsync(Guid id, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        await db.Notifications
            .Where(n => n.Id == id && !n.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true)
                                      .SetProperty(n => n.ReadAt, now), ct);
    }

    public async Task MarkAllReadAsync(CancellationToken ct = default)
    {
        // The time is captured once, so every notification marked in this call gets the same
        // ReadAt.
        var now = DateTime.UtcNow;
        await db.Notifications
            .Where(n => !n.IsRead)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.IsRead, true)
                                      .SetProperty(n => n.ReadAt, now), ct);
    }
}
