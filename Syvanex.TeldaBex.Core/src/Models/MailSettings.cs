using System.ComponentModel.DataAnnotations.Schema;

namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Settings for outbound mail delivery via SMTP or a cloud OAuth provider.
/// Stored as JSON in <c>SystemSettings.MailSettingsJson</c>.
/// </summary>
[NotMapped]
public sealed class MailSettings
{
    /// Active mail delivery provider.
    public MailProvider Provider { get; set; } = MailProvider.None;

    // ── Common ──────────────────────────────────────────────────────────────

    /// Display name shown in the From header.
    public string FromName { get; set; } = "Syvanex TeldaBex";

    /// Sender address for all outbound mail.
    public string FromAddress { get; set; } = string.Empty;

    /// Recipient addresses for alert notifications.
    public List<string> ToAddresses { get; set; } = [];

    // ── SMTP ─────────────────────────────────────────────────────────────────

    /// SMTP relay hostname.
    public string? SmtpHost { get; set; }

    /// TCP port for the SMTP connection. Defaults to 587.
    public int SmtpPort { get; set; } = 587;

    /// Whether TLS is used for the SMTP connection.
    public bool SmtpUseTls { get; set; } = true;

    /// SMTP AUTH username. Leave blank for unauthenticated relays.
    public string? SmtpUsername { get; set; }

    /// Encrypted SMTP AUTH password.
    public string? SmtpPassword { get; set; }

    // ── Google Workspace ─────────────────────────────────────────────────────

    /// Google OAuth 2.0 client ID.
    public string? GoogleClientId { get; set; }

    /// Encrypted Google OAuth 2.0 client secret.
    public string? GoogleClientSecret { get; set; }

    /// Encrypted Google OAuth 2.0 refresh token.
    public string? GoogleRefreshToken { get; set; }

    // ── Microsoft 365 / Entra ID ──────────────────────────────────────────────

    /// Azure Entra ID application (client) ID.
    public string? MicrosoftClientId { get; set; }

    /// Azure Entra ID directory (tenant) ID.
    public string? MicrosoftTenantId { get; set; }

    /// Encrypted Azure Entra ID client secret.
    public string? MicrosoftClientSecret { get; set; }
}
