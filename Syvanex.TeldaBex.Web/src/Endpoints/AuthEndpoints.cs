/*
 * Supports admin sign-in with static helpers: a per-user counter and time window throttle failed
 * second-factor codes, and a cached BCrypt check spots accounts still on the built-in default
 * password. A best-effort mailer sends reset links, and a shared final step issues either the full
 * login cookie or a short forced-password-change cookie. The lockout helpers only change fields on
 * the AdminUser entity, so a caller must save the context for them to take effect.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Core.Services.Notifications;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Admin authentication endpoints.
/// </summary>
public static partial class AuthEndpoints
{
    // Brute-force lockout for the MFA step. The pre-auth cookie alone proves
    // the first factor; it's a short-lived ticket, so an attacker who obtains
    // it could otherwise brute-force the 6-digit TOTP. After MaxMfaAttempts
    // failed codes within the window the account is locked until it expires.
    private const int MaxMfaAttempts = 5;

    private static bool IsMfaLockedOut(AdminUser user)
    {
        // No window start means no failures have been recorded since the last clear, so the user
        // is never locked.
        if (user.MfaLockoutWindowStart is not { } start) return false;
        // A stale count past the window is ignored here but left in place until the next
        // RecordMfaFailure resets it to 1. The strict > keeps an attempt made exactly at the
        // duration inside the window.
        if (DateTime.UtcNow - start > MfaLockoutDuration) return false; // window expired
        // With MaxMfaAttempts at 5, the fifth failure inside one window locks the account until
        // that window expires.
        return user.MfaFailedAttempts >= MaxMfaAttempts;
    }

    private static void RecordMfaFailure(AdminUser user)
    {
        var now = DateTime.UtcNow;
        // Opens a new window when none exists or the old one has lapsed, so a failure after expiry
        // sets the count back to 1 rather than, say, 6.
        if (user.MfaLockoutWindowStart is not { } start || now - start > MfaLockoutDuration)
        {
            // First failure in a fresh window.
            user.MfaLockoutWindowStart = now;
            user.MfaFailedAttempts = 1;
            return;
        }

        // Inside the window the count keeps rising even past the limit, but the window start never
        // moves, so lockout still ends at start plus duration.
        user.MfaFailedAttempts++;
    }

    private static void ClearMfaFailures(AdminUser user)
    {
        // Used after a successful code; removing the window as well means the next failure opens a
        // fresh one.
        user.MfaFailedAttempts = 0;
        user.MfaLockoutWindowStart = null;
    }

    /// <summary>
    /// Verifies the fixed default password against the stored hash and memoizes the answer per hash
    /// string. A changed password produces a new hash and gets its own check, while an unchanged
    /// one skips the costly BCrypt work on later calls.
    /// </summary>
    private static bool DefaultPasswordStillSet(string passwordHash) =>
        DefaultPasswordCache.GetOrAdd(passwordHash, h =>
            BCrypt.Net.BCrypt.Verify("TeldaBex-Change-Me!", h, enhancedEntropy: false));

    private static string Base64UrlEncode(byte[] b)
    {
        // Turns standard Base64 into the URL-safe alphabet without padding; for example, bytes FB
        // FF give "+/8=", then "+/8", then "-_8".
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Best-effort "your admin password-reset link" email. Loads mail settings
    /// and skips if SMTP isn't configured, no server URL is set, or anything
    /// throws — the caller has already rotated the password, so an email
    /// failure must never undo or block the reset.
    /// </summary>
    private static async Task TrySendResetEmailAsync(
        AdminUser user, string token,
        ISystemSettingsRepository settingsRepo, IFieldEncryptor enc,
        ILoggerFactory loggerFactory, CancellationToken ct)
    {
        try
        {
            var mail = await settingsRepo.GetMailSettingsAsync(ct);
            // Only the SMTP provider with a host set can send; every other provider returns
            // silently.
            if (mail.Provider != MailProvider.Smtp || string.IsNullOrWhiteSpace(mail.SmtpHost))
            {
                return; // email not configured — nothing to send
            }

            // Email links use the HTTPS base built from the server URL and
            // server settings, regardless of the port serving the API.
            var settings = await settingsRepo.GetAsync(ct);
            var baseUrl = ServerUrlBuilder.BuildHttpsBase(settings.ServerUrl, settings.ServerSettings);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return; // no server URL set yet — nothing to link to
            }

            // Trailing slashes are trimmed so a base ending in a slash does not produce a double
            // slash; the token is appended as given.
            var link = baseUrl.TrimEnd('/') + "/reset-password?token=" + token;
            // A sender is built on every call from the stored settings, so edited mail settings
            // apply to the next reset. A port of zero or less falls back to 587, and a missing
            // username or decrypted password becomes an empty string.
            var sender = new MailKitEmailSender(
                Options.Create(new SmtpOptions
                {
                    Enabled = true,
                    Host = mail.SmtpHost,
                    Port = mail.SmtpPort > 0 ? mail.SmtpPort : 587,
                    UseStartTls = mail.SmtpUseTls,
                    Username = mail.SmtpUsername ?? "",
                    Password = enc.Unprotect(mail.SmtpPassword) ?? "",
                    FromAddress = mail.FromAddress,
                    FromName = mail.FromName,
                    TimeoutSeconds = 15,
                }),
                loggerFactory.CreateLogger<MailKitEmailSender>());

            var plain = $"A password reset was requested for your Syvanex TeldaBex account '{user.Username}'.\n\n"
                      + $"Reset your password: {link}\n\n"
                      + "This link expires in 1 hour. If you didn't request this, you can ignore this email.";
            var html = $"<p>A password reset was requested for your Syvanex TeldaBex account <strong>{user.Username}</strong>.</p>"
                     + $"<p><a href=\"{link}\">Reset your password</a></p>"
                     + "<p>This link expires in 1 hour. If you didn't request this, you can ignore this email.</p>";

            // Any exception up to and including this send, cancellation included, lands in the
            // catch below and is only logged.
            await sender.SendAsync(user.Email, "Syvanex TeldaBex — Password reset", plain, html, ct);
        }
        catch (Exception e)
        {
            // Never block / undo the (already committed) password reset over an
            // email error.
            loggerFactory.CreateLogger("Syvanex.TeldaBex.Auth.ForgotPassword")
                .LogWarning(e, "Password-reset email send failed for user {UserId} (best-effort).", user.Id);
        }
    }
    /// <summary>
    /// Serializes with default options, so property names keep their declared .NET casing in the
    /// resulting JsonElement.
    /// </summary>
    private static JsonElement ToWireJson<T>(T value) => JsonSerializer.SerializeToElement(value, JsonSerializerOptions.Default);


    /// <summary>
    /// Shared tail of every credential-proof step: force the password change
    /// if required, otherwise stamp LastLoginAt and sign the cookie in for real.
    /// <paramref name="amr"/> records which step satisfied the proof.
    /// </summary>
    private static async Task<IResult> IssueSessionAfterAuthAsync(
        AdminUser user, TeldaBexDbContext db, HttpContext ctx, bool rememberMe,
        ILogger logger, string amr, CancellationToken ct)
    {
        // This branch ignores rememberMe and uses amr only for logging. It issues a 15-minute
        // non-persistent cookie carrying the pwd-change marker, and the client receives only
        // passwordChangeRequired.
        if (user.MustChangePassword)
        {
            // Short-lived, non-persistent session marked with the "pwd-change"
            // AMR, issued only so the forced password change can be completed.
            user.LastLoginAt = DateTime.UtcNow;
            // LastLoginAt is saved before SignInAsync in both branches, so a failed save throws
            // before any cookie is issued.
            await db.SaveChangesAsync(ct);
            await ctx.SignInAsync("Cookies",
                CookiePrincipalBuilder.Build(user, "pwd-change"),
                new AuthenticationProperties { IsPersistent = false, ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(15) });
            logger.LogInformation("Password change required for '{Username}' at login ({AuthMethod})", user.Username, amr);
            return Results.Ok(new { passwordChangeRequired = true });
        }

        user.LastLoginAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // The full session carries the caller's amr and persists across browser restarts only when
        // rememberMe is true.
        await ctx.SignInAsync("Cookies", CookiePrincipalBuilder.Build(user, amr),
            new AuthenticationProperties { IsPersistent = rememberMe });
        logger.LogInformation("Admin '{Username}' logged in ({AuthMethod})", user.Username, amr);
        return Results.Ok(new { username = user.Username, displayName = user.DisplayName, role = user.Role });
    }

    /// <summary>Uppercase hex SHA-256 of the string's UTF-8 bytes.</summary>
    private static string Sha256Hex(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}
