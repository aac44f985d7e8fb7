/*
 * Which outbound mail provider MailSettings uses. Stored as a number in MailSettingsJson. None and
 * Disabled are one value, so a default MailSettings counts as "no provider configured".
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum MailProvider
{
    None = 0,
    Disabled = None,
    Smtp = 1,
    GoogleWorkspace = 2,
    MicrosoftEntra = 3,
}
