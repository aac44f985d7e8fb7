/*
 * Backs retries for external notification delivery. One Notification may have several delivery
 * rows. The worker polls GetDueAsync, attempts each row, and writes the outcome back through
 * UpdateAsync.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Queue rows for the external-channel delivery worker (e-mail, syslog, webhook —
/// in-app is never queued; it is a <see cref="Notification"/> row with no
/// counterpart here).
/// </summary>
public interface INotificationDeliveryRepository
{
    Task<NotificationDelivery?> GetByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Up to <paramref name="take"/> queued rows whose NextAttemptAtUtc is null or
    /// &lt;= <paramref name="asOf"/> — the worker's poll, oldest-due first.
    /// </summary>
    Task<IReadOnlyList<NotificationDelivery>> GetDueAsync(DateTime asOf, int take, CancellationToken ct = default);

    /// <summary>
    /// Lists the delivery rows that belong to one notification.
    /// </summary>
    Task<IReadOnlyList<NotificationDelivery>> GetByNotificationAsync(Guid notificationId, CancellationToken ct = default);

    /// <summary>True when any delivery row exists for this Notification.</summary>
    Task<bool> HasDeliveriesForNotificationAsync(Guid notificationId, CancellationToken ct = default);

    /// <summary>
    /// Example of GetDueAsync selection: polled with asOf 10:00, a row whose NextAttemptAtUtc is
    /// 10:05 is skipped until a poll at or after 10:05. A row with null is picked at once.
    /// </summary>
    Task SaveAsync(NotificationDelivery delivery, CancellationToken ct = default);
    Task UpdateAsync(NotificationDelivery delivery, CancellationToken ct = default);
}
