/*
 * Builds the email sender for the stored MailSettings: MailKit SMTP, the Gmail API for Google
 * Workspace, or Microsoft Graph for Entra. Stored secrets are decrypted here, right before use.
 * A provider that is switched off yields null with no reason, so callers show their own "mail is
 * disabled" text; missing or unreadable settings yield null with a reason naming what to fix.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Notifications;

public sealed class MailSenderFactory : IEmailSenderFactory
{
    private readonly IFieldEncryptor _encryptor;
    private readonly IHttpClientFactory _httpClients;
    private readonly ILoggerFactory _loggers;

    public MailSenderFactory(IFieldEncryptor encryptor, IHttpClientFactory httpClients, ILoggerFactory loggers)
    {
        _encryptor = encryptor;
        _httpClients = httpClients;
        _loggers = loggers;
    }

    public IEmailSender? Create(MailSettings settings, out string? unavailableReason)
    {
        unavailableReason = null;
        if (settings.Provider == MailProvider.Disabled)
            return null;

        if (string.IsNullOrWhiteSpace(settings.FromAddress))
        {
            unavailableReason = "No sender (From) address is configured under Settings → Mail.";
            return null;
        }

        try
        {
            switch (settings.Provider)
            {
                case MailProvider.Smtp:
                    if (string.IsNullOrWhiteSpace(settings.SmtpHost))
                    {
                        unavailableReason = "No SMTP host is configured under Settings → Mail.";
                        return null;
                    }
                    return new MailKitEmailSender(
                        Options.Create(new SmtpOptions
                        {
                            Enabled = true,
                            Host = settings.SmtpHost,
                            Port = settings.SmtpPort > 0 ? settings.SmtpPort : 587,
                            UseStartTls = settings.SmtpUseTls,
                            Username = settings.SmtpUsername ?? string.Empty,
                            Password = Decrypt(settings.SmtpPassword) ?? string.Empty,
                            FromAddress = settings.FromAddress,
                            FromName = settings.FromName,
                        }),
                        _loggers.CreateLogger<MailKitEmailSender>());

                case MailProvider.GoogleWorkspace:
                    if (string.IsNullOrWhiteSpace(settings.GoogleClientId)
                        || Decrypt(settings.GoogleClientSecret) is not { Length: > 0 } googleSecret
                        || Decrypt(settings.GoogleRefreshToken) is not { Length: > 0 } refreshToken)
                    {
                        unavailableReason = "Google Workspace needs a client ID, client secret and refresh token.";
                        return null;
                    }
                    return new GoogleWorkspaceEmailSender(_httpClients.CreateClient(nameof(GoogleWorkspaceEmailSender)),
                        settings.GoogleClientId, googleSecret, refreshToken, settings.FromName, settings.FromAddress,
                        _loggers.CreateLogger<GoogleWorkspaceEmailSender>());

                case MailProvider.MicrosoftEntra:
                    if (string.IsNullOrWhiteSpace(settings.MicrosoftTenantId)
                        || string.IsNullOrWhiteSpace(settings.MicrosoftClientId)
                        || Decrypt(settings.MicrosoftClientSecret) is not { Length: > 0 } msSecret)
                    {
                        unavailableReason = "Microsoft Entra needs a tenant ID, client ID and client secret.";
                        return null;
                    }
                    return new MicrosoftGraphEmailSender(_httpClients.CreateClient(nameof(MicrosoftGraphEmailSender)),
                        settings.MicrosoftTenantId, settings.MicrosoftClientId, msSecret, settings.FromName, settings.FromAddress,
                        _loggers.CreateLogger<MicrosoftGraphEmailSender>());

                default:
                    unavailableReason = $"Unknown mail provider {settings.Provider}.";
                    return null;
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // The data-protection keys changed since the secret was saved.
            unavailableReason = "A stored mail credential could not be decrypted. Re-enter it under Settings → Mail.";
            return null;
        }
    }

    private string? Decrypt(string? protectedValue) =>
        string.IsNullOrEmpty(protectedValue) ? null : _encryptor.Unprotect(protectedValue);
}
