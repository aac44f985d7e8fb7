/*
 * Admin account endpoints: one lists console users with their SSO provider names, the admin user
 * actions create, edit, (de)activate, delete, unlock or reset a user, and one completes a password
 * reset from a one-time token. The reset finds the user by a hash of the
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

    // ── Admin user actions ───────────────────────────────────────────────────
    // Each action that changes activation, role, session version or existence drops the target's
    // cached session state once saved, so the change reaches open sessions at once.

    private static readonly string[] ValidRoles = ["admins", "approvers", "users"];

    private static async Task<IResult> CreateAdminUserAsync(
        CreateAdminUserRequest req,
        ISecuritySettingsProvider security,
        TeldaBexDbContext db,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
            return Results.BadRequest(new { error = "Username and password are required." });

        // Admin creation must satisfy the same policy as self-service change.
        var rejection = PasswordPolicy.Validate(req.Password, security.Current);
        if (rejection is not null)
            return Results.BadRequest(new { error = rejection });

        // Normalised as at sign-in, so names differing only in case or spaces collide.
        var username = req.Username.Trim().ToLowerInvariant();
        if (await db.AdminUsers.AnyAsync(u => u.Username == username, ct))
            return Results.Conflict(new { error = $"Username '{username}' is already taken." });

        if (string.IsNullOrWhiteSpace(req.Role) || !ValidRoles.Contains(req.Role))
            return Results.BadRequest(new { error = $"Invalid role '{req.Role}'. Must be one of: admins, approvers, users." });

        var user = new AdminUser
        {
            Username = username,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.Password, 12),
            DisplayName = req.DisplayName?.Trim() ?? username,
            Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim(),
            Role = req.Role,
            IsActive = true,
        };
        db.AdminUsers.Add(user);
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Admin user '{Username}' created", username);
        return Results.Created($"/auth/admin/users/{user.Id}", ToAdminUserDto(user));
    }

    private static async Task<IResult> SetAdminUserEmailAsync(
        Guid id, SetUserEmailRequest req, TeldaBexDbContext db, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        // A blank email clears the stored one.
        user.Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim();
        await db.SaveChangesAsync(ct);
        return Results.Ok(ToAdminUserDto(user));
    }

    private static async Task<IResult> DeactivateAdminUserAsync(
        Guid id, TeldaBexDbContext db, HttpContext ctx, ConsoleSessionValidator sessions,
        ILogger<Program> logger, CancellationToken ct)
    {
        if (Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var callerId) && callerId == id)
            return Results.BadRequest(new { error = "You cannot deactivate your own account." });

        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        // Revoke any outstanding console session and trusted-browser cookies immediately.
        user.IsActive = false;
        user.DisabledAt = DateTime.UtcNow;
        ConsoleSessionValidator.Revoke(user);
        MfaTrustedBrowser.Revoke(user);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogInformation("Admin user '{Username}' deactivated", user.Username);
        return Results.Ok(ToAdminUserDto(user));
    }

    private static async Task<IResult> ActivateAdminUserAsync(
        Guid id, TeldaBexDbContext db, ConsoleSessionValidator sessions,
        ILogger<Program> logger, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        // Revoking again keeps cookies issued before the account was disabled invalid.
        user.IsActive = true;
        user.DisabledAt = null;
        ConsoleSessionValidator.Revoke(user);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogInformation("Admin user '{Username}' reactivated", user.Username);
        return Results.Ok(ToAdminUserDto(user));
    }

    private static async Task<IResult> DeleteAdminUserAsync(
        Guid id, TeldaBexDbContext db, HttpContext ctx, ConsoleSessionValidator sessions,
        ILogger<Program> logger, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        // The built-in seeded admin cannot be deleted.
        if (user.Username == "admin")
            return Results.BadRequest(new { error = "The built-in 'admin' account cannot be deleted." });
        if (Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var callerId) && callerId == id)
            return Results.BadRequest(new { error = "You cannot delete your own account." });

        db.AdminUsers.Remove(user);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogInformation("Admin user '{Username}' deleted", user.Username);
        return Results.NoContent();
    }

    /// <summary>
    /// Clears MFA state and all registered passkeys so the user signs in with the password alone
    /// and re-enrols; their sessions are revoked.
    /// </summary>
    private static async Task<IResult> ResetUserMfaAsync(
        Guid id, TeldaBexDbContext db, HttpContext ctx, ConsoleSessionValidator sessions,
        ILogger<Program> logger, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        user.MfaEnabled = false;
        user.MfaSecretEncrypted = null;
        user.MfaEnabledAt = null;
        user.MfaRecoveryCodesJson = null;
        ClearMfaFailures(user);
        ConsoleSessionValidator.Revoke(user);
        MfaTrustedBrowser.Revoke(user);

        // The passkey removal is saved in the same call as the MFA fields.
        var passkeys = await db.AdminUserPasskeys.Where(p => p.AdminUserId == id).ToListAsync(ct);
        db.AdminUserPasskeys.RemoveRange(passkeys);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogWarning("Admin '{Admin}' reset MFA for user '{Username}' ({PasskeyCount} passkey(s) removed)",
            ctx.User.Identity?.Name ?? "unknown", user.Username, passkeys.Count);
        return Results.Ok(new { message = $"MFA has been reset for {user.Username}." });
    }

    /// <summary>
    /// Sets a temporary password that the user must change at next sign-in, clears the MFA
    /// lockout and revokes the user's sessions and trusted browsers.
    /// </summary>
    private static async Task<IResult> AdminResetUserPasswordAsync(
        Guid id, AdminResetPasswordRequest req, ISecuritySettingsProvider security, TeldaBexDbContext db,
        HttpContext ctx, ConsoleSessionValidator sessions, ILogger<Program> logger, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        if (string.Equals(user.Username, ctx.User.Identity?.Name, StringComparison.OrdinalIgnoreCase))
            return Results.Problem(
                detail: "Change your own password from My Profile, which requires your current password. "
                      + "If you have lost it, another administrator can reset it for you.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Cannot reset your own password here");

        if (!string.Equals(user.AuthSource, "Local", StringComparison.OrdinalIgnoreCase))
            return Results.Problem(
                detail: $"'{user.Username}' signs in through an identity provider ({user.AuthSource}), "
                      + "so it has no TeldaBex password to reset. Change the password at the identity provider instead.",
                statusCode: StatusCodes.Status400BadRequest,
                title: "Not a local account");

        var rejection = PasswordPolicy.Validate(req.NewPassword, security.Current);
        if (rejection is not null)
            return Results.BadRequest(new { error = rejection });

        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword, 12);
        user.MustChangePassword = true;
        ConsoleSessionValidator.Revoke(user);
        MfaTrustedBrowser.Revoke(user);
        ClearMfaFailures(user);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogWarning("Admin '{Admin}' reset the password for local user '{Username}'; they must change it at next sign-in.",
            ctx.User.Identity?.Name ?? "unknown", user.Username);
        return Results.Ok(new { message = $"Password reset for {user.Username}. They will be required to change it at next sign-in." });
    }

    private static async Task<IResult> ChangeUserRoleAsync(
        Guid id, SetRoleRequest req, TeldaBexDbContext db, ConsoleSessionValidator sessions,
        ILogger<Program> logger, CancellationToken ct)
    {
        if (!ValidRoles.Contains(req.Role))
            return Results.BadRequest(new { error = $"Invalid role '{req.Role}'. Must be one of: admins, approvers, users." });

        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        // The built-in seeded admin keeps its role.
        if (user.Username == "admin")
            return Results.BadRequest(new { error = "The built-in 'admin' account role cannot be changed." });

        // Sessions carrying the old role claim must sign in again.
        user.Role = req.Role;
        ConsoleSessionValidator.Revoke(user);
        await db.SaveChangesAsync(ct);
        sessions.InvalidateUser(id);

        logger.LogInformation("Admin user '{Username}' role changed to '{Role}'", user.Username, user.Role);
        return Results.Ok(ToAdminUserDto(user));
    }

    /// <summary>Clears the MFA lockout only; sessions and trusted browsers are left as they are.</summary>
    private static async Task<IResult> AdminUnlockUserAsync(
        Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger, CancellationToken ct)
    {
        var user = await db.AdminUsers.FindAsync([id], ct);
        if (user is null) return Results.NotFound();

        ClearMfaFailures(user);
        await db.SaveChangesAsync(ct);

        logger.LogWarning("Admin '{Admin}' cleared the login lockout for user '{Username}'",
            ctx.User.Identity?.Name ?? "unknown", user.Username);
        return Results.Ok(new { message = $"{user.Username} has been unlocked." });
    }
}
