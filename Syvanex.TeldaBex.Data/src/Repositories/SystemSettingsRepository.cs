/*
 * Keeps one settings record under a fixed key and makes sure it exists: the first read or write
 * that finds no row inserts one. Reads go through GetAsync, which returns an untracked copy, so a
 * caller's changes to it persist only if passed back to a save method. Each save method loads the
 * tracked row and overwrites only its own section, so sections saved separately do not overwrite
 * each other. Every new row except the one made by EULA acceptance gets a 365-day enrolment token
 * from GenerateToken, and only the token's hash and dates are stored.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using System.Security.Cryptography;
using System.Text;

namespace Syvanex.TeldaBex.Data.Repositories;

/// <summary>
/// Single-row settings repository. The repository guarantees an existing row with sensible
/// defaults by creating one lazily on the first read or write — callers don't need to seed.
/// </summary>
public sealed class SystemSettingsRepository(TeldaBexDbContext db) : ISystemSettingsRepository
{
    private readonly TeldaBexDbContext _db = db;

    public async Task<SystemSettings> GetAsync(CancellationToken ct = default)
    {
        // AsNoTracking means the returned entity is detached from the context, which keeps the
        // read cheap and stops later edits from being saved by accident.
        var row = await _db.SystemSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            // First call ever — persist an initial row so the WebUI has something to edit.
            row = new SystemSettings { ServerUrl = string.Empty };
            // Only the hash is kept and the plaintext is discarded, so no one can ever present
            // this first token; a usable token comes only from RotateEnrolmentTokenAsync.
            var (_, hash, expires, generated) = GenerateToken(365);
            row.EnrolmentTokenHash = hash;
            row.EnrolmentTokenExpiresAt = expires;
            row.EnrolmentTokenGeneratedAt = generated;
            _db.SystemSettings.Add(row);
            await _db.SaveChangesAsync(ct);
            // Re-reading after the insert returns a fresh untracked instance as the database
            // stored it, the same kind of object the normal path returns.
            row = await _db.SystemSettings.AsNoTracking().FirstAsync(s => s.Id == SystemSettings.SingletonId, ct);
        }
        return row;
    }

    public async Task SaveAsync(SystemSettings settings, CancellationToken ct = default)
    {
        // The timestamp is written onto the caller's object, so the caller sees the new UpdatedAt
        // after the call, whichever branch runs.
        settings.UpdatedAt = DateTime.UtcNow;
        // This lookup is tracked, unlike GetAsync, so the assignments below are detected and
        // written by SaveChangesAsync.
        var existing = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (existing is null)
        {
            // A hash already present on the incoming object is kept; one is generated only when it
            // is null or empty.
            if (string.IsNullOrEmpty(settings.EnrolmentTokenHash))
            {
                var (_, hash, expires, generated) = GenerateToken(365);
                settings.EnrolmentTokenHash = hash;
                settings.EnrolmentTokenExpiresAt = expires;
                settings.EnrolmentTokenGeneratedAt = generated;
            }
            // On insert the caller's whole object is stored, including every section property it
            // carries.
            _db.SystemSettings.Add(settings);
        }
        else
        {
            // Only the scalar fields below are copied; the enrolment token, EULA fields and the
            // sections that have their own save methods (mail, syslog, webhook, licensing, CRL,
            // server, security, forwarded headers, agent defaults) keep their stored values.
            existing.ServerUrl = settings.ServerUrl;
            existing.TimeZoneId = settings.TimeZoneId;
            existing.DateLocale = settings.DateLocale;
            existing.DateFormat = settings.DateFormat;
            existing.TimeFormat = settings.TimeFormat;
            existing.AuditLogRetentionDays = settings.AuditLogRetentionDays;
            existing.LogFileRetentionDays = settings.LogFileRetentionDays;
            existing.SessionTimeoutMinutes = settings.SessionTimeoutMinutes;
            existing.RevokedCertRetentionDays = settings.RevokedCertRetentionDays;
            existing.MfaRequired = settings.MfaRequired;
            existing.MfaLocalAccountsOnly = settings.MfaLocalAccountsOnly;
            existing.MfaTrustBrowserEnabled = settings.MfaTrustBrowserEnabled;
            existing.DeviceCleanupEnabled = settings.DeviceCleanupEnabled;
            existing.DeviceCleanupInactiveDays = settings.DeviceCleanupInactiveDays;
            existing.EnforceHostHeaderPinning = settings.EnforceHostHeaderPinning;
            existing.LogLevel = settings.LogLevel;
            existing.UpdatedAt = settings.UpdatedAt;
            existing.UpdatedBy = settings.UpdatedBy;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<string> RotateEnrolmentTokenAsync(int validityDays, CancellationToken ct = default)
    {
        // The token is generated before the lookup so one new token is used by both branches; the
        // plaintext exists only in this call's return value.
        var (plaintext, hash, expires, generatedAt) = GenerateToken(validityDays);
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            // Defensive: no row exists yet. Save a minimal one here so the hash is preserved across restarts.
            var stub = new SystemSettings { ServerUrl = string.Empty, EnrolmentTokenHash = hash, EnrolmentTokenExpiresAt = expires, EnrolmentTokenGeneratedAt = generatedAt };
            _db.SystemSettings.Add(stub);
        }
        else
        {
            row.EnrolmentTokenHash = hash;
            row.EnrolmentTokenExpiresAt = expires;
            row.EnrolmentTokenGeneratedAt = generatedAt;
            // UpdatedBy is not changed here, so it still names whoever last saved the other
            // settings.
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
        // Callers must show or hand on this value now, because only its SHA-256 hash is persisted
        // and it cannot be recovered later.
        return plaintext;
    }

    public async Task AcceptEulaAsync(string version, string acceptedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            // No enrolment token is generated on this path, so a row created by EULA acceptance
            // has an empty token hash (the column's default) until a later rotation.
            row = new SystemSettings { ServerUrl = string.Empty, EnrolmentTokenHash = string.Empty };
            _db.SystemSettings.Add(row);
        }
        row.EulaAcceptedVersion = version;
        // The acceptance time is taken here on the server, so callers supply only the version and
        // who accepted it.
        row.EulaAcceptedAtUtc = DateTime.UtcNow;
        row.EulaAcceptedBy = acceptedBy;
        await _db.SaveChangesAsync(ct);
    }

    public async Task<AgentDefaultSettings> GetAgentDefaultsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).AgentDefaults;

    public async Task SaveAgentDefaultsAsync(AgentDefaultSettings defaults, string updatedBy, CancellationToken ct = default)
    {
        // This and each section save method below follow one pattern: load the tracked row, or
        // else build a new row with a fresh 365-day token and the given section, then save.
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                AgentDefaults = defaults,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // The whole section object is replaced rather than merged, so any property the caller
            // leaves unset overwrites what was stored.
            row.AgentDefaults = defaults;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<KestrelServerSettings> GetServerSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).ServerSettings;

    public async Task SaveServerSettingsAsync(KestrelServerSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                ServerSettings = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // Only this section and the audit fields change; ServerUrl and the other sections on
            // the row stay as they are.
            row.ServerSettings = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<LicensingSettings> GetLicensingSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).LicensingConfig;

    public async Task SaveLicensingSettingsAsync(LicensingSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                LicensingConfig = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // Replaces the whole licensing object; the EULA acceptance fields are separate
            // properties and are not touched.
            row.LicensingConfig = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<CrlSettings> GetCrlSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).CrlPublisherSettings;

    public async Task SaveCrlSettingsAsync(CrlSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                CrlPublisherSettings = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // The CRL publisher section is replaced as a unit, with the audit stamp updated
            // alongside it.
            row.CrlPublisherSettings = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<MailSettings> GetMailSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).MailConfig;

    public async Task SaveMailSettingsAsync(MailSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                MailConfig = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // The mail section is replaced as a unit; anything the caller leaves blank in it is
            // stored blank.
            row.MailConfig = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<SyslogSettings> GetSyslogSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).SyslogConfig;

    public async Task SaveSyslogSettingsAsync(SyslogSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                SyslogConfig = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // Same replace-then-stamp step as the other sections; the rest of the row is left
            // alone.
            row.SyslogConfig = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<SecuritySettings> GetSecuritySettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).SecurityConfig;

    public async Task<ForwardedHeadersSettings> GetForwardedHeadersSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).ForwardedHeadersConfig;

    public async Task SaveForwardedHeadersSettingsAsync(ForwardedHeadersSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                ForwardedHeadersConfig = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // Replaces the forwarded-headers section only; EnforceHostHeaderPinning is a separate
            // field and changes only through SaveAsync.
            row.ForwardedHeadersConfig = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task SaveSecuritySettingsAsync(SecuritySettings settings, int? sessionTimeoutMinutes, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                SecurityConfig = settings,
            };
            // The pattern is false for null and for values of zero or below, so for example 30
            // stores 30 while null, 0 or -5 keep the current value, which on a new row is its
            // initial default.
            if (sessionTimeoutMinutes is > 0) row.SessionTimeoutMinutes = sessionTimeoutMinutes.Value;
            _db.SystemSettings.Add(row);
        }
        else
        {
            row.SecurityConfig = settings;
            // Same guard on an existing row, so the security section can be saved without touching
            // the stored timeout.
            if (sessionTimeoutMinutes is > 0) row.SessionTimeoutMinutes = sessionTimeoutMinutes.Value;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    public async Task<WebhookSettings> GetWebhookSettingsAsync(CancellationToken ct = default)
        => (await GetAsync(ct)).WebhookConfig;

    public async Task SaveWebhookSettingsAsync(WebhookSettings settings, string updatedBy, CancellationToken ct = default)
    {
        var row = await _db.SystemSettings.FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row is null)
        {
            var (_, hash, expires, generated) = GenerateToken(365);
            row = new SystemSettings
            {
                ServerUrl = string.Empty,
                UpdatedBy = updatedBy,
                EnrolmentTokenHash = hash,
                EnrolmentTokenExpiresAt = expires,
                EnrolmentTokenGeneratedAt = generated,
                WebhookConfig = settings,
            };
            _db.SystemSettings.Add(row);
        }
        else
        {
            // The webhook section is swapped in whole and the save stamp is updated.
            row.WebhookConfig = settings;
            row.UpdatedBy = updatedBy;
            row.UpdatedAt = DateTime.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    private static (string Plaintext, string Hash, DateTime Expires, DateTime Generated) GenerateToken(int validityDays)
    {
        // 32 bytes of CSPRNG → 43-char base64url token.
        var bytes = RandomNumberGenerator.GetBytes(32);
        // The standard Base64 characters '+' and '/' are swapped for '-' and '_', and the '='
        // padding is trimmed, so the token can go in URLs and headers without escaping.
        var plaintext = Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        // The digest is taken over the UTF-8 bytes of the encoded text rather than the raw random
        // bytes, so a presented token must be hashed the same way; the result is 64 lowercase hex
        // characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(plaintext))).ToLowerInvariant();
        // UtcNow is read twice, so with validityDays of 0 the expiry is a few ticks before the
        // generation time, and a negative value gives an expiry already in the past; 365 gives one
        // year from now.
        return (plaintext, hash, DateTime.UtcNow.AddDays(validityDays), DateTime.UtcNow);
    }
}
