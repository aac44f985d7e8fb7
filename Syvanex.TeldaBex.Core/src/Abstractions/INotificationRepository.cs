/*
 * Reads and writes Notification rows: offset-paged lists, unread counts and read flags, and
 * lookups by resource or creation time. GetCreatedSinceAsync is inclusive, so resuming from the
 * last timestamp already seen returns that row again.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// The persisted outbox behind in-app notifications and the external-
/// channel delivery worker. Plain read/write — fan-out logic does not live here.
/// </summary>
public interface INotificationRepository
{
    Task<Notification?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Offset paging: skip 20 with take 10 returns the third page of ten, and unreadOnly limits the
    /// rows to unread ones.
    /// </summary>
    Task<IReadOnlyList<Notification>> GetAllAsync(bool unreadOnly, int skip, int take, CancellationToken ct = default);

    Task<int> CountUnreadAsync(CancellationToken ct = default);

    Task SaveAsync(Notification notification, CancellationToken ct = default);

    Task MarkReadAsync(Guid id, CancellationToken ct = default);
    Task MarkAllReadAsync(CancellationToken ct = default);

    /// <summary>Most recent Notification for (resourceId, eventType), or null.</summary>
    Task<Notification?> GetLatestForResourceAsync(Guid resourceId, AlertEventType eventType, CancellationToken ct = default);

    /// <summary>Notifications created at or after <paramref name="sinceInclusive"/>, oldest-first.</summary>
    Task<IReadOnlyList<Notification>> GetCreatedSinceAsync(DateTime sinceInclusive, int take, CancellationToken ct = default);
}
