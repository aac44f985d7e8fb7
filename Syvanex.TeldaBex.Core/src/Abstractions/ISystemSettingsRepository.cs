/*
 * Defines how the server reads and writes its stored settings. One Get/Save pair fetches or
 * replaces the whole SystemSettings object, and further Get/Save pairs each cover a single
 * settings group, so a caller can change one group without touching the others. Every per-group
 * save, and the agent-defaults save, takes an updatedBy string with the value; the whole-object
 * SaveAsync does not. AcceptEulaAsync has a default body, so an implementation still compiles
 * without it.
 */
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ISystemSettingsRepository
{
    Task<SystemSettings> GetAsync(CancellationToken ct = default);
    Task SaveAsync(SystemSettings settings, CancellationToken ct = default);
    /// <summary>
    /// Takes the validity as a whole number of days and returns a string, unlike the other writes
    /// here, which return nothing.
    /// </summary>
    Task<string> RotateEnrolmentTokenAsync(int validityDays, CancellationToken ct = default);
    Task<AgentDefaultSettings> GetAgentDefaultsAsync(CancellationToken ct = default);
    Task SaveAgentDefaultsAsync(AgentDefaultSettings defaults, string updatedBy, CancellationToken ct = default);

    // Interfaces → Server (Kestrel bind).
    Task<KestrelServerSettings> GetServerSettingsAsync(CancellationToken ct = default);
    Task SaveServerSettingsAsync(KestrelServerSettings settings, string updatedBy, CancellationToken ct = default);

    // Licensing group.
    Task<LicensingSettings> GetLicensingSettingsAsync(CancellationToken ct = default);
    Task SaveLicensingSettingsAsync(LicensingSettings settings, string updatedBy, CancellationToken ct = default);

    // Certificates → CRLs
    Task<CrlSettings> GetCrlSettingsAsync(CancellationToken ct = default);
    Task SaveCrlSettingsAsync(CrlSettings settings, string updatedBy, CancellationToken ct = default);

    // Notifications → Email
    Task<MailSettings> GetMailSettingsAsync(CancellationToken ct = default);
    Task SaveMailSettingsAsync(MailSettings settings, string updatedBy, CancellationToken ct = default);

    // Notifications → Syslog
    Task<SyslogSettings> GetSyslogSettingsAsync(CancellationToken ct = default);
    Task SaveSyslogSettingsAsync(SyslogSettings settings, string updatedBy, CancellationToken ct = default);

    // Notifications → Webhooks
    Task<WebhookSettings> GetWebhookSettingsAsync(CancellationToken ct = default);
    Task SaveWebhookSettingsAsync(WebhookSettings settings, string updatedBy, CancellationToken ct = default);

    // System-level > Security
    Task<SecuritySettings> GetSecuritySettingsAsync(CancellationToken ct = default);
    /// <summary>
    /// The session timeout is passed beside the SecuritySettings value rather than inside it, and
    /// null is allowed; what null means is left to the implementation.
    /// </summary>
    Task SaveSecuritySettingsAsync(
        SecuritySettings settings,
        int? sessionTimeoutMinutes,
        string updatedBy,
        CancellationToken ct = default);

    // System-level > Forwarded Headers
    Task<ForwardedHeadersSettings> GetForwardedHeadersSettingsAsync(CancellationToken ct = default);
    Task SaveForwardedHeadersSettingsAsync(
        ForwardedHeadersSettings settings,
        string updatedBy,
        CancellationToken ct = default);

    /// <summary>
    /// Record that an operator has explicitly accepted the supplied EULA version.
    /// The default implementation does nothing.
    /// </summary>
    Task AcceptEulaAsync(string version, string acceptedBy, CancellationToken ct = default)
        => Task.CompletedTask;
}
