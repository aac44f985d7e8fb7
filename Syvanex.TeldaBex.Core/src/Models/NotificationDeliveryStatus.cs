/*
 * Notification delivery states, numbered in order, so default(NotificationDeliveryStatus) is
 * Pending.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum NotificationDeliveryStatus
{
    Pending,
    Sent,
    Failed
}
