/*
 * POSTs one JSON payload to a webhook destination, signed with the destination's secret when one
 * is set.
 */
namespace Syvanex.TeldaBex.Core.Services.Notifications;

public interface IWebhookSender
{
    Task<NotificationSendResult> SendAsync(string url, string? secret, string payloadJson, string eventType, Guid deliveryId, CancellationToken ct = default);
}
