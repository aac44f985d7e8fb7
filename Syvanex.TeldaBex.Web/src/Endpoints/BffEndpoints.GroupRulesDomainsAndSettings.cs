/*
 * Maps the admin portal's authenticated back-end routes for three areas: agent-group rules,
 * directory domains, and system settings with the agent enrolment token. Each handler loads the
 * entity from its repository, rejects a missing one with 404, validates or merges the request
 * body, saves, and returns a projected anonymous object rather than the entity itself. Domain
 * create, update and delete write an audit entry, and create and update also run
 * ReconcileAdDisableRuleAsync after the save. The settings update saves first and only then
 * applies side effects: the live log level, host pinning refresh and the self-signed certificate
 * check.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http.HttpResults;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Data;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Web.Infrastructure;
using Fido2NetLib;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// Every route group calls RequireAuthorization, so no endpoint here is reachable anonymously;
    /// there is no per-role check beyond whatever default policy applies.
    /// </summary>
    public static void MapBffEndpoints(this IEndpointRouteBuilder app)
    {
        // ── Agent group rules ─────────────────────────────────────────────────

        var rules = app.MapGroup("/bff/agent-groups/{id:guid}/rules").RequireAuthorization();

        // Creates a rule under the group in the route; the group must exist before any body
        // validation runs, so an unknown group yields 404 even for a malformed body.
        rules.MapPost("/", async Task<IResult> (
            Guid id,
            AgentGroupRuleBody body,
            IAgentGroupRepository repo,
            CancellationToken ct) =>
        {
            var group = await repo.GetByIdAsync(id, ct);
            if (group is null) return Results.NotFound();

            // Checked before the enum parses so a blank value fails with its own message; Value is
            // trimmed below, so "  host01 " is stored as "host01".
            if (string.IsNullOrWhiteSpace(body.Value))
                return Results.Problem("Value is required.", statusCode: 400);

            // Enum parsing is case-insensitive, so "hostname" and "HostName" both match;
            // Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse<GroupRuleField>(body.Field, ignoreCase: true, out var field))
                return Results.Problem($"Invalid field '{body.Field}'.", statusCode: 400);

            if (!Enum.TryParse<GroupRuleOperator>(body.Operator, ignoreCase: true, out var op))
                return Results.Problem($"Invalid operator '{body.Operator}'.", statusCode: 400);

            // A null CombineWith falls back to "And", but an empty or unknown string still fails
            // here because only null is replaced.
            if (!Enum.TryParse<RuleCombineOperator>(body.CombineWith ?? "And", ignoreCase: true, out var combine))
                return Results.Problem($"Invalid combineWith '{body.CombineWith}'.", statusCode: 400);

            var rule = new AgentGroupRule
            {
                GroupId     = id,
                Field       = field,
                Operator    = op,
                Value       = body.Value.Trim(),
                CombineWith = combine,
                SortOrder   = body.SortOrder ?? 0,
            };

            await repo.SaveRuleAsync(rule, ct);
            // The Location header and body echo the rule's Id after SaveRuleAsync, and enums are
            // rendered as their names rather than numbers.
            return Results.Created($"/bff/agent-groups/{id}/rules/{rule.Id}",
                new { id = rule.Id, field = rule.Field.ToString(), @operator = rule.Operator.ToString(), value = rule.Value, combineWith = rule.CombineWith.ToString(), sortOrder = rule.SortOrder });
        });

        // Partial update: each body property is applied only when present, so a body of just
        // {"sortOrder": 5} changes SortOrder and nothing else.
        rules.MapPut("/{ruleId:guid}", async Task<IResult> (
            Guid id,
            Guid ruleId,
            AgentGroupRuleBody body,
            IAgentGroupRepository repo,
            CancellationToken ct) =>
        {
            var rule = await repo.GetRuleByIdAsync(ruleId, ct);
            // The group-id check stops a rule being edited through another group's URL; a rule
            // that exists under a different group is reported as 404, not 403.
            if (rule is null || rule.GroupId != id) return Results.NotFound();

            // Unlike create, an unparseable Field, Operator or CombineWith here is skipped without
            // an error, leaving the stored value unchanged while the request still returns 200.
            if (!string.IsNullOrWhiteSpace(body.Field) && Enum.TryParse<GroupRuleField>(body.Field, true, out var field))
                rule.Field = field;
            if (!string.IsNullOrWhiteSpace(body.Operator) && Enum.TryParse<GroupRuleOperator>(body.Operator, true, out var op))
                rule.Operator = op;
            // A blank Value is treated as "not supplied", so a rule's value cannot be cleared
            // through this endpoint.
            if (!string.IsNullOrWhiteSpace(body.Value))
                rule.Value = body.Value.Trim();
            if (!string.IsNullOrWhiteSpace(body.CombineWith) && Enum.TryParse<RuleCombineOperator>(body.CombineWith, true, out var combine))
                rule.CombineWith = combine;
            if (body.SortOrder.HasValue)
                rule.SortOrder = body.SortOrder.Value;

            await repo.UpdateRuleAsync(rule, ct);
            return Results.Ok(new { id = rule.Id, field = rule.Field.ToString(), @operator = rule.Operator.ToString(), value = rule.Value, combineWith = rule.CombineWith.ToString(), sortOrder = rule.SortOrder });
        });

        // Deletion applies the same group-ownership check as update before removing the rule.
        rules.MapDelete("/{ruleId:guid}", async Task<IResult> (
            Guid id,
            Guid ruleId,
            IAgentGroupRepository repo,
            CancellationToken ct) =>
        {
            var rule = await repo.GetRuleByIdAsync(ruleId, ct);
            if (rule is null || rule.GroupId != id) return Results.NotFound();

            await repo.DeleteRuleAsync(rule, ct);
            return Results.NoContent();
        });

        // ── AD Domains ──────────────────────────────────────────────────────

        var ads = app.MapGroup("/bff/ad-domains").RequireAuthorization();

        // Lists every domain through MapAdDomain, the same projection used by create and update
        // responses.
        ads.MapGet("/", async (IAdDomainRepository repo, CancellationToken ct) =>
            Results.Ok((await repo.GetAllAsync(ct)).Select(MapAdDomain).ToList()));

        // Creating a domain requires Name and LdapHost; all other fields default when omitted, for
        // example port 389 without SSL, a 10-second timeout, a 300-second sync interval, enabled,
        // and certificate suspension on outage with 24 tolerance hours.
        ads.MapPost("/", async (
            AdDomainRequest body, IAdDomainRepository repo, IRevocationRepository revocation,
            IAdLookupService ad, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name))
                return Results.Problem("Name is required.", statusCode: 400);
            if (string.IsNullOrWhiteSpace(body.LdapHost))
                return Results.Problem("LdapHost is required.", statusCode: 400);
            // The tolerance check runs before the entity is built; when it fails, the helper
            // supplies the message returned in the 400.
            if (AdOutageToleranceOutOfRange(body.AdOutageToleranceHours, out var toleranceError))
                return Results.Problem(toleranceError, statusCode: 400);

            var domain = new AdDomain
            {
                Name = body.Name,
                LdapHost = body.LdapHost,
                LdapPort = body.LdapPort ?? 389,
                UseSsl = body.UseSsl ?? false,
                SkipTlsVerification = body.SkipTlsVerification ?? false,
                BaseDn = body.BaseDn ?? string.Empty,
                BindDn = body.BindDn,
                TimeoutSeconds = body.TimeoutSeconds ?? 10,
                AdSyncIntervalSeconds = body.AdSyncIntervalSeconds ?? 300,
                IsEnabled = body.IsEnabled ?? true,
                RevokeOnAdDisable = body.RevokeOnAdDisable ?? false,
                SuspendCertsOnAdOutage = body.SuspendCertsOnAdOutage ?? true,
                AdOutageToleranceHours = body.AdOutageToleranceHours ?? 24,
            };

            // The bind password is stored only in the form returned by ProtectPassword; a blank
            // password leaves BindPasswordProtected unset.
            if (!string.IsNullOrWhiteSpace(body.BindPassword))
                domain.BindPasswordProtected = ad.ProtectPassword(body.BindPassword);

            await repo.SaveAsync(domain, ct);
            // Runs after the save on both create and update, so it always receives the domain as
            // stored, including its RevokeOnAdDisable and other settings.
            await ReconcileAdDisableRuleAsync(revocation, domain, ct);

            // The audit actor falls back to "admin" when the request identity has no name.
            var actorNew = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType     = "AdDomain.Created",
                ActorIdentity = actorNew,
                ResourceId    = domain.Id,
                ResourceType  = "AdDomain",
                Description   = $"AD domain '{domain.Name}' created by '{actorNew}'."
            }, ct);

            return Results.Ok(MapAdDomain(domain));
        });

        // Partial update: a null or absent property keeps the stored value, so a client sends only
        // the fields it changes.
        ads.MapPut("/{id:guid}", async (
            Guid id, AdDomainRequest body, IAdDomainRepository repo, IRevocationRepository revocation,
            IAdLookupService ad, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var domain = await repo.GetByIdAsync(id, ct);
            if (domain is null) return Results.NotFound();

            if (body.Name is not null) domain.Name = body.Name;
            if (body.LdapHost is not null) domain.LdapHost = body.LdapHost;
            if (body.LdapPort.HasValue) domain.LdapPort = body.LdapPort.Value;
            if (body.UseSsl.HasValue) domain.UseSsl = body.UseSsl.Value;
            if (body.SkipTlsVerification.HasValue) domain.SkipTlsVerification = body.SkipTlsVerification.Value;
            if (body.BaseDn is not null) domain.BaseDn = body.BaseDn;
            // An empty BindDn is the way to clear it: "" is stored as null, while null in the body
            // leaves the existing value.
            if (body.BindDn is not null) domain.BindDn = body.BindDn == "" ? null : body.BindDn;
            if (body.TimeoutSeconds.HasValue) domain.TimeoutSeconds = body.TimeoutSeconds.Value;
            if (body.AdSyncIntervalSeconds.HasValue) domain.AdSyncIntervalSeconds = body.AdSyncIntervalSeconds.Value;
            if (body.IsEnabled.HasValue) domain.IsEnabled = body.IsEnabled.Value;
            // The tolerance check comes after several fields have already been copied onto the
            // loaded entity, but its 400 return happens before UpdateAsync, the audit entry and
            // reconciliation.
            if (AdOutageToleranceOutOfRange(body.AdOutageToleranceHours, out var toleranceOutageError))
                return Results.Problem(toleranceOutageError, statusCode: 400);
            if (body.RevokeOnAdDisable.HasValue) domain.RevokeOnAdDisable = body.RevokeOnAdDisable.Value;
            if (body.SuspendCertsOnAdOutage.HasValue) domain.SuspendCertsOnAdOutage = body.SuspendCertsOnAdOutage.Value;
            if (body.AdOutageToleranceHours.HasValue) domain.AdOutageToleranceHours = body.AdOutageToleranceHours.Value;
            // As on create, a blank or missing BindPassword keeps the existing protected password
            // rather than clearing it.
            if (!string.IsNullOrWhiteSpace(body.BindPassword))
                domain.BindPasswordProtected = ad.ProtectPassword(body.BindPassword);
            // UpdatedAt is stamped on every successful update, even when the body changed no
            // fields.
            domain.UpdatedAt = DateTime.UtcNow;

            await repo.UpdateAsync(domain, ct);
            await ReconcileAdDisableRuleAsync(revocation, domain, ct);

            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType     = "AdDomain.Updated",
                ActorIdentity = actor,
                ResourceId    = domain.Id,
                ResourceType  = "AdDomain",
                Description   = $"AD domain '{domain.Name}' updated by '{actor}'."
            }, ct);

            return Results.Ok(MapAdDomain(domain));
        });

        ads.MapDelete("/{id:guid}", async (
            Guid id, IAdDomainRepository repo, ITemplateRepository templates,
            IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Deletion is refused while any template names this domain for AD validation.
            var domain = await repo.GetByIdAsync(id, ct);
            if (domain is null) return Results.NotFound();

            // Refuse to delete a domain that templates still rely on for AD validation.
            var referencing = (await templates.GetAllAsync(ct))
                .Where(t => t.ValidationAdDomainId == id)
                .Select(t => t.Name)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The conflict lists template names sorted case-insensitively, so "alpha, Beta, gamma"
            // appears in that order regardless of storage order; the same list is returned as a
            // separate array for clients.
            if (referencing.Count > 0)
            {
                return Results.Conflict(new
                {
                    error =
                        $"Cannot delete AD domain '{domain.Name}': it is " +
                        $"still linked to templates: {string.Join(", ", referencing)}. " +
                        "Those templates would reject every enrollment and renewal, because AD " +
                        "linkage is fail-closed. Re-point them at another domain, or clear " +
                        "their AD linkage, then delete this domain.",
                    templates = referencing
                });
            }

            // The audit entry is written before the delete, while the domain's name is still at
            // hand for the description.
            var actor = http.User.Identity?.Name ?? "admin";
            await audit.AddAsync(new AuditLogEntry
            {
                EventType     = "AdDomain.Deleted",
                ActorIdentity = actor,
                ResourceId    = domain.Id,
                ResourceType  = "AdDomain",
                Description   = $"AD domain '{domain.Name}' deleted by '{actor}'."
            }, ct);

            await repo.DeleteAsync(domain, ct);
            return Results.NoContent();
        });

        // Runs a live connection and bind test against the stored settings; the returned success
        // flag is reported as-is with status 200 either way.
        ads.MapPost("/{id:guid}/test", async (Guid id, IAdDomainRepository repo, IAdLookupService ad, CancellationToken ct) =>
        {
            var domain = await repo.GetByIdAsync(id, ct);
            if (domain is null) return Results.NotFound();
            var (success, message) = await ad.TestConnectionAsync(domain, ct);
            // A successful test with an empty message gets a default text; a failed test passes
            // its message through unchanged, even if empty.
            return Results.Ok(new { success, message = string.IsNullOrEmpty(message) && success ? "Connected and bound successfully." : message });
        });

        // parentDn is an optional query value passed through as null when absent, leaving the
        // starting point to the lookup service.
        ads.MapGet("/{id:guid}/ous", async (
            Guid id, string? parentDn, IAdDomainRepository repo, IAdLookupService ad, CancellationToken ct) =>
        {
            var domain = await repo.GetByIdAsync(id, ct);
            if (domain is null) return Results.NotFound();
            var ous = (await ad.ListOrganizationalUnitsAsync(domain, parentDn, ct))
                .Select(o => new { name = o.Name, distinguishedName = o.DistinguishedName });
            return Results.Ok(ous);
        });

        ads.MapGet("/{id:guid}/computers", async (
            Guid id, string? ou, string? search, IAdDomainRepository repo, IAdLookupService ad, CancellationToken ct) =>
        {
            var domain = await repo.GetByIdAsync(id, ct);
            if (domain is null) return Results.NotFound();
            // Results are capped at 200 computers; ou and search are optional query values passed
            // through unchanged.
            var computers = (await ad.SearchComputersAsync(domain, ou, search, 200, ct))
                .Select(c => new { name = c.Name, dnsHostName = c.DnsHostName, distinguishedName = c.DistinguishedName, operatingSystem = c.OperatingSystem, enabled = c.Enabled });
            return Results.Ok(computers);
        });

        // ── System settings ─────────────────────────────────────────────────

        var settings = app.MapGroup("/bff/settings").RequireAuthorization();

        // Returns the single settings record through MapSystemSettings, the same projection the
        // update returns.
        settings.MapGet("/", async (ISystemSettingsRepository repo, CancellationToken ct) =>
        {
            var s = await repo.GetAsync(ct);
            return Results.Ok(MapSystemSettings(s));
        });

        // Merges the request into the stored settings, validating log level and region fields,
        // then saves and applies runtime effects in order: log level, host pinning refresh, then
        // the certificate check.
        settings.MapPut("/", async (
            UpdateSystemSettingsRequest req,
            ISystemSettingsRepository repo,
            Serilog.Core.LoggingLevelSwitch logLevelSwitch,
            IServerTlsCertificateService tlsCert,
            ILogger<Program> logger,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            var s = await repo.GetAsync(ct);

            // Resolve log level switch change
            var newLevel = logLevelSwitch.MinimumLevel;
            if (req.LogLevel is not null)
            {
                // A bad level returns at once, before region validation, so the client sees only
                // this error even if region fields are also wrong.
                if (!Enum.TryParse<Serilog.Events.LogEventLevel>(req.LogLevel, ignoreCase: true, out newLevel))
                    return Results.ValidationProblem(new Dictionary<string, string[]>
                    {
                        ["logLevel"] = [$"'{req.LogLevel}' is not a valid log level. Use Verbose, Debug, Information, Warning, Error, or Fatal."]
                    });
                s.LogLevel = newLevel.ToString();
            }

            // The server name is stored in the form produced by ServerUrlBuilder.NormalizeFqdn,
            // and that stored value is what the certificate check uses later.
            if (req.ServerUrl is not null)
                s.ServerUrl = ServerUrlBuilder.NormalizeFqdn(req.ServerUrl);

            // Region errors are collected across all four fields so one response reports every
            // invalid value instead of the first.
            var regionErrors = new Dictionary<string, string[]>();

            if (req.TimeZoneId is not null)
            {
                var tz = req.TimeZoneId.Trim();
                // An empty or whitespace value clears the setting: " " trims to "" and stores
                // null, while "Australia/Sydney" is kept only if TryGetTimeZone accepts it.
                if (tz.Length > 0 &&
                    !DeploymentScheduleEvaluator.TryGetTimeZone(tz, out _))
                    regionErrors["timeZoneId"] = [$"'{tz}' is not a time zone this server knows (use an IANA name such as Australia/Sydney)."];
                else
                    s.TimeZoneId = tz.Length == 0 ? null : tz;
            }

            if (req.DateLocale is not null)
            {
                var locale = req.DateLocale.Trim();
                if (locale.Length > 0 && !RegionDefaults.IsValidLocale(locale))
                    regionErrors["dateLocale"] = [$"'{locale}' is not a valid locale tag (for example en-AU)."];
                else
                    s.DateLocale = locale.Length == 0 ? null : locale;
            }

            if (req.DateFormat is not null)
            {
                var df = req.DateFormat.Trim();
                if (df.Length > 0 && !RegionDefaults.DateFormats.Contains(df))
                    regionErrors["dateFormat"] = [$"Date format must be one of: {string.Join(", ", RegionDefaults.DateFormats)}."];
                else
                    s.DateFormat = df.Length == 0 ? null : df;
            }

            if (req.TimeFormat is not null)
            {
                var tf = req.TimeFormat.Trim();
                if (tf.Length > 0 && !RegionDefaults.TimeFormats.Contains(tf))
                    regionErrors["timeFormat"] = ["Time format must be 12h or 24h."];
                else
                    s.TimeFormat = tf.Length == 0 ? null : tf;
            }

            // Returning here skips the save, so none of the changes merged onto the loaded
            // settings so far are persisted by this request.
            if (regionErrors.Count > 0)
                return Results.ValidationProblem(regionErrors);

            if (req.AuditLogRetentionDays.HasValue) s.AuditLogRetentionDays = req.AuditLogRetentionDays.Value;
            if (req.LogFileRetentionDays.HasValue) s.LogFileRetentionDays = req.LogFileRetentionDays.Value;
            if (req.SessionTimeoutMinutes.HasValue) s.SessionTimeoutMinutes = req.SessionTimeoutMinutes.Value;
            if (req.RevokedCertRetentionDays.HasValue) s.RevokedCertRetentionDays = req.RevokedCertRetentionDays.Value;
            if (req.MfaRequired.HasValue) s.MfaRequired = req.MfaRequired.Value;
            if (req.MfaLocalAccountsOnly.HasValue) s.MfaLocalAccountsOnly = req.MfaLocalAccountsOnly.Value;
            if (req.MfaTrustBrowserEnabled.HasValue) s.MfaTrustBrowserEnabled = req.MfaTrustBrowserEnabled.Value;
            if (req.DeviceCleanupEnabled.HasValue) s.DeviceCleanupEnabled = req.DeviceCleanupEnabled.Value;
            // The inactivity threshold is clamped to at least one day, so a request of 0 or -5
            // stores 1.
            if (req.DeviceCleanupInactiveDays.HasValue) s.DeviceCleanupInactiveDays = Math.Max(1, req.DeviceCleanupInactiveDays.Value);
            if (req.EnforceHostHeaderPinning.HasValue) s.EnforceHostHeaderPinning = req.EnforceHostHeaderPinning.Value;

            // UpdatedBy is null when the identity has no name, unlike the audit actor fallback
            // used by the domain endpoints.
            s.UpdatedBy = ctx.User.Identity?.Name;
            await repo.SaveAsync(s, ct);
            logger.LogInformation(
                "General settings updated by {User}: server FQDN '{Fqdn}'.",
                ctx.User.Identity?.Name ?? "(unknown)",
                s.ServerUrl);

            // Apply log level change immediately without restart
            logLevelSwitch.MinimumLevel = newLevel;

            // Refreshed after the save so the pinning provider can pick up a changed
            // EnforceHostHeaderPinning or server name; it is resolved from the request's services
            // rather than injected.
            await ctx.RequestServices.GetRequiredService<IHostPinningProvider>().RefreshAsync(ct);

            // Renew the self-signed HTTPS certificate if the Server FQDN changed.
            try
            {
                // Failures are caught and logged as a warning, so the settings stay saved and the
                // request still returns 200 if the certificate cannot be refreshed.
                await tlsCert.EnsureSelfSignedMatchesAsync(s.ServerUrl, ctx.User.Identity?.Name, ct);
            }
            catch (Exception certEx)
            {
                logger.LogWarning(certEx,
                    "Could not refresh the self-signed server certificate after the server name changed.");
            }
            return Results.Ok(MapSystemSettings(s));
        });

        // Rotation returns the new plaintext token in this response only; the token itself comes
        // from RotateEnrolmentTokenAsync.
        settings.MapPost("/rotate-enrolment-token", async (
            RotateTokenRequest req, ISystemSettingsRepository repo, CancellationToken ct) =>
        {
            var plaintext = await repo.RotateEnrolmentTokenAsync(req.ValidityDays, ct);
            // Settings are re-read after rotation to report the expiry and generation times the
            // repository recorded.
            var s = await repo.GetAsync(ct);
            return Results.Ok(new
            {
                token = plaintext,
                expiresAt = s.EnrolmentTokenExpiresAt,
                generatedAt = s.EnrolmentTokenGeneratedAt,
                message = $"Token valid until {s.EnrolmentTokenExpiresAt:yyyy-MM-dd}."
            });
        });

        // Wraps an enrolment token for agent configuration, but only when it is the current one
        // and has not expired.
        settings.MapPost("/encrypt-config-token", async (
            EncryptTokenRequest req, ISystemSettingsRepository repo, CancellationToken ct) =>
        {
            // Blank input is rejected before hashing, so whitespace never reaches the comparison.
            if (string.IsNullOrWhiteSpace(req.PlaintextToken))
                return Results.BadRequest(new { error = "Token is required." });
            var s = await repo.GetAsync(ct);
            // Only the current, unexpired enrolment token may be protected.
            var suppliedHash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(req.PlaintextToken))).ToLowerInvariant();
            // The supplied token's SHA-256 over its UTF-8 bytes, as lowercase hex, must equal the
            // stored hash exactly; any other token, including an earlier rotated one, is rejected.
            if (s.EnrolmentTokenHash != suppliedHash)
                return Results.BadRequest(new { error = "Token does not match the current enrolment token." });
            // The expiry check follows the match, so an unknown token reports a mismatch rather
            // than an expiry.
            if (s.EnrolmentTokenExpiresAt < DateTime.UtcNow)
                return Results.BadRequest(new { error = "Enrolment token has expired. Rotate it in Settings → General." });
            // The token is protected together with the site's SiteId through
            // AgentConfigTokenCipher.Protect, and only the protected form is returned.
            return Results.Ok(new { encryptedToken = AgentConfigTokenCipher.Protect(s.SiteId, req.PlaintextToken) });
        });
    }
}
