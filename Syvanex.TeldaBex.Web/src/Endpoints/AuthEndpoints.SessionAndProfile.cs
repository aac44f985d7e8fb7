/*
 * Minimal-API handlers for the console's sign-in flow. An anonymous-style status call feeds the
 * login page, and an SSO challenge hands off to a per-provider OpenID Connect scheme. Other calls
 * read the cookie principal to report the profile, sign out, change the password or set the email.
 * Handlers that identify the user parse the NameIdentifier claim as a Guid and load the AdminUsers
 * row by it, answering 401 when either step fails. Logout and ChangePassword share one order:
 * change the user row, save, invalidate the ConsoleSessionValidator cache for that user, then
 * touch the cookie.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Security.Claims;
using System.Security.Cryptography;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    /// <summary>
    /// Reads nothing from the request or principal, so every caller gets the same payload.
    /// </summary>
    public static async Task<IResult> GetSsoProviders(
        TeldaBexDbContext db,
        ISsoProviderRepository ssoRepo,
        CancellationToken ct)
    {
        // Default-password banner state (so the login page can warn the
        // operator to rotate creds before exposing the console to the
        // network) plus the enabled-SSO provider list. AsNoTracking on
        // the AdminUsers query so a (very) long-lived deployment doesn't
        // accrete an ever-growing change-tracker.
        var admin = await db.AdminUsers
            .AsNoTracking()
            .FirstOrDefaultAsync(
                u => u.Username == "admin" && u.IsActive && u.MustChangePassword,
                ct);

        // The banner needs both the MustChangePassword flag filtered in the query and the
        // DefaultPasswordStillSet check on the stored hash. When no active, flagged 'admin' row
        // exists, the hash check is skipped and the value is false.
        var defaultActive = admin is not null && DefaultPasswordStillSet(admin.PasswordHash);

        var providers = await ssoRepo.GetEnabledAsync(ct);
        // Only slug, display name and the provider type's enum name are projected, so client ids
        // and other provider fields are not part of this response.
        return Results.Ok(new
        {
            defaultCredentialsActive = defaultActive,
            ssoProviders = providers.Select(p => new
            {
                slug = p.Slug,
                displayName = p.DisplayName,
                providerType = p.ProviderType.ToString(),
            }),
        });
    }

    public static async Task<IResult> SsoChallenge(
        string slug,
        ISsoProviderRepository ssoRepo,
        CancellationToken ct)
    {
        var provider = await ssoRepo.GetBySlugAsync(slug, ct);
        // A disabled provider gets the same 400 as an unknown slug, so the message doesn't reveal
        // which case applied.
        if (provider is null || !provider.Enabled)
        {
            return Results.Problem(
                "This single sign-on provider is not configured on this server.",
                statusCode: StatusCodes.Status400BadRequest);
        }

        // The scheme name is derived from the provider id, not the slug. After the handler
        // finishes, the browser is sent to the site root.
        var scheme = SsoProviderSchemeRegistry.SchemeName(provider.Id);
        return Results.Challenge(
            new AuthenticationProperties { RedirectUri = "/" },
            new List<string> { scheme });
    }

    public static async Task<IResult> Me(
        HttpContext ctx,
        ISystemSettingsRepository settings,
        CancellationToken ct)
    {
        if (ctx.User.Identity?.IsAuthenticated != true)
            return Results.Unauthorized();

        var appSettings = await settings.GetAsync(ct);

        // The server version is only exposed to admin roles, not to plain users.
        var role = ctx.User.FindFirstValue("role") ?? "admins";
        var clientVersion = role == "users"
            ? null
            : typeof(AuthEndpoints).Assembly.GetName().Version?.ToString(3);

        return Results.Ok(new
        {
            username = ctx.User.Identity.Name,
            displayName = ctx.User.FindFirstValue("displayName") ?? "",
            role,
            version = clientVersion,
            region = new
            {
                timeZoneId = appSettings.TimeZoneId,
                dateLocale = appSettings.DateLocale,
                dateFormat = appSettings.DateFormat,
                timeFormat = appSettings.TimeFormat,
            },
            // Bundled EULA version plus the accepted one; acceptanceRequired
            // lets the UI show the EULA modal until the current version is acknowledged.
            eula = new
            {
                current = "1.4",
                accepted = appSettings.EulaAcceptedVersion,
                acceptanceRequired = EulaVersion.IsAcceptanceRequired(appSettings.EulaAcceptedVersion),
            },
        });
    }

    public static async Task<IResult> Logout(
        HttpContext ctx,
        TeldaBexDbContext db,
        IOptionsMonitor<OpenIdConnectOptions> oidcOptions,
        CancellationToken ct)
    {
        // If this admin came in via OIDC, fetch the IdP's end_session_endpoint
        // BEFORE we sign out locally. Returning it lets the SPA do a top-level
        // redirect so the operator is fully signed-out from the IdP — not just from us.
        string? endSessionUrl = null;
        // Only principals whose amr claim is exactly 'oidc' can get an IdP logout URL. Password
        // and other sign-ins go straight to the local steps below.
        if (ctx.User.FindFirstValue("amr") == "oidc" &&
            Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
        {
            var sso = await db.AdminUsers
                .AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == userId, ct);
            // Users with no linked provider id, or whose provider is no longer enabled, end with a
            // null endSessionUrl and a local-only sign-out.
            if (sso?.SsoProviderId is Guid providerId)
            {
                var provider = await db.SsoProviders
                    .AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == providerId && p.Enabled, ct);
                if (provider is not null)
                {
                    try
                    {
                        // Options are looked up under the same per-provider scheme name that
                        // SsoChallenge challenges, so discovery here reads that provider's
                        // metadata.
                        var opts = oidcOptions.Get(SsoProviderSchemeRegistry.SchemeName(providerId));
                        if (opts.ConfigurationManager is not null)
                        {
                            // Any exception from the discovery fetch lands in the catch below
                            // instead of failing the logout.
                            var config = await opts.ConfigurationManager.GetConfigurationAsync(ct);
                            if (!string.IsNullOrWhiteSpace(config.EndSessionEndpoint))
                            {
                                // After IdP signs us out, send the browser back to /login
                                // so the operator is left in a clean state.
                                var postLogout =
                                    $"{ctx.Request.Scheme}://{ctx.Request.Host}/login";
                                // AddQueryString appends with ? or & depending on whether the
                                // endpoint already carries a query, and it URL-encodes both
                                // values.
                                endSessionUrl = QueryHelpers.AddQueryString(
                                    config.EndSessionEndpoint,
                                    new Dictionary<string, string>
                                    {
                                        ["client_id"] = provider.ClientId,
                                        ["post_logout_redirect_uri"] = postLogout,
                                    });
                            }
                        }
                    }
                    catch
                    {
                        // Discovery fetch failed — fall through to a local-only signout.
                        endSessionUrl = null;
                    }
                }
            }
        }

        // Revoke every existing session for this admin BEFORE we clear the
        // cookie locally, then drop the validator's cached state for the user.
        if (Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var signingOutId))
        {
            // Unlike the earlier lookups, this query is tracked, so SaveChangesAsync can persist
            // whatever Revoke changes on the entity.
            var signingOut = await db.AdminUsers.FirstOrDefaultAsync(u => u.Id == signingOutId, ct);
            if (signingOut is not null)
            {
                ConsoleSessionValidator.Revoke(signingOut);
                await db.SaveChangesAsync(ct);
                // Invalidation runs after the save, so any reload of this user's state sees the
                // revoked row rather than the previous one.
                ctx.RequestServices.GetRequiredService<ConsoleSessionValidator>()
                    .InvalidateUser(signingOutId);
            }
        }

        // The cookie is cleared last. The response is 200 either way, with endSessionUrl null when
        // no IdP step applies.
        await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        return Results.Ok(new { endSessionUrl });
    }

    public static async Task<IResult> ChangePassword(
        ChangePasswordRequest req,
        ISecuritySettingsProvider security,
        TeldaBexDbContext db,
        HttpContext ctx,
        ILogger<Program> logger)
    {
        // Checks run in this order: presence, the 8-character minimum, the configured policy, then
        // reuse. All of them run before any database access, so rejected requests cost no lookup
        // or hash.
        if (string.IsNullOrWhiteSpace(req.CurrentPassword) || string.IsNullOrWhiteSpace(req.NewPassword))
        {
            return Results.BadRequest(new { error = "Current password and new password are required." });
        }
        if (req.NewPassword.Length < 8)
        {
            return Results.BadRequest(new { error = "New password must be at least 8 characters." });
        }
        // Admin-configured complexity + blocklist (Settings). Disallow reusing the
        // current password outright as well.
        var policyError = PasswordPolicy.Validate(req.NewPassword, security.Current);
        if (policyError is not null)
        {
            return Results.BadRequest(new { error = policyError });
        }
        // This compares the two request fields as plain strings. It runs before the current
        // password is verified against the stored hash.
        if (req.NewPassword == req.CurrentPassword)
        {
            return Results.BadRequest(new { error = "New password must be different from the current password." });
        }

        var sub = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (sub is null || !Guid.TryParse(sub, out var userId)) return Results.Unauthorized();

        var user = await db.AdminUsers.FindAsync(userId);
        if (user is null || !user.IsActive) return Results.Unauthorized();

        // Verify rehashes the candidate with the salt and cost embedded in the stored hash, so
        // hashes created at another cost still verify.
        if (!BCrypt.Net.BCrypt.Verify(req.CurrentPassword, user.PasswordHash))
        {
            logger.LogWarning("Wrong current password in change-password for user '{Username}'", user.Username);
            return Results.BadRequest(new { error = "Current password is incorrect." });
        }

        // Cost 12 means 2^12 rounds of bcrypt's key setup. A fresh salt is generated and stored
        // inside the hash string.
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword, 12);
        // Clear the operator-mandated first-login forcing once they actually
        // pick a new password — otherwise they'd be stuck in a loop behind
        // the change-password modal forever.
        user.MustChangePassword = false;
        ConsoleSessionValidator.Revoke(user);
        // Also drop any trusted-browser MFA state for this account.
        MfaTrustedBrowser.Revoke(user);
        // One save persists the new hash, the cleared flag and whatever both Revoke calls changed
        // on the tracked user.
        await db.SaveChangesAsync();

        // Bump every cached snapshot for this admin and refresh their cookie so the
        // new stamp lands without forcing a re-login.
        ctx.RequestServices.GetRequiredService<ConsoleSessionValidator>().InvalidateUser(user.Id);

        // Preserve the principal's current amr; the forced-change marker maps back
        // to a plain password sign-in.
        var currentAmr = ctx.User.FindFirstValue("amr");
        // Example: an amr of 'pwd-change' or a missing amr becomes 'pwd', while 'oidc' stays
        // 'oidc'.
        var newAmr = currentAmr is null or "pwd-change" ? "pwd" : currentAmr;
        // The current ticket is read only to copy its persistence, so a persistent cookie stays
        // persistent after reissue. A missing ticket yields a non-persistent one.
        var existing = await ctx.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // The cookie is reissued from the updated user row after the cache invalidation, so the
        // new principal reflects the saved state.
        await ctx.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            CookiePrincipalBuilder.Build(user, newAmr),
            new AuthenticationProperties { IsPersistent = existing.Properties?.IsPersistent == true });

        logger.LogInformation("Admin '{Username}' changed their password", user.Username);
        return Results.Ok(new { message = "Password changed successfully." });
    }

    public static async Task<IResult> GetMe(TeldaBexDbContext db, HttpContext ctx, CancellationToken ct)
    {
        // Unlike Me, this reads the stored row rather than claims, so an email saved by
        // SetUserEmail shows up here on the next call.
        var sub = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (sub is null || !Guid.TryParse(sub, out var userId)) return Results.Unauthorized();
        var user = await db.AdminUsers.FindAsync([userId], ct);
        if (user is null) return Results.Unauthorized();
        return Results.Ok(new { username = user.Username, displayName = user.DisplayName, email = user.Email });
    }

    /// <summary>Sets or clears the signed-in user's own contact email; empty or
    /// whitespace clears it.</summary>
    public static async Task<IResult> SetUserEmail(SetUserEmailRequest req, TeldaBexDbContext db, HttpContext ctx, CancellationToken ct)
    {
        var sub = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (sub is null || !Guid.TryParse(sub, out var userId)) return Results.Unauthorized();
        var user = await db.AdminUsers.FindAsync([userId], ct);
        if (user is null) return Results.Unauthorized();
        // Surrounding whitespace is trimmed before storing, and a whitespace-only value stores
        // null rather than an empty string.
        user.Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim();
        await db.SaveChangesAsync(ct);
        // Returns the value as stored, so the client sees the trimmed or cleared result rather
        // than its own input.
        return Results.Ok(new { email = user.Email });
    }
}
