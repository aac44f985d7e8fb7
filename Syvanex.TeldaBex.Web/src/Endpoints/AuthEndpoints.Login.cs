/*
 * Maps the sign-in, sign-out and own-passkey listing routes onto a route group. A login request
 * passes through an address block check, a username lookup, a password hash comparison and an
 * optional second-factor step. It ends in one of three ways: a refusal, a challenge asking for a
 * code, or a signed-in cookie. Failures are reported to the login block service, so repeated bad
 * passwords from one address can lead to a block. Success is reported to it just before
 * IssueSessionAfterAuthAsync issues the full session, while the enrolment branch instead issues a
 * short restricted cookie and returns early.
 */
using System.Security.Claims;
using System.Text.Json;
using BCrypt.Net;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    /// <summary>
    /// Code carries either a time-based code or a recovery code; when it is null or blank on an
    /// account that must pass MFA, the endpoint answers with a challenge rather than an error.
    /// RememberMe and TrustBrowser default to false, so clients that omit them get neither.
    /// </summary>
    private sealed record LoginRequest(string Username, string Password, string? Code, bool RememberMe = false, bool TrustBrowser = false);

    /// <summary>
    /// Verified against when no active account has the name, at the same work factor as stored
    /// hashes.
    /// </summary>
    private static readonly string DummyPasswordHash = BCrypt.Net.BCrypt.HashPassword("dummy", 12);

    public static void Map(RouteGroupBuilder group)
    {
        group.MapPost("/login", LoginAsync);

        // Sign out by clearing the session cookie.
        group.MapPost("/logout", async (HttpContext ctx) =>
        {
            // Sign-out only clears the cookie for this scheme; no database state is changed here.
            await ctx.SignOutAsync(TeldaBexAuthDefaults.Scheme);
            return Results.Ok();
        }).RequireAuthorization();

        // List the authenticated caller's own passkeys. No raw key
        // material is exposed — only id, label, and timestamps.
        group.MapGet("/me/passkeys", ListPasskeysAsync).RequireAuthorization();
    }

    private static async Task<IResult> LoginAsync(
        [FromBody] LoginRequest req,
        HttpContext ctx,
        ILoginBlockService loginBlocks,
        TeldaBexDbContext db,
        ISystemSettingsRepository settingsRepo,
        IFieldEncryptor fieldEncryptor,
        IMfaService mfaService,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        // Blank or whitespace-only values get a 400 before any block check, lookup or failure
        // recording, so such requests never count against the address.
        if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
            return Results.BadRequest(new { error = "Username and password are required." });

        // RemoteIpAddress can be null, in which case ip is null and is passed on as null to
        // every block service call below.
        var ip = ctx.Connection.RemoteIpAddress?.ToString();
        var ua = ctx.Request.Headers.UserAgent.ToString();

        // Reject blocked addresses before any credential work.
        // This runs first so a blocked client never reaches the password check.
        var block = await loginBlocks.GetActiveBlockAsync(ip, ct);
        if (block is not null)
        {
            logger.LogWarning("Refused sign-in from blocked address {IpAddress} (blocked at {BlockedAt}, user agent: {UserAgent}).",
                ip, block.BlockedAt, ua);
            return Results.Json(
                new { error = "Sign-in from this network address is currently blocked. Contact an administrator.", blocked = true },
                statusCode: StatusCodes.Status403Forbidden);
        }

        // Trimming and lower-casing makes " Alice " and "alice" find the same account, so the
        // equality match only succeeds for stored usernames that are already lower-case.
        // Inactive accounts are treated exactly like unknown ones.
        var username = req.Username.Trim().ToLowerInvariant();
        var user = await db.AdminUsers
            .FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);

        // Always verify, either against the real user's hash or against a dummy hash made once,
        // so the time budget of a failed login doesn't reveal whether the username exists.
        var hash = user?.PasswordHash ?? DummyPasswordHash;
        var ok = BCrypt.Net.BCrypt.Verify(req.Password, hash);
        // An unknown name, an inactive account and a wrong password all land here and get the
        // same 401, so the response does not say which check failed.
        if (user is null || !ok)
        {
            // Don't log the attempted password
            logger.LogWarning("Failed login attempt for username '{Username}' (user agent: {UserAgent})", username, ua);

            // Count the failure against the address; this may install a block once the
            // configured threshold is reached.
            await loginBlocks.RecordFailureAsync(ip, username, ua, ct);

            return Results.Unauthorized();
        }

        // MFA step: password correct, but MFA has not yet been verified for this session.
        var settings = await settingsRepo.GetAsync(ct);
        // MFA applies to every account, local and SSO alike.
        var mfaEligible = true;
        // The trusted-browser check only runs for accounts that would otherwise be challenged,
        // and only while the setting is on, so switching the setting off makes earlier grants
        // ignored here.
        var userNeedsMfa = user.MfaEnabled && mfaEligible;
        if (userNeedsMfa && settings.MfaTrustBrowserEnabled
            && MfaTrustedBrowser.IsTrusted(ctx, user))
        {
            logger.LogInformation("MFA skipped for '{Username}': trusted browser", username);
            userNeedsMfa = false;
        }
        if (userNeedsMfa)
        {
            // Lockout is checked before the code, so a locked account gets 429 even when it
            // sends a valid code.
            if (IsMfaLockedOut(user))
            {
                logger.LogWarning("MFA locked out for user '{Username}'", username);
                return Results.Json(new { error = "Too many failed authentication attempts. Try again later." }, statusCode: StatusCodes.Status429TooManyRequests);
            }
            if (string.IsNullOrWhiteSpace(req.Code))
            {
                logger.LogInformation("MFA challenge issued for user '{Username}'", username);
                // The challenge reply tells the client whether a passkey exists and advertises
                // a 30-day trust period only when browser trust is enabled, otherwise 0.
                var hasPasskey = await db.AdminUserPasskeys.AnyAsync(p => p.AdminUserId == user.Id, ct);
                return Results.Ok(new { mfaRequired = true, hasPasskey, trustBrowserDays = settings.MfaTrustBrowserEnabled ? MfaTrustedBrowser.Days : 0 });
            }
            // When no secret comes back, mfaOk stays false, and every code, recovery codes
            // included, is counted as a failure.
            var secret = fieldEncryptor.Unprotect(user.MfaSecretEncrypted);
            var mfaOk = false;
            var usedRecoveryCode = false;
            if (secret is not null)
            {
                mfaOk = mfaService.VerifyCode(secret, req.Code);
                if (!mfaOk)
                {
                    // Recovery codes are only tried after the time-based code fails. A null or
                    // empty JSON column gives an empty list, and the list returned in updated
                    // replaces the stored JSON on the tracked entity.
                    var codes = string.IsNullOrEmpty(user.MfaRecoveryCodesJson)
                        ? new List<string>()
                        : JsonSerializer.Deserialize<List<string>>(user.MfaRecoveryCodesJson) ?? [];
                    if (mfaService.TryConsumeRecoveryCode(codes, req.Code, out var updated))
                    {
                        user.MfaRecoveryCodesJson = JsonSerializer.Serialize(updated);
                        usedRecoveryCode = true;
                        mfaOk = true;
                    }
                }
            }
            if (!mfaOk)
            {
                // The failure is written to the user and saved before returning, so the count
                // survives across requests and is what IsMfaLockedOut sees on the next
                // attempt.
                RecordMfaFailure(user);
                await db.SaveChangesAsync(ct);
                logger.LogWarning("Invalid MFA code for user '{Username}'", username);
                return Results.Json(new { error = "Invalid authentication code." }, statusCode: StatusCodes.Status401Unauthorized);
            }
            ClearMfaFailures(user);
            if (usedRecoveryCode)
                logger.LogWarning("User '{Username}' logged in using a recovery code", username);

            // Offer to trust this browser for a period.
            if (req.TrustBrowser && settings.MfaTrustBrowserEnabled && !usedRecoveryCode)
            {
                MfaTrustedBrowser.Grant(ctx, user);
                logger.LogInformation("Browser trusted for {Days} days by '{Username}'",
                    MfaTrustedBrowser.Days, username);
            }
        }
        else if (settings.MfaRequired && mfaEligible && !user.MfaEnabled)
        {
            // Enforcement on and this account is not enrolled: log the user in but send them
            // to the enrolment flow. They receive a restricted (mfa-enroll) cookie and must
            // complete enrolment before the full session cookie is issued.
            user.LastLoginAt = DateTime.UtcNow;
            // This branch returns before the normal session path, so its change is saved here
            // directly.
            await db.SaveChangesAsync(ct);

            const int enrollMinutes = 15;
            // The restricted principal is non-persistent and expires after 15 minutes, so an
            // enrolment left unfinished past that point needs a fresh password sign-in.
            var partialPrincipal = CookiePrincipalBuilder.Build(user, "mfa-enroll");
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, partialPrincipal,
                new AuthenticationProperties
                {
                    IsPersistent = false,
                    ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(enrollMinutes)
                });

            logger.LogInformation("MFA enrolment required for '{Username}' (enforcement on, not enrolled)", username);
            return Results.Ok(new { mfaRequired = true, enrollmentRequired = true });
        }

        // Success is reported to the block service only here, after every check including MFA
        // has passed; the enrolment branch returns without reporting it.
        loginBlocks.RecordSuccess(ip);
        return await IssueSessionAfterAuthAsync(user, db, ctx, req.RememberMe, logger, "pwd", ct);
    }

    private static async Task<IResult> ListPasskeysAsync(HttpContext ctx, TeldaBexDbContext db)
    {
        // The user id comes from the NameIdentifier claim, and a missing or non-Guid value
        // gets a 401.
        var idStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (idStr is null || !Guid.TryParse(idStr, out var userId))
            return Results.Unauthorized();

        // Filtering on the caller's own id means users only ever see their own passkeys,
        // listed oldest first.
        var passkeys = await db.AdminUserPasskeys
            .Where(p => p.AdminUserId == userId)
            .OrderBy(p => p.CreatedAt)
            .Select(p => new
            {
                p.Id,
                p.DeviceLabel,
                p.CreatedAt,
                p.LastUsedAt
            })
            .ToListAsync();

        return Results.Ok(passkeys);
    }
}
