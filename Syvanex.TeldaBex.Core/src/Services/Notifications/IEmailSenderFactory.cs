/*
 * Builds the email sender for the stored mail settings. Returns null when no sender can be built;
 * unavailableReason then says why, or is null when mail is simply switched off.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Notifications;

public interface IEmailSenderFactory
{
    IEmailSender? Create(MailSettings settings, out string? unavailableReason);
}
