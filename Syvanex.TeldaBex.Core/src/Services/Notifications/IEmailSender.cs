/*
 * Sends one email, as a plain-text and HTML alternative pair, through whichever provider the
 * sender was built for.
 */
namespace Syvanex.TeldaBex.Core.Services.Notifications;

public interface IEmailSender
{
    Task<NotificationSendResult> SendAsync(string to, string subject, string textBody, string htmlBody, CancellationToken ct = default);
}
