/*
 * Outcome of one email or webhook send. A failed send is reported as a value rather than an
 * exception, so the delivery loop can count the attempt and schedule a retry.
 */
namespace Syvanex.TeldaBex.Core.Services.Notifications;

public sealed record NotificationSendResult(bool Success, string? ErrorMessage)
{
    public static NotificationSendResult Ok() => new(true, null);

    public static NotificationSendResult Failed(string error) => new(false, error);
}
