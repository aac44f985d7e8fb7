/*
 * Brings the database up to the latest migration and then inserts default rows, so the service
 * starts with built-in certificate templates, revocation rules, alert settings and agent defaults. SeedAsync runs
 * the steps in a fixed order. Migration comes first because every seeding query needs the tables
 * to exist. Each seeding step looks up each default by its key, adds only what is missing and
 * saves once at the end. Running it on every startup is therefore repeatable and leaves
 * operator-edited rows alone. The one exception is templates, where only IsBuiltIn is forced back
 * to true. The first console user, the built-in admin, is added only while no admins user exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Templates;

namespace Syvanex.TeldaBex.Data;

public sealed class DatabaseSeeder
{
    private readonly TeldaBexDbContext _db;
    private readonly ILogger<DatabaseSeeder> _logger;

    /// <summary>
    /// The context is injected, and the seeder is registered as scoped, so it shares the lifetime
    /// of the context it uses.
    /// </summary>
    public DatabaseSeeder(TeldaBexDbContext db, ILogger<DatabaseSeeder> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Each step calls SaveChangesAsync on its own. If the run is cancelled or fails partway,
    /// earlier steps stay committed and the next run fills in what is missing.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Applying pending migrations and seeding database...");
        await _db.Database.MigrateAsync(ct);
        await SeedBuiltInTemplatesAsync(ct);
        await SeedRevocationRulesAsync(ct);
        await SeedAlertConfigsAsync(ct);
        await SeedAgentDefaultsAsync(ct);
        await SeedDefaultAdminAsync(ct);
        _logger.LogInformation("Database seeding complete.");
    }

    /// <summary>
    /// Templates are matched by Id, so a built-in template keeps its fixed Id across every database
    /// it is seeded into.
    /// </summary>
    private async Task SeedBuiltInTemplatesAsync(CancellationToken ct)
    {
        foreach (var template in BuiltInTemplates.AllIncludingInternal)
        {
            // Runs one query per template. A row that was added earlier in this loop but not yet
            // saved is not found here; this only matters if two defaults share an Id.
            var existing = await _db.CertificateTemplates.FirstOrDefaultAsync(t => t.Id == template.Id, ct);
            if (existing is null)
            {
                _logger.LogInformation("Seeding built-in template '{Name}'", template.Name);
                // The template object from BuiltInTemplates is tracked and inserted as is,
                // including its preset Id.
                _db.CertificateTemplates.Add(template);
            }
            else if (!existing.IsBuiltIn)
            {
                // Only the IsBuiltIn flag is restored. Any other field on a matching row, such as
                // a name an operator changed, is left untouched.
                existing.IsBuiltIn = true;
                // Update marks every property as modified, so all columns of the loaded row are
                // written back with their current values.
                _db.CertificateTemplates.Update(existing);
            }
        }
        // One save covers every added and updated template.
        await _db.SaveChangesAsync(ct);
    }

    private async Task SeedRevocationRulesAsync(CancellationToken ct)
    {
        // These objects are rebuilt on every call. Changing a value here affects only databases
        // that do not have that RuleType yet; existing rows never pick up the new values.
        var defaults = new[]
        {
            // DeviceHeartbeatExpired is a fixed backstop: always enabled and always a
            // 30-day window, regardless of this row's IsEnabled, ConfigJson and Action.
            new RevocationRule
            {
                // RuleType is the only key used to decide whether this default already exists.
                RuleType = "DeviceHeartbeatExpired",
                Description = "Hard-baked licensing/security backstop: revokes a device's certificates after 30 days with no heartbeat. Always enabled and always a 30-day window regardless of this row's IsEnabled/ConfigJson/Action fields — see RevocationRuleEngineService's class remarks and RunDeviceHeartbeatExpiredAsync. Not customer-configurable by design.",
                Action = RevocationAction.CrlOnly,
                IsEnabled = true,
                ConfigJson = null
            },
            new RevocationRule
            {
                RuleType = "CertificateAgeLimit",
                Description = "Revoke certificates that exceed an absolute maximum age regardless of NotAfter.",
                Action = RevocationAction.CrlOnly,
                IsEnabled = false,
                ConfigJson = "{\"maxAgeDays\": 397}"
            },
            new RevocationRule
            {
                RuleType = "ManualHold",
                Description = "Place certificates on certificateHold when added to a manual hold list.",
                Action = RevocationAction.CertificateHold,
                IsEnabled = true,
                ConfigJson = null
            },
            new RevocationRule
            {
                RuleType = "ExpiryApproachingAlert",
                Description = "Raise an alert (no revocation) when a certificate is within the warning threshold.",
                Action = RevocationAction.AlertOnly,
                IsEnabled = true,
                ConfigJson = "{\"warningThresholdDays\": 30}"
            },
        };

        foreach (var rule in defaults)
        {
            // An existing row with the same RuleType is left exactly as stored, including
            // IsEnabled, Action and ConfigJson.
            var existing = await _db.RevocationRules.FirstOrDefaultAsync(r => r.RuleType == rule.RuleType, ct);
            if (existing is null)
            {
                _logger.LogInformation("Seeding revocation rule '{Type}'", rule.RuleType);
                _db.RevocationRules.Add(rule);
            }
        }

        // One save inserts all the missing rules.
        await _db.SaveChangesAsync(ct);
    }

    private async Task SeedAlertConfigsAsync(CancellationToken ct)
    {
        // Some event types have two defaults that differ only in severity. For example,
        // CertExpiryWarning has one row with threshold 30 and Warning and another with threshold
        // 7 and Critical. ThresholdValue is stored as given and is not interpreted here.
        var defaults = new[]
        {
            new AlertConfig { EventType = AlertEventType.CertExpiryWarning, ThresholdValue = 30,  Severity = AlertSeverity.Warning,  SendEmail = true, IsEnabled = true },
            new AlertConfig { EventType = AlertEventType.CertExpiryWarning, ThresholdValue = 7,   Severity = AlertSeverity.Critical, SendEmail = true, IsEnabled = true },
            new AlertConfig { EventType = AlertEventType.CaExpiryWarning,   ThresholdValue = 365, Severity = AlertSeverity.Critical, SendEmail = true, IsEnabled = true },
            new AlertConfig { EventType = AlertEventType.AgentNotSeen,      ThresholdValue = 30,  Severity = AlertSeverity.Warning,  SendEmail = true, IsEnabled = true },
            new AlertConfig { EventType = AlertEventType.AgentNotSeen,      ThresholdValue = 7,   Severity = AlertSeverity.Critical, SendEmail = true, IsEnabled = true },
        };

        foreach (var alert in defaults)
        {
            // The existence check matches on EventType and Severity, not ThresholdValue. If an
            // operator changed the Warning threshold of CertExpiryWarning from 30 to 14, no new
            // row with 30 is added. The query reads only saved rows, so two defaults with the same
            // pair would both be inserted.
            var exists = await _db.AlertConfigs.AnyAsync(a => a.EventType == alert.EventType && a.Severity == alert.Severity, ct);
            if (!exists)
            {
                _logger.LogInformation("Seeding alert config {EventType}/{Severity}", alert.EventType, alert.Severity);
                _db.AlertConfigs.Add(alert);
            }
        }

        // One save inserts all the missing alert settings.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Agents take their intervals, key sizes, subjects and SANs from these defaults on every
    /// heartbeat, so a database that never saved them would hand out zeros and no templates. Those of
    /// the agent's own configuration (and the console's built-in templates) are written once.
    /// </summary>
    private async Task SeedAgentDefaultsAsync(CancellationToken ct)
    {
        var row = await _db.SystemSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Id == SystemSettings.SingletonId, ct);
        if (row?.AgentDefaultsJson is not null) return;
        _logger.LogInformation("Seeding agent defaults");
        await new Repositories.SystemSettingsRepository(_db).SaveAgentDefaultsAsync(new AgentDefaultSettings
        {
            HeartbeatIntervalSeconds = 300,
            EnrollmentPollIntervalSeconds = 300,
            RenewalCheckIntervalSeconds = 3600,
            RequestTimeoutSeconds = 30,
            RejectedRetrySeconds = 3600,
            MachineSubjectTemplate = "CN={fqdn}",
            MachineSanTemplates = ["DNS:{fqdn}"],
            MachineKeySize = 2048,
            MachineTemplateId = BuiltInTemplates.DeviceMachineId,
            UserSubjectTemplate = "CN={upn}",
            UserSanTemplates = ["UPN:{upn}"],
            UserKeySize = 2048,
            UserTemplateId = BuiltInTemplates.UserAuthId,
        }, "system", ct);
    }

    /// <summary>
    /// The built-in 'admin' account signs in with the default password and must change it at the
    /// first sign-in. It is added only when no account holds the admins role.
    /// </summary>
    private async Task SeedDefaultAdminAsync(CancellationToken ct)
    {
        if (await _db.AdminUsers.AnyAsync(u => u.Role == "admins", ct))
        {
            return;
        }

        _logger.LogWarning("No admin user found; seeding built-in 'admin' with the default password, which must be changed at first sign-in.");
        _db.AdminUsers.Add(new AdminUser
        {
            Username = "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("TeldaBex-Change-Me!", 12),
            DisplayName = "Administrator",
            Role = "admins",
            AuthSource = "Local",
            MustChangePassword = true
        });
        await _db.SaveChangesAsync(ct);
    }
}
