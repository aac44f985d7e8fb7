/*
 * Registers the console's administrative JSON endpoints for outgoing mail, password and sign-in
 * policy, trusted forwarding proxies and blocked client addresses. Each write endpoint follows the
 * same order. It rejects bad input with a 400 problem response before anything is stored, reads
 * the prior settings, and saves the new row through the repository. It then reloads the cached
 * providers that serve the rest of the app and adds an audit entry whose description holds the
 * before and after values. Read endpoints fill gaps in stored settings from configuration and
 * report whether they did, so the form can show where a value came from.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using IPNetwork = System.Net.IPNetwork;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>Minimal-API endpoints backing the browser console (/api/*).</summary>
public static partial class BffEndpoints
{
    /// <summary>
    /// Only registers handlers. Each lambda's parameters are bound per request: repositories and
    /// providers come from dependency injection, request records from the JSON body, and simple
    /// values such as activeOnly from the query string.
    /// </summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPut("/api/admin/mail", async (
            UpdateMailSettingsRequest req, ISystemSettingsRepository repo, IFieldEncryptor enc, IAuditRepository audit, HttpContext ctx, CancellationToken ct) =>
        {
            // Read the existing row first so any NULL secret in the request body (blank
            // password / key / client-secret box from the form) means "keep what's
            // already stored", rather than silently wiping a stored credential just
            // because this settings screen was saved without retyping it.
            var existing = await repo.GetMailSettingsAsync(ct);

            // Builds a complete replacement row rather than patching the stored one, so every
            // non-secret field takes the request's value and only the four secrets fall back to
            // what is stored. Provider names must match exactly and case-sensitively; anything
            // else, null included, becomes Disabled. Recipients are trimmed, blanks dropped and
            // duplicates removed ignoring case, keeping the first spelling, so ["  a ", "A", ""]
            // becomes ["a"]. A port of 0 or less becomes 587, and a null sender name gets the
            // fixed default.
            var settings = new MailSettings
            {
                Provider = req.Provider switch
                {
                    "Smtp" => MailProvider.Smtp,
                    "Google" => MailProvider.GoogleWorkspace,
                    "Microsoft" => MailProvider.MicrosoftEntra,
                    _ => MailProvider.Disabled,
                },
                FromName = req.FromName ?? "Syvanex TeldaBex",
                FromAddress = req.FromAddress ?? string.Empty,
                ToAddresses = [.. (req.ToAddresses ?? []).Select(a => a.Trim()).Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)],
                SmtpHost = req.SmtpHost,
                SmtpPort = req.SmtpPort > 0 ? req.SmtpPort : 587,
                SmtpUseTls = req.SmtpUseTls,
                SmtpUsername = req.SmtpUsername,
                GoogleClientId = req.GoogleClientId,
                MicrosoftClientId = req.MicrosoftClientId,
                MicrosoftTenantId = req.MicrosoftTenantId,
                SmtpPassword = req.SmtpPassword is not null ? enc.Protect(req.SmtpPassword) : existing.SmtpPassword,
                GoogleClientSecret = req.GoogleClientSecret is not null ? enc.Protect(req.GoogleClientSecret) : existing.GoogleClientSecret,
                GoogleRefreshToken = req.GoogleRefreshToken is not null ? enc.Protect(req.GoogleRefreshToken) : existing.GoogleRefreshToken,
                MicrosoftClientSecret = req.MicrosoftClientSecret is not null ? enc.Protect(req.MicrosoftClientSecret) : existing.MicrosoftClientSecret,
            };

            // Saved before the response is built; the caller's name, which may be null, is
            // recorded as the modifier.
            await repo.SaveMailSettingsAsync(settings, ctx.User.Identity?.Name, ct);
            // A change of provider or sender address is audited with its old and new value.
            if (settings.Provider != existing.Provider || settings.FromAddress != existing.FromAddress)
                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "MailSettings.Updated",
                    ActorIdentity = ctx.User.Identity?.Name ?? "admin",
                    ActorIpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
                    Description = $"Mail provider {existing.Provider} -> {settings.Provider}; from address '{existing.FromAddress}' -> '{settings.FromAddress}'.",
                }, ct);
            // What the client sees is whatever MapMailSettings derives from the saved object,
            // whose secret fields hold protected or previously stored values rather than the text
            // that was submitted.
            return Results.Ok(MapMailSettings(settings));
        });

        // --- Security --- //
        app.MapGet("/api/admin/security", async (ISystemSettingsRepository repo, IConfiguration config, HttpContext http, CancellationToken ct) =>
        {
            // Two reads are needed: the security row carries the password, rate limit, blocking
            // and allowlist fields, while the session timeout lives on the general system row.
            var s = await repo.GetSecuritySettingsAsync(ct);
            var sys = await repo.GetAsync(ct);
            // A null stored limit means "use configuration". With no stored value and no
            // TeldaBex:Web:AuthLoginRateLimitPerMinute key, the form shows 10 and
            // rateLimitFromConfig is true. A stored 0 is shown as 0 with the flag false. The SCEP
            // limit works the same way with a fallback of 120.
            var loginLimit = s.LoginRateLimitPerMinute ?? config.GetValue("TeldaBex:Web:AuthLoginRateLimitPerMinute", 10);
            return Results.Ok(new
            {
                s.MinPasswordLength,
                s.RequireUppercase,
                s.RequireLowercase,
                s.RequireDigit,
                s.RequireSymbol,
                LoginRateLimitPerMinute = loginLimit,
                rateLimitFromConfig = s.LoginRateLimitPerMinute is null,
                ScepRateLimitPerMinute = s.ScepRateLimitPerMinute ?? config.GetValue("TeldaBex:Web:ScepRateLimitPerMinute", 120),
                scepRateLimitFromConfig = s.ScepRateLimitPerMinute is null,
                SessionTimeoutMinutes = sys.SessionTimeoutMinutes,
                s.IpBlockEnabled,
                s.IpBlockFailureThreshold,
                s.IpBlockWindowMinutes,
                s.IpBlockDurationMinutes,
                s.ManagementIpAllowlistEnabled,
                ManagementIpAllowlist = s.ManagementIpAllowlist,
                // The remote address of this request, shown next to the allowlist entry box so an
                // operator enabling it for the first time can see what they'd have to cover to
                // avoid locking themselves out.
                yourCurrentIp = http.Connection.RemoteIpAddress?.ToString(),
                policyDescription = PasswordPolicy.Describe(s),
            });
        });

        // The whole policy arrives in one request and every field is replaced, so a nullable rate
        // limit left out of the body is saved as null and reverts to its configuration or default
        // fallback.
        app.MapPut("/api/admin/security", async (
            UpdateSecuritySettingsRequest req, ISystemSettingsRepository repo, ISecuritySettingsProvider provider,
            IManagementIpAllowlistProvider ipAllowlistProvider,
            ConsoleSessionValidator sessions, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Every range check returns before any read or write, so a rejected request leaves
            // stored settings, provider caches and the audit log untouched.
            if (req.MinPasswordLength < 1 || req.MinPasswordLength > 256)
                return Results.Problem("Minimum password length must be between 1 and 256.", statusCode: 400, title: "Invalid minimum password length");

            // A null timeout fails neither comparison and passes; it is handed to the save as null
            // and left out of the audit text. Example: 5 and 10080 are accepted, while 4 and 10081
            // are rejected.
            if (req.SessionTimeoutMinutes is < 5 or > 10080)
                return Results.Problem("Session timeout must be between 5 minutes and 7 days (10080 minutes).", statusCode: 400, title: "Invalid session timeout");

            // Null passes these checks and is stored as null, which the GET endpoint reports as
            // coming from configuration; 0 passes as an explicit value.
            if (req.LoginRateLimitPerMinute is < 0)
                return Results.Problem("The sign-in rate limit cannot be negative. Use 0 to disable it entirely, or omit it to fall back to the server configuration.", statusCode: 400, title: "Invalid sign-in rate limit");
            if (req.ScepRateLimitPerMinute is < 0)
                return Results.Problem("The SCEP rate limit cannot be negative. Use 0 to disable it entirely, or omit it to use the built-in default.", statusCode: 400, title: "Invalid SCEP rate limit");

            // 3 and 10000 are inclusive bounds. The three blocking numbers are checked even when
            // IpBlockEnabled is false, so a switched-off policy must still carry valid values.
            if (req.IpBlockFailureThreshold is < 3 or > 10000)
                return Results.Problem("The failed sign-in threshold must be between 3 and 10000. Switch automatic blocking off entirely rather than setting it to 1 or 2.", statusCode: 400, title: "Invalid failure threshold");
            if (req.IpBlockWindowMinutes is < 1 or > 1440)
                return Results.Problem("The counting window must be between 1 minute and 24 hours.", statusCode: 400, title: "Invalid counting window");
            // 0 is accepted and appears in the audit text as "until removed".
            if (req.IpBlockDurationMinutes is < 0 or > 525600)
                return Results.Problem("The block duration must be between 0 (until manually removed) and 525600 minutes (one year).", statusCode: 400, title: "Invalid block duration");

            // Validate every entry up front, before anything is persisted - a half-saved,
            // partially-misconfigured allowlist would be strictly worse than either the old
            // list or an empty one.
            var normalizedAllowlist = (req.ManagementIpAllowlist ?? [])
                .Select(e => e.Trim())
                .Where(e => e.Length > 0)
                .ToList();

            // Entries are parsed and checked only when the allowlist is being switched on; with it
            // off, the trimmed strings are stored as given.
            if (req.ManagementIpAllowlistEnabled)
            {
                if (normalizedAllowlist.Count == 0)
                    return Results.Problem("Add at least one address or CIDR range before enabling the allowlist — an empty list would deny every caller, including yourself.", statusCode: 400, title: "Management IP allowlist has no entries");

                // The parsed networks serve only the lockout check below; what gets saved is the
                // trimmed string list, not these values.
                var parsed = new List<IPNetwork>(normalizedAllowlist.Count);
                foreach (var entry in normalizedAllowlist)
                {
                    // The first entry that fails to parse ends the request, and its text is quoted
                    // back in the error.
                    if (!ManagementIpAllowlistMatcher.TryParse(entry, out var network))
                        return Results.Problem($"'{entry}' is not a valid IP address or CIDR range (e.g. 10.0.0.0/24).", statusCode: 400, title: "Invalid allowlist entry");
                    parsed.Add(network);
                }

                // Lockout prevention: refuse to apply a configuration that would immediately
                // reject the very request that submitted it, rather than letting an operator
                // enable the allowlist and then find the console unreachable from their own machine.
                var requestSource = http.Connection.RemoteIpAddress;
                if (!ManagementIpAllowlistMatcher.Matches(requestSource, parsed))
                    return Results.Problem(
                        $"Your current address ({requestSource}) is not covered by the list you're " +
                        "saving. Add it first, then save — refusing to apply a configuration that would " +
                        "immediately deny the account making this change.",
                        statusCode: 400, title: "This would lock you out");
            }

            // Read before saving because the audit description needs the old policy values;
            // reading afterwards would report the new values on both sides of each arrow.
            var before = await repo.GetSecuritySettingsAsync(ct);

            await repo.SaveSecuritySettingsAsync(new SecuritySettings
            {
                MinPasswordLength = req.MinPasswordLength,
                RequireUppercase = req.RequireUppercase,
                RequireLowercase = req.RequireLowercase,
                RequireDigit = req.RequireDigit,
                RequireSymbol = req.RequireSymbol,
                LoginRateLimitPerMinute = req.LoginRateLimitPerMinute,
                ScepRateLimitPerMinute = req.ScepRateLimitPerMinute,
                IpBlockEnabled = req.IpBlockEnabled,
                IpBlockFailureThreshold = req.IpBlockFailureThreshold,
                IpBlockWindowMinutes = req.IpBlockWindowMinutes,
                IpBlockDurationMinutes = req.IpBlockDurationMinutes,
                ManagementIpAllowlistEnabled = req.ManagementIpAllowlistEnabled,
                ManagementIpAllowlist = normalizedAllowlist,
            }, sessionTimeoutMinutes: req.SessionTimeoutMinutes, updatedBy: http.User.Identity?.Name, ct);

            // The two provider refreshes and the session validator reset run only after the save
            // completes, so whatever they reload reflects the row just written. The audit entry is
            // added last, once the change is already in effect.
            await provider.RefreshAsync(ct);

            await ipAllowlistProvider.RefreshAsync(ct);

            sessions.InvalidateSettings();

            // The before/after password policy, rate limits, session timeout, IP blocking and
            // allowlist state are all recorded in the description text.
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "SecuritySettings.Updated",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                Description =
                    $"Security policy changed: minimum length {before.MinPasswordLength} -> {req.MinPasswordLength}; " +
                    $"complexity upper/lower/digit/symbol {before.RequireUppercase}/{before.RequireLowercase}/{before.RequireDigit}/{before.RequireSymbol} -> {req.RequireUppercase}/{req.RequireLowercase}/{req.RequireDigit}/{req.RequireSymbol}; " +
                    $"sign-in rate limit {SecurityAuditText.Describe(before.LoginRateLimitPerMinute, "unset (from configuration)")} -> {SecurityAuditText.Describe(req.LoginRateLimitPerMinute, "unset (from configuration)")}; " +
                    $"SCEP rate limit {SecurityAuditText.Describe(before.ScepRateLimitPerMinute, "unset (built-in default)")} -> {SecurityAuditText.Describe(req.ScepRateLimitPerMinute, "unset (built-in default)")}" +
                    (req.SessionTimeoutMinutes is null ? "" : $"; session timeout -> {req.SessionTimeoutMinutes} minutes") +
                    $"; automatic IP blocking {(before.IpBlockEnabled ? "on" : "off")} -> " +
                    $"{(req.IpBlockEnabled ? "on" : "off")} at {req.IpBlockFailureThreshold} failures " +
                    $"per {req.IpBlockWindowMinutes} min for " +
                    $"{(req.IpBlockDurationMinutes == 0 ? "until removed" : req.IpBlockDurationMinutes + " min")}" +
                    $"; management IP allowlist {(before.ManagementIpAllowlistEnabled ? "on" : "off")} -> " +
                    $"{(req.ManagementIpAllowlistEnabled ? "on" : "off")}" +
                    (!req.ManagementIpAllowlistEnabled ? "" : $" ({normalizedAllowlist.Count} entr{(normalizedAllowlist.Count == 1 ? "y" : "ies")})") +
                    ".",
            }, ct);

            // Only a message is returned; the client must GET again to see stored values such as
            // the trimmed allowlist.
            return Results.Ok(new { message = "Security settings saved." });
        });

        // --- Forwarded headers --- //
        // Which reverse proxies this service trusts to report the real client address via
        // X-Forwarded-* headers. A saved row wins; without one, the configuration section is used.
        app.MapGet("/api/admin/forwarded-headers", async (ISystemSettingsRepository repo, IConfiguration config, CancellationToken ct) =>
        {
            // The stored row is kept apart from the working copy so fromConfig can tell the form
            // whether the values came from the database or from the TeldaBex:ForwardedHeaders
            // section.
            var stored = await repo.GetForwardedHeadersSettingsAsync(ct);
            var settings = stored;
            if (settings is null)
            {
                settings = new ForwardedHeadersSettings();
                // Binding fills only the keys present in the section; any property without a key
                // keeps its ForwardedHeadersSettings default.
                ConfigurationBinder.Bind(config.GetSection("TeldaBex:ForwardedHeaders"), settings);
            }

            // Warnings come from the second element of ForwardedHeadersSetup.Build's result and
            // are computed only while forwarding is enabled; disabled settings always return an
            // empty list.
            IReadOnlyList<string> warnings = settings.Enabled
                ? ForwardedHeadersSetup.Build(settings).Item2
                : Array.Empty<string>();

            return Results.Ok(new
            {
                settings.Enabled,
                settings.KnownProxies,
                settings.KnownNetworks,
                settings.ForwardLimit,
                settings.TrustAllProxies,
                settings.UseForwardedHost,
                fromConfig = stored is null,
                warnings,
            });
        });

        app.MapPut("/api/admin/forwarded-headers", async (
            UpdateForwardedHeadersRequest req, ISystemSettingsRepository repo, IForwardedHeadersProvider provider, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Validated here so the exact entry that failed can be named back to the operator.
            if (req.ForwardLimit is < 1 or > 10)
                return Results.Problem("The forward limit must be between 1 and 10. Use 1 unless there is genuinely a chain of proxies - each extra hop is one more entry an untrusted client can prepend to X-Forwarded-For.", statusCode: 400, title: "Invalid forward limit");

            var proxies = (req.KnownProxies ?? []).Select(x => x?.Trim() ?? "").Where(x => x.Length > 0).ToList();
            var networks = (req.KnownNetworks ?? []).Select(x => x?.Trim() ?? "").Where(x => x.Length > 0).ToList();

            // All invalid entries are collected rather than stopping at the first, so one response
            // names every one of them. Networks are checked the same way with
            // ForwardedHeadersSetup.TryParseCidr.
            var badProxies = proxies.Where(x => !IPAddress.TryParse(x, out _)).ToList();
            if (badProxies.Count > 0)
                return Results.Problem($"Not a valid IP address: {string.Join(", ", badProxies)}. Enter one address per entry; use Known networks for a range.", statusCode: 400, title: "Invalid proxy address");

            var badNetworks = networks.Where(x => !ForwardedHeadersSetup.TryParseCidr(x, out _)).ToList();
            if (badNetworks.Count > 0)
                return Results.Problem($"Not valid CIDR: {string.Join(", ", badNetworks)}. Use a form like 10.0.0.0/24.", statusCode: 400, title: "Invalid network");

            // Refused rather than warned: enabled with nothing trusted would ignore X-Forwarded-*
            // from every caller, so client addresses would still be recorded as the proxy.
            if (req.Enabled && !req.TrustAllProxies && proxies.Count == 0 && networks.Count == 0)
                return Results.Problem("Forwarded headers are enabled but no known proxies or networks are listed, so X-Forwarded-* would be ignored from every caller and client addresses would still be recorded as the proxy. Add the proxy's address, or turn on Trust all proxies if its address is not stable.", statusCode: 400, title: "No proxy named");

            // Read before saving for the audit text. It is null when no row has been saved yet,
            // and the audit then reports the previous state as "off" even if configuration had
            // forwarding enabled.
            var before = await repo.GetForwardedHeadersSettingsAsync(ct);

            // Stores the cleaned lists; ForwardLimit, TrustAllProxies and UseForwardedHost are
            // taken as sent, once the limit has passed its range check.
            await repo.SaveForwardedHeadersSettingsAsync(new ForwardedHeadersSettings
            {
                Enabled = req.Enabled,
                KnownProxies = proxies,
                KnownNetworks = networks,
                ForwardLimit = req.ForwardLimit,
                TrustAllProxies = req.TrustAllProxies,
                UseForwardedHost = req.UseForwardedHost,
            }, updatedBy: http.User.Identity?.Name, ct);

            // Awaited after the save so the provider reloads the new row before the audit entry is
            // written and the response is sent.
            await provider.RefreshAsync(ct);

            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "ForwardedHeaders.Updated",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                Description =
                    $"Forwarded headers {(before?.Enabled ?? false ? "on" : "off")} -> " +
                    $"{(req.Enabled ? "on" : "off")}; trusted " +
                    (req.TrustAllProxies ? "ANY caller (TrustAllProxies)" : $"{proxies.Count} address(es) and {networks.Count} network(s)") +
                    $"; forward limit {req.ForwardLimit}; X-Forwarded-Host " +
                    $"{(req.UseForwardedHost ? "honoured" : "ignored")}.",
            }, ct);

            return Results.Ok(new { message = "Forwarded header settings saved." });
        });

        // --- Blocked IP addresses --- //
        // Review what automatic blocking and/or the manual "Block an address" path below has blocked.
        app.MapGet("/api/admin/blocked-ips", async (
            IBlockedIpRepository repo, bool? activeOnly, CancellationToken ct) =>
        {
            // activeOnly defaults to true when the query string omits it, so the list shows only
            // current blocks unless the client asks for all of them.
            var blocks = await repo.GetAllAsync(activeOnly ?? true, ct);
            // Captured once so every row's isActive is judged against the same instant.
            var now = DateTime.UtcNow;
            return Results.Ok(blocks.Select(b => new
            {
                b.Id,
                b.IpAddress,
                b.Reason,
                b.FailedAttempts,
                b.LastUsernameTried,
                b.BlockedAt,
                b.ExpiresAt,
                b.IsManual,
                b.CreatedBy,
                isActive = b.IsActive(now),
            }));
        });

        app.MapPost("/api/admin/blocked-ips", async (
            BlockIpRequest req, IBlockedIpRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Null or blank input is rejected before parsing, and the rest is trimmed first; only
            // a single address parses, so a value with a prefix length fails here.
            if (string.IsNullOrWhiteSpace(req.IpAddress) || !IPAddress.TryParse(req.IpAddress.Trim(), out var parsed))
                return Results.Problem("Enter a single IPv4 or IPv6 address. Ranges and CIDR notation are not supported - block those at the firewall, which is the right layer for it.", statusCode: 400, title: "Invalid address");

            // Normalize before storing: ToString() on an IPAddress emits its canonical form.
            var normalized = parsed.ToString();

            // Blocking the exact address this console request arrives from is rejected outright.
            if (string.Equals(normalized, http.Connection.RemoteIpAddress?.ToString(), StringComparison.OrdinalIgnoreCase))
                return Results.Problem($"You are connected from {normalized}. Blocking it would sign you out of the console with no way back in through it.", statusCode: 400, title: "Cannot block your own address");

            // A duration of null, 0 or a negative number gives a null ExpiresAt, meaning a block
            // with no end time; 60 gives the current UTC time plus 60 minutes. A blank reason is
            // replaced with a fixed text, otherwise it is trimmed. The row is marked manual and
            // records the caller's name.
            var block = await repo.AddAsync(new Core.Models.BlockedIpAddress
            {
                IpAddress = normalized,
                IsManual = true,
                CreatedBy = http.User.Identity?.Name,
                ExpiresAt = req.DurationMinutes is > 0 ? DateTime.UtcNow.AddMinutes(req.DurationMinutes.Value) : (DateTime?)null,
                Reason = string.IsNullOrWhiteSpace(req.Reason) ? "Blocked manually by an administrator." : req.Reason.Trim(),
            }, ct);

            // Uses the ExpiresAt of the block the repository returned; the "u" format writes it as
            // a universal sortable date and time.
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = "BlockedIp.Added",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                Description = $"Blocked client address {normalized} " + (block.ExpiresAt is null ? "until removed manually." : $"until {block.ExpiresAt:u}."),
            }, ct);

            // Returns the Id assigned by the repository so the client can refer to the new block.
            return Results.Ok(new { block.Id, block.IpAddress, block.ExpiresAt });
        });
    }
}
