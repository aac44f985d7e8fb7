/*
 * Admin account endpoints: one lists console users with their SSO provider names, and one
 * completes a password reset from a one-time token. The reset finds the user by a hash of the
 * submitted token and replaces the BCrypt password hash. It clears the token so it cannot be
 * reused and wipes MFA failure and trusted-browser state. It saves, and only then drops the user's
 * live console sessions.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using Fido2NetLib;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    // ── Admin User Management ─────────────────────────────────────────────────

    public static async Task<IResult> ListAdminUsersAsync(
        TeldaBexDbContext db)
    {
        // Ordering by Username keeps the list stable between calls.
        var users = await db.AdminUsers.OrderBy(u => u.Username).ToListAsync();
        // Provider names are loaded once into an Id-to-DisplayName map, so each user's DTO is
        // built without another query.
        var providerNames = await db.SsoProviders
            .Select(x => new { x.Id, x.DisplayName })
            .ToDictionaryAsync(x => x.Id, x => x.DisplayName);
        return Results.Ok(users.Select(u => ToAdminUserDto(u, providerNames)).ToList());
    }

    // ── Reset password ───────────────────────────────────────────────────────

    public static async Task<IResult> ResetPasswordAsync(
        ResetPasswordRequest req,
        TeldaBexDbContext db,
        ConsoleSessionValidator sessions,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        // Whitespace-only values fail here, so a password of eight spaces never reaches the length
        // check.
        if (string.IsNullOrWhiteSpace(req.Token) || string.IsNullOrWhiteSpace(req.NewPassword))
            return Results.BadRequest(new { error = "Token and new password are required." });

        if (req.NewPassword.Length < 8)
            return Results.BadRequest(new { error = "New password must be at least 8 characters." });

        // Only a hash of the token is stored, so the submitted token is trimmed, passed through
        // Sha256Hex and matched against PasswordResetTokenHash.
        var hash = Sha256Hex(req.Token.Trim());
        var now  = DateTime.UtcNow;
        // A token past its expiry, or a user with no expiry set, matches nothing and gets the same
        // generic error as an unknown token.
        var user = await db.AdminUsers.FirstOrDefaultAsync(
            u => u.PasswordResetTokenHash == hash
                 && u.PasswordResetTokenExpiresAt != null
                 && u.PasswordResetTokenExpiresAt > now, ct);

        if (user is null)
            return Results.BadRequest(new { error = "This password reset link is invalid or has expired." });

        user.PasswordHash                = BCrypt.Net.BCrypt.HashPassword(req.NewPassword, 12);
        // Clearing the hash and expiry makes the link single-use; a second submission of the same
        // token finds no user.
        user.PasswordResetTokenHash      = null;
        user.PasswordResetTokenExpiresAt = null;
        user.MustChangePassword          = false;

        // A password reset is a full account recovery — drop accumulated MFA failure
        // history and any trusted-device cookie, so the user re-proves second factors
        // with the new password.
        ClearMfaFailures(user);
        ConsoleSessionValidator.Revoke(user);
        Syvanex.TeldaBex.Web.Infrastructure.Auth.MfaTrustedBrowser.Revoke(user);
        // Saving happens before sessions are invalidated, so if SaveChangesAsync throws, existing
        // sessions stay open and the old password remains in force.
        await db.SaveChangesAsync(ct);

        // Drop any open console sessions so the new password takes effect immediately.
        sessions.InvalidateUser(user.Id);

        logger.LogInformation("Password reset completed for user '{Username}'", user.Username);
        return Results.Ok(new { message = "Your password has been reset. You can now sign in." });
    }
}
