/*
 * Tracks the individual deliveries of notifications and their retry schedule. GetDueAsync selects
 * the Pending deliveries whose NextAttemptAt has arrived. The caller changes their state and
 * writes it back through UpdateAsync. Both inserts and updates commit immediately.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class NotificationDeliveryRepository(TeldaBexDbContext db) : INotificationDeliveryRepository
{
    public Task<NotificationDelivery?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.NotificationDeliveries.FindAsync([id], ct).AsTask();

    /// <summary>
    /// NextAttemptAt equal to asOf counts as due. Non-Pending deliveries are never returned,
    /// whatever their time, and at most take rows come back, earliest first.
    /// </summary>
    public async Task<IReadOnlyList<NotificationDelivery>> GetDueAsync(
        DateTime asOf, int take, CancellationToken ct = default)
        => await db.NotificationDeliveries
            .Where(d => d.Status == NotificationDeliveryStatus.Pending && d.NextAttemptAt <= asOf)
            .OrderBy(d => d.NextAttemptAt)
            .Take(take)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<NotificationDelivery>> GetByNotificationAsync(
        Guid notificationId, CancellationToken ct = default)
        => await db.NotificationDeliveries
            .Where(d => d.NotificationId == notificationId)
            .OrderBy(d => d.CreatedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Checks for existence in the database without loading any delivery rows.
    /// </summary>
    public Task<bool> HasDeliveriesForNotificationAsync(Guid notificationId, CancellationToken ct = default)
        => db.NotificationDeliveries.AnyAsync(d => d.NotificationId == notificationId, ct);

    public async Task SaveAsync(NotificationDelivery delivery, CancellationToken ct = default)
    {
        db.NotificationDeliveries.Add(delivery);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update attaches the object if it is untracked and marks all of its properties modified, so
    /// every column is rewritten.
    /// </summary>
    public async Task UpdateAsync(NotificationDelivery delivery, CancellationToken ct = default)
    {
        db.NotificationDeliveries.Update(delivery);
        await db.SaveChangesAsync(ct);
    }
}
