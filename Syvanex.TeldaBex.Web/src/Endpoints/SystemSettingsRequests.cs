/*
 * Defines the immutable request bodies for administrator endpoints: a partial system-settings
 * update, a token rotation sized in days, and a token encryption carrying the plaintext token.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Every field is nullable and defaults to null, so a body can omit any subset of settings.
/// </summary>
internal sealed record UpdateSystemSettingsRequest(
    string? ServerUrl = null,
    string? TimeZoneId = null,
    string? DateLocale = null,
    string? DateFormat = null,
    string? TimeFormat = null,
    int? AuditLogRetentionDays = null,
    int? LogFileRetentionDays = null,
    int? SessionTimeoutMinutes = null,
    int? RevokedCertRetentionDays = null,
    bool? MfaRequired = null,
    bool? MfaLocalAccountsOnly = null,
    bool? MfaTrustBrowserEnabled = null,
    bool? DeviceCleanupEnabled = null,
    int? DeviceCleanupInactiveDays = null,
    string? LogLevel = null,
    bool? EnforceHostHeaderPinning = null
);

internal sealed record RotateTokenRequest(int ValidityDays);

internal sealed record EncryptTokenRequest(string PlaintextToken);
