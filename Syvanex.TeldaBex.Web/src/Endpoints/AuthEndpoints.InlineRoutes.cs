/*
 * Maps the console's sign-in, session, own-password, passkey and user-administration HTTP routes
 * onto one route builder. Password sign-in verifies a BCrypt hash. For users with a second factor
 * it then checks lockout, a trusted-browser cookie, a one-time code or a recovery code before
 * handing off to IssueSessionAfterAuthAsync. Passkey sign-in and registration are two-step Fido2
 * ceremonies whose options PasskeyCeremonyStore holds between begin and finish. Changes that
 * matter for security call ConsoleSessionValidator.Revoke and MfaTrustedBrowser.Revoke on the
 * tracked user before SaveChangesAsync, so the new state is saved in the same call. Administration
 * routes share a group whose filter drops cached session state for the targeted user id after
 * every non-GET call.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Fido2NetLib;
using Fido2NetLib.Objects;
using BCrypt.Net;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Serilog;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Syvanex.TeldaBex.Web.Infrastructure.Output;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    /// <summary>
    /// Extension method that registers every route and returns the same builder so startup code can
    /// chain calls. The helpers it uses, such as IsMfaLockedOut, RecordMfaFailure, ClearMfaFailures
    /// and IssueSessionAfterAuthAsync, belong to this partial class but are defined elsewhere.
    /// </summary>
    public static IEndpointRouteBuilder MapAuthEndpoints(this IEndpointRouteBuilder app)
    {
        // ── Login (public) ───────────────────────────────────────────────────
        app.MapPost("/auth/login", async (
            LoginRequest req, TeldaBexDbContext db, ISystemSettingsRepository settingsRepo, HttpContext ctx, ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // Null or whitespace-only values are rejected first, so the Trim and ToLowerInvariant
            // below never run on a null.
            if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
                return Results.BadRequest(new { error = "Username and password are required." });

            // Usernames are matched trimmed and lower-cased, so " Alice " and "alice" find the
            // same row. Inactive users are filtered out in the query and so look the same as
            // unknown ones.
            var username = req.Username.Trim().ToLowerInvariant();
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);

            // Constant-time comparison regardless of whether the user exists
            const string dummyHash = "$2a$11$00000000000000000000000000000000000000000000000000000";
            // When no user matches, a fixed hash is still passed to Verify, so an unknown username
            // also pays for a BCrypt check instead of returning at once.
            var hashToVerify = user?.PasswordHash ?? dummyHash;
            var isPasswordHashValid = BCrypt.Net.BCrypt.Verify(req.Password, hashToVerify);

            // A user created by a domain sync has no TeldaBex password. They may
            // only sign in through their identity provider, so a local attempt
            // against their username fails until the account is claimed.
            var isLocalPasswordAccepted = isPasswordHashValid
                && user is not null
                && string.Equals(user.AuthSource, AdminUser.AuthSourceLocal, StringComparison.OrdinalIgnoreCase);
            
            // Unknown user, wrong password and non-local account all end in the same plain 401, so
            // the response does not show which check failed.
            if (user is null || !isLocalPasswordAccepted)
            {
                logger.LogWarning("Failed login attempt for username '{Username}'", username);
                return Results.Unauthorized();
            }

            // This block runs only after the password check has passed. Users without a second
            // factor skip it and go straight to session issue below.
            if (user.MfaEnabled)
            {
                // Lockout is checked before the trusted-browser cookie and the code, so a
                // locked-out user gets 429 even with a valid cookie or a correct code.
                if (IsMfaLockedOut(user))
                {
                    logger.LogWarning("MFA locked out for user '{Username}'", username);
                    return Results.StatusCode(429); // Too Many Requests
                }

                // Trusted-browser bypass: a valid "remember this device" cookie skips
                // the second factor (the password was verified above). The tokenVersion
                // check is what makes disabling a user revoke outstanding cookies.
                bool trustAllowed = (await settingsRepo.GetAsync(ct)).MfaTrustBrowserEnabled;
                // The system setting is read on every request. Turning it off makes existing
                // trusted-browser cookies ineffective here without changing them.
                if (trustAllowed && MfaTrustedBrowser.TryValidate(ctx.Request.Cookies, user))
                {
                    // A valid cookie counts as a passed second factor, so the failure state is
                    // reset and saved before the session is issued.
                    ClearMfaFailures(user);
                    await db.SaveChangesAsync(ct);
                    LogUserSuccessfulLogin(logger, username, "MFA (trusted browser)",
                        ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown");
                    // This path returns early with AdminUserAuthMethod.Mfa. The code path falls
                    // through to the end and passes AdminUserAuthMethod.Local.
                    return await IssueSessionAfterAuthAsync(
                        user, db, ctx, req.RememberMe, logger, AdminUserAuthMethod.Mfa, ct);
                }

                // This is the first round trip. With a correct password and no code, the client
                // gets 200 with mfaRequired and then resends username, password and code together.
                // No failure is recorded in this case.
                if (string.IsNullOrWhiteSpace(req.MfaCode))
                    return Results.Json(new { mfaRequired = true }, statusCode: 200);

                // The normalised code is used only for the one-time-code check. The recovery-code
                // check below gets the raw input.
                var normalizedMfaCode = MfaService.NormalizeCode(req.MfaCode);
                // A user with MFA enabled but no stored secret can never pass this check and can
                // get in only with a recovery code.
                var isTotpCodeValid = !string.IsNullOrWhiteSpace(user.MfaSecretEncrypted)
                    && MfaService.VerifyCode(MfaService.Unprotect(user.MfaSecretEncrypted), normalizedMfaCode);

                // Recovery codes are tried only after the one-time code has failed, so a valid
                // one-time code never uses up a recovery code. Consuming a code changes the user
                // row, and the SaveChangesAsync calls below save that change.
                var isRecoveryCodeValid = !isTotpCodeValid
                    && MfaService.VerifyAndConsumeRecoveryCode(user, req.MfaCode);
                
                if (!isTotpCodeValid && !isRecoveryCodeValid)
                {
                    // Each wrong code is recorded and saved at once. This is the state
                    // IsMfaLockedOut reads, so repeated wrong codes eventually turn into 429
                    // above.
                    RecordMfaFailure(user);
                    await db.SaveChangesAsync(ct);
                    logger.LogWarning("Invalid MFA code for user '{Username}'", username);
                    return Results.Json(new { error = "Invalid authentication code." }, statusCode: 401);
                }

                ClearMfaFailures(user);
                // The cookie is granted only when the client asked for it and the system setting
                // allows it. Grant runs before SaveChangesAsync, so any change it makes to the
                // user is saved in the same call.
                bool trustBrowser = req.TrustBrowser && trustAllowed;
                if (trustBrowser)
                    MfaTrustedBrowser.Grant(ctx, user);
                await db.SaveChangesAsync(ct);
            }

            // The label shows whether a second factor was checked. The trusted-browser path has
            // already logged and returned above.
            LogUserSuccessfulLogin(logger, username, user.MfaEnabled ? "local+MFA" : "local",
                ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown");

            return await IssueSessionAfterAuthAsync(
                user, db, ctx, req.RememberMe, logger, AdminUserAuthMethod.Local, ct);
        }).AllowAnonymous();

        // ── Session probe (any authenticated cookie user) ────────────────────
        app.MapGet("/auth/me", async (
            ConsoleSessionValidator consoleSessionValidator,
            ClaimsPrincipal principal,
            CancellationToken ct) =>
        {
            // Principals that did not come from a console cookie get 403 before any session check
            // is done.
            if (!ConsoleAuthEndpointAccess.IsCookieConsoleUser(principal))
                return Results.Json(new { error = "Cookie session required." }, statusCode: 403);

            // A cookie can be well-formed and still stale, for example after Revoke has bumped the
            // token version. Such sessions get 401 here.
            var valid = await consoleSessionValidator.ValidatePrincipalAsync(principal, ct);
            if (!valid)
                return Results.Json(new { error = "Session expired." }, statusCode: 401);

            var username = principal?.FindFirstValue(ConsoleAuthEndpointAccess.UsernameClaimType) ?? "";
            // Only two method strings are ever returned: "kerberos" when the principal carries the
            // Kerberos roles claim, and "local+mfa" for every other principal.
            var isKerb = principal is not null && ConsoleAuthEndpointAccess.HasKerberosConsoleRolesClaim(principal);
            var authMethod = isKerb ? "kerberos" : "local+mfa";
            var tv = principal?.FindFirstValue(ConsoleAuthEndpointAccess.TokenVersionClaimType);
            var passwordExpiresClaim = principal?.FindFirstValue(ConsoleAuthEndpointAccess.PasswordExpiresClaimType);
            // The claim holds Unix seconds. A missing claim gives a null expiry.
            DateTimeOffset? passwordExpiresAt = passwordExpiresClaim is null
                ? null
                : DateTimeOffset.FromUnixTimeSeconds(long.Parse(passwordExpiresClaim));

            // A missing or non-numeric token-version claim is reported as 1.
            return Results.Ok(new MeDto(username, authMethod, int.TryParse(tv, out var v) ? v : 1, passwordExpiresAt));
        }).RequireConsoleUser();

        // ── Change own password (any authenticated cookie user) ──────────────
        app.MapPost("/auth/me/change-password", async (
            ChangePasswordRequest req, TeldaBexDbContext db, ClaimsPrincipal principal,
            ISecuritySettingsProvider security,
            IPasswordHistoryService passwordHistory,
            HttpContext ctx, ILogger<Program> logger, CancellationToken ct) =>
        {
            // The caller is looked up by the username claim among active users only, so a disabled
            // account gets 404 even while it still holds a cookie.
            var usernameClaim = principal.FindFirstValue(ConsoleAuthEndpointAccess.UsernameClaimType);
            if (string.IsNullOrEmpty(usernameClaim))
                return Results.NotFound();

            var user = await db.AdminUsers.FirstOrDefaultAsync(
                u => u.Username == usernameClaim && u.IsActive, ct);
            if (user is null)
                return Results.NotFound();

            if (string.IsNullOrWhiteSpace(req.CurrentPassword)
                || string.IsNullOrWhiteSpace(req.NewPassword))
                return Results.BadRequest(new { error = "Both currentPassword and newPassword are required." });

            // A principal carrying a password-change token skips the current-password check.
            // Otherwise the current password must verify. A user with no stored hash is checked
            // against a freshly hashed placeholder, so the attempt still costs BCrypt time and
            // fails.
            if (!principal.HasPasswordChangeToken())
            {
                var currentPasswordHash = user.PasswordHash
                    ?? BCrypt.Net.BCrypt.HashPassword("dummy");

                if (!BCrypt.Net.BCrypt.Verify(req.CurrentPassword, currentPasswordHash))
                {
                    logger.LogWarning(
                        "Failed password change attempt for '{Username}' (incorrect current password)",
                        user.Username);
                    return Results.Unauthorized();
                }
            }

            // Policy is checked before history, so a password that breaks the policy is rejected
            // without reading stored hashes.
            var rejection = PasswordPolicy.Validate(req.NewPassword, security.Current);
            if (rejection is not null)
                return Results.BadRequest(new { error = rejection });

            if (await passwordHistory.IsReusedAsync(user, req.NewPassword, ct))
                return Results.BadRequest(new
                {
                    error = $"Choose a password that is different from the last "
                          + $"{security.Current.PasswordHistoryCount} you have used."
                });

            // The outgoing hash is recorded before it is overwritten. Swapping these two lines
            // would record the new hash as history instead.
            passwordHistory.RecordCurrentHash(user);
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword);
            // Setting the change time and clearing MustChangePassword ends the forced-change state
            // that an admin reset sets.
            user.PasswordChangedAt = DateTime.UtcNow;
            user.MustChangePassword = false;

            // The change is the security event: terminate every other
            // session (they still carry the pre-change version) and
            // re-issue only this one, so the admin who triggered it is
            // not logged out.
            ConsoleSessionValidator.Revoke(user);

            // The new hash and the bumped token version are saved together, so neither is stored
            // without the other.
            await db.SaveChangesAsync(ct);

            // Revoking above bumped TokenVersion, so the session must be re-issued
            // with the new version or it fails validation and logs the admin out.
            await ctx.SignOutAsync(ConsoleAuthDefaults.Scheme);
            // Both the cookie scheme and the OIDC scheme are signed out so no session with the old
            // version remains. Then a new cookie carrying the current version is issued for this
            // user.
            await ctx.SignOutAsync(ConsoleAuthDefaults.OidcScheme);
            await ConsoleSessionIssuer.IssueAsync(ctx, user);

            logger.LogInformation(
                "Admin user '{Username}' changed their password; other sessions invalidated", user.Username);

            return Results.Ok(new ApiMessageDto("Password changed."));
        }).RequireConsoleUser();

        // ── Admin MFA status (requireAdminUsers) ────────────────────────────
        app.MapGet("/auth/admin/mfa/status", async (TeldaBexDbContext db, CancellationToken ct) =>
        {
            // Only active users are listed, ordered by username and projected straight to the DTO,
            // so no entities are tracked.
            var list = await db.AdminUsers.AsNoTracking()
                .Where(u => u.IsActive)
                .OrderBy(u => u.Username)
                .Select(u => new AdminMfaPeerStatusDto(
                    u.Username, u.DisplayName, u.Email, u.MfaEnabled, u.MfaEnabledAt))
                .ToListAsync(ct);

            return Results.Ok(list);
        }).RequireAdminUsers();

        // ── Admin MFA control (requireAdminUsers) ───────────────────────────
        app.MapPost("/auth/admin/mfa/revoke", async (
            AdminMfaRevokeRequest req,
            TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // The username is normalised the same way as at login. Unlike login, inactive users
            // also match here, so their MFA can still be revoked.
            var username = req.Username.Trim().ToLowerInvariant();
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username, ct);
            if (user is null)
                return Results.NotFound();

            // The acting admin's name is taken from the principal's Identity.Name and is used only
            // in the log line.
            var currentAdmin = ctx.User.Identity?.Name ?? "unknown";
            // The flag, secret, enable time and recovery codes are cleared together, which returns
            // the user to password-only sign-in. The two Revoke calls end existing sessions and
            // trusted-browser cookies.
            user.MfaEnabled = false;
            user.MfaSecretEncrypted = null;
            user.MfaEnabledAt = null;
            user.MfaRecoveryCodesJson = null;
            ClearMfaFailures(user);
            ConsoleSessionValidator.Revoke(user);
            MfaTrustedBrowser.Revoke(user);

            // The passkey removal is saved in the same SaveChangesAsync as the MFA fields. Entity
            // Framework applies one SaveChangesAsync as a single transaction, so either both are
            // stored or neither is.
            var passkeys = await db.AdminUserPasskeys.Where(p => p.AdminUserId == user.Id).ToListAsync(ct);
            db.AdminUserPasskeys.RemoveRange(passkeys);
            await db.SaveChangesAsync(ct);

            logger.LogWarning("Admin '{Admin}' revoked MFA for user '{Username}' ({PasskeyCount} passkey(s) removed)",
                currentAdmin, user.Username, passkeys.Count);

            return Results.Ok(new ApiMessageDto($"MFA has been revoked for {user.Username}."));
        }).RequireAdminUsers();

        // ── Passkey management (requireAdminUser) ───────────────────────────
        app.MapGet("/auth/me/passkeys", async (ClaimsPrincipal principal, TeldaBexDbContext db, CancellationToken ct) =>
        {
            // The caller is found by matching the NameIdentifier claim against Username among
            // active users. Any other result gets 404.
            var username = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            if (user is null) return Results.NotFound();

            // Only the id, label and timestamps are returned. Credential ids and public keys stay
            // on the server.
            var passkeys = await db.AdminUserPasskeys.AsNoTracking().Where(p => p.AdminUserId == user.Id).Select(p => new PasskeyDto(p.Id, p.Label, p.CreatedAt, p.LastUsedAt)).ToListAsync(ct);
            return Results.Ok(passkeys);
        }).RequireConsoleUser();

        // This is the first step of passkey registration. Label and current password are both
        // required, and the password must verify before any options are created.
        app.MapPost("/auth/me/passkeys/register/begin", async (PasskeyRegisterBeginRequest req, ClaimsPrincipal principal, TeldaBexDbContext db, HttpContext ctx, PasskeyCeremonyStore ceremonies, CancellationToken ct) =>
        {
            var username = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            if (user is null) return Results.NotFound();

            if (string.IsNullOrWhiteSpace(req.Label)) return Results.BadRequest(new { error = "Label is required." });
            if (string.IsNullOrWhiteSpace(req.CurrentPassword)) return Results.BadRequest(new { error = "Current password is required." });

            // A user without a hash is checked against a freshly hashed placeholder, so the check
            // still costs BCrypt time and fails.
            var passwordHash = user.PasswordHash ?? BCrypt.Net.BCrypt.HashPassword("dummy");
            if (!BCrypt.Net.BCrypt.Verify(req.CurrentPassword, passwordHash)) return Results.Unauthorized();

            var fido2 = Fido2ConfigFactory.Create(ctx);
            // The user's existing credentials are sent as ExcludeCredentials, so an authenticator
            // that already holds one of them for this user declines to register again.
            var existingCredentials = await db.AdminUserPasskeys.Where(p => p.AdminUserId == user.Id).ToListAsync(ct);
            
            // User verification is set to Discouraged and attestation to None, so the request asks
            // for neither a local user check nor an attestation statement.
            var authenticatorSelection = new AuthenticatorSelection
            {
                UserVerification = UserVerificationRequirement.Discouraged
            };
            
            // The user's Guid bytes become the WebAuthn user handle. Passkey sign-in later
            // compares the returned handle with these same bytes.
            var options = fido2.RequestNewCredential(new RequestNewCredentialParams
            {
                User = new Fido2User
                {
                    Id = user.Id.ToByteArray(),
                    Name = user.Username,
                    DisplayName = user.DisplayName
                },
                ExcludeCredentials = existingCredentials.Select(p => new PublicKeyCredentialDescriptor(p.CredentialId)).ToList(),
                AuthenticatorSelection = authenticatorSelection,
                AttestationPreference = AttestationConveyancePreference.None
            });

            // The options are stored under a new ceremony id bound to this user's id. The client
            // must send that id back at completion.
            return Results.Ok(new { ceremonyId = ceremonies.Begin(user.Id, options), options = ToWireJson(options) });
        }).RequireConsoleUser();

        app.MapPost("/auth/me/passkeys/register/complete", async (
            PasskeyRegisterCompleteRequest req, ClaimsPrincipal principal, TeldaBexDbContext db, HttpContext ctx,
            PasskeyCeremonyStore ceremonies, ILogger<Program> logger, CancellationToken ct) =>
        {
            var username = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            if (user is null) return Results.NotFound();

            // TryComplete must find the ceremony for this same user id. An expired, unknown or
            // foreign ceremony gets 400, and the user has to start again.
            if (!ceremonies.TryComplete<CredentialCreateOptions>(req.CeremonyId, user.Id, out var originalOptions))
                return Results.BadRequest(new { error = "This passkey registration request has expired or is invalid. Please start again." });

            // The raw JSON element from the request is deserialised with default options into
            // Fido2's attestation response type.
            var attestationResponse = JsonSerializer.Deserialize<AuthenticatorAttestationRawResponse>(req.AttestationResponse.GetRawText(), JsonSerializerOptions.Default)!;
            var fido2 = Fido2ConfigFactory.Create(ctx);

            try
            {
                // Fido2 verifies the attestation against the stored options. The callback refuses
                // a credential id that is already stored for any user, not only this one.
                var result = await fido2.MakeNewCredentialAsync(new MakeNewCredentialParams
                {
                    AttestationResponse = attestationResponse,
                    OriginalOptions = originalOptions,
                    IsCredentialIdUniqueToUserCallback = async (p, ct) => !await db.AdminUserPasskeys.AnyAsync(x => x.CredentialId == p.CredentialId, ct)
                }, ct);

                // The public key, sign counter and authenticator details come from the
                // verification result. A null label is stored as "Passkey".
                db.AdminUserPasskeys.Add(new AdminUserPasskey {
                    AdminUserId = user.Id, Label = req.Label?.Trim() ?? "Passkey", CredentialId = result.Id,
                    PublicKeyCbor = result.PublicKey, SignCount = (long)result.SignCount, Aaguid = result.AaGuid,
                    AttestationFormat = result.AttestationFormat, IsBackupEligible = result.IsBackupEligible,
                    LastUsedAt = DateTime.UtcNow
                });
                await db.SaveChangesAsync(ct);
                // These log lines use the static Serilog logger with server local time, unlike the
                // injected ILogger used elsewhere.
                Log.Information("Passkey authenticator registered for user '{Username}' at {LocalTime}", username, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // Each change to a user's passkeys (register, delete, rename) is followed by
                // WriteRegisteredAuthenticators for that username.
                await WriteRegisteredAuthenticators(user.Username, db, ct);
                return Results.Ok(new ApiMessageDto("Passkey registered successfully!"));
            }
            catch (Fido2VerificationException ex)
            {
                // Only Fido2 verification failures are caught, and the library's message goes back
                // as the 400 error text.
                logger.LogWarning(ex, "Passkey registration failed for user '{Username}'", username);
                return Results.BadRequest(new { error = ex.Message });
            }
        }).RequireConsoleUser();

        // Deleting a passkey requires the current password. The query matches both the passkey id
        // and the owner, so another user's passkey id gets 404.
        app.MapPost("/auth/me/passkeys/{passkeyId:guid}/delete", async (
            Guid passkeyId, PasskeyDeleteRequest req, ClaimsPrincipal principal, TeldaBexDbContext db, CancellationToken ct) =>
        {
            var username = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            if (user is null) return Results.NotFound();

            // The same placeholder hashing as above applies when the user has no stored hash.
            var passwordHash = user.PasswordHash ?? BCrypt.Net.BCrypt.HashPassword("dummy");
            if (!BCrypt.Net.BCrypt.Verify(req.CurrentPassword, passwordHash)) return Results.Unauthorized();

            var passkey = await db.AdminUserPasskeys.FirstOrDefaultAsync(p => p.Id == passkeyId && p.AdminUserId == user.Id, ct);
            if (passkey is null) return Results.NotFound();

            db.AdminUserPasskeys.Remove(passkey);
            await db.SaveChangesAsync(ct);
            Log.Information("Passkey authenticator deleted for user '{Username}' at {LocalTime}", username, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            await WriteRegisteredAuthenticators(user.Username, db, ct);
            return Results.Ok(new ApiMessageDto("Passkey deleted."));
        }).RequireConsoleUser();

        // Renaming needs no password. As with delete, only a passkey owned by the caller matches.
        app.MapPost("/auth/me/passkeys/{passkeyId:guid}/rename", async (
            Guid passkeyId, PasskeyRenameRequest req, ClaimsPrincipal principal, TeldaBexDbContext db, CancellationToken ct) =>
        {
            var username = principal.FindFirstValue(ClaimTypes.NameIdentifier);
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            if (user is null) return Results.NotFound();

            if (string.IsNullOrWhiteSpace(req.Label)) return Results.BadRequest(new { error = "Label is required." });

            var passkey = await db.AdminUserPasskeys.FirstOrDefaultAsync(p => p.Id == passkeyId && p.AdminUserId == user.Id, ct);
            if (passkey is null) return Results.NotFound();

            // The label is trimmed before it is stored, and a blank one has already been rejected
            // above.
            passkey.Label = req.Label.Trim();
            await db.SaveChangesAsync(ct);
            Log.Information("Passkey authenticator renamed for user '{Username}' at {LocalTime}", username, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            await WriteRegisteredAuthenticators(user.Username, db, ct);
            return Results.Ok(new ApiMessageDto("Passkey renamed."));
        }).RequireConsoleUser();

        // ── Passkey login (public) ───────────────────────────────────────────
        app.MapPost("/auth/login/passkey/begin", async (
            PasskeyAssertionOptionsRequest req, TeldaBexDbContext db, HttpContext ctx, PasskeyCeremonyStore ceremonies,
            CancellationToken ct) =>
        {
            // A null username becomes an empty string instead of an error. An unknown user still
            // gets options, with an empty allow list, so the response shape stays the same.
            var username = req.Username?.Trim().ToLowerInvariant() ?? "";
            var user = await db.AdminUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);
            
            var passkeys = user is null ? new List<AdminUserPasskey>() : await db.AdminUserPasskeys.Where(p => p.AdminUserId == user.Id).ToListAsync(ct);
            var fido2 = Fido2ConfigFactory.Create(ctx);
            // Sign-in asks for user verification as Preferred, while registration above uses
            // Discouraged.
            var options = fido2.GetAssertionOptions(new GetAssertionOptionsParams
            {
                AllowedCredentials = passkeys.Select(p => new PublicKeyCredentialDescriptor(p.CredentialId)).ToList(),
                UserVerification = UserVerificationRequirement.Preferred
            });

            // When no user matches, the ceremony is bound to Guid.Empty instead of a user id.
            return Results.Ok(new { ceremonyId = ceremonies.Begin(user?.Id ?? Guid.Empty, options), options = ToWireJson(options) });
        }).AllowAnonymous();

        app.MapPost("/auth/login/passkey/finish", async (
            PasskeyAssertionVerifyRequest req, TeldaBexDbContext db, HttpContext ctx, PasskeyCeremonyStore ceremonies,
            ISystemSettingsRepository settingsRepo, ILogger<Program> logger, CancellationToken ct) =>
        {
            // The finish step needs username and password as well as the assertion, so the passkey
            // acts as a second factor after the password.
            if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
                return Results.BadRequest(new { error = "Username and password are required." });

            var username = req.Username.Trim().ToLowerInvariant();
            var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);

            // When no user matches, a placeholder is hashed at cost 12 on the spot and then
            // verified, so a miss still pays for BCrypt work.
            var hashToVerify = user?.PasswordHash ?? BCrypt.Net.BCrypt.HashPassword("dummy", 12);
            var isPasswordHashValid = BCrypt.Net.BCrypt.Verify(req.Password, hashToVerify);
            
            // Users without MFA enabled cannot sign in by this route. All three failures give the
            // same plain 401.
            if (user is null || !isPasswordHashValid || !user.MfaEnabled)
            {
                logger.LogWarning("Failed passkey login attempt for username '{Username}'", username);
                return Results.Unauthorized();
            }

            // Lockout is checked before the ceremony is looked up, so a locked-out user's ceremony
            // stays unused.
            if (IsMfaLockedOut(user))
            {
                logger.LogWarning("MFA locked out for user '{Username}'", username);
                return Results.Json(new { error = "Too many failed authentication attempts. Try again later." }, statusCode: 429);
            }

            // An expired or mismatched ceremony counts as a failed second factor and adds to the
            // lockout state.
            if (!ceremonies.TryComplete<AssertionOptions>(req.CeremonyId, user.Id, out var originalOptions))
            {
                RecordMfaFailure(user);
                await db.SaveChangesAsync(ct);
                return Results.BadRequest(new { error = "This passkey sign-in request has expired or is invalid. Please try again." });
            }

            var assertionResponse = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(req.AssertionResponse.GetRawText(), JsonSerializerOptions.Default)!;
            var rawId = assertionResponse.RawId;
            
            // The credential must belong to this user. A credential registered to anyone else is
            // treated as unknown and recorded as a failure.
            var passkey = await db.AdminUserPasskeys.FirstOrDefaultAsync(p => p.AdminUserId == user.Id && p.CredentialId == rawId, ct);
            if (passkey is null)
            {
                RecordMfaFailure(user);
                await db.SaveChangesAsync(ct);
                logger.LogWarning("Passkey assertion referenced an unknown credential for user '{Username}'", username);
                return Results.Json(new { error = "Invalid authentication code." }, statusCode: 401);
            }

            var fido2 = Fido2ConfigFactory.Create(ctx);

            try
            {
                // Fido2 checks the signature with the stored public key and the counter against
                // the stored value. The callback requires the returned user handle to equal this
                // user's Guid bytes, which is what registration put in Fido2User.Id.
                var result = await fido2.MakeAssertionAsync(new MakeAssertionParams
                {
                    AssertionResponse = assertionResponse,
                    OriginalOptions = originalOptions,
                    StoredPublicKey = passkey.PublicKeyCbor,
                    StoredSignatureCounter = (uint)passkey.SignCount,
                    IsUserHandleOwnerOfCredentialIdCallback = (p, ct) => Task.FromResult(p.UserHandle is not null && p.UserHandle.AsSpan().SequenceEqual(user.Id.ToByteArray()))
                }, ct);

                // The new counter and the use time are set on the tracked passkey entity, next to
                // the cleared failure state.
                passkey.SignCount = (long)result.SignCount;
                passkey.LastUsedAt = DateTime.UtcNow;

                ClearMfaFailures(user);
                logger.LogInformation("User '{Username}' logged in using a passkey", username);
                // The same rule as password login applies: the client must ask for a trusted
                // browser and the system setting must allow it.
                bool trustBrowser = req.TrustBrowser
                    && (await settingsRepo.GetAsync(ct)).MfaTrustBrowserEnabled;
                if (trustBrowser)
                    MfaTrustedBrowser.Grant(ctx, user);
                return await IssueSessionAfterAuthAsync(
                    user, db, ctx, req.RememberMe, logger, "passkey", ct);
            }
            catch (Fido2VerificationException ex)
            {
                // Verification failures are recorded and saved before the 401, and they count
                // toward lockout like a wrong code.
                RecordMfaFailure(user);
                await db.SaveChangesAsync(ct);
                logger.LogWarning(ex, "Passkey assertion failed for user '{Username}'", username);
                return Results.Json(new { error = "Invalid authentication code." }, statusCode: 401);
            }
        }).AllowAnonymous();

        // ── Local admin users (requireAdminUsers) ───────────────────────────
        // Every non-GET call that targets a user by id drops that user's
        // cached session state once the handler has run.
        var adminUsers = app.MapGroup("");
        // The filter runs after the handler, so the invalidation happens whatever the handler
        // returned. It fires only for non-GET requests whose "id" route value parses as a Guid.
        // The empty group prefix leaves route paths unchanged.
        adminUsers.AddEndpointFilter(async (fc, next) =>
        {
            var result = await next(fc);
            var httpContext = fc.HttpContext;
            if (!HttpMethods.IsGet(httpContext.Request.Method)
                && Guid.TryParse(httpContext.Request.RouteValues["id"]?.ToString(), out var targetUserId))
                httpContext.RequestServices.GetRequiredService<ConsoleSessionValidator>().InvalidateUser(targetUserId);
            return result;
        });

        // The list includes inactive users and their lockout times, ordered by username.
        adminUsers.MapGet("/auth/admin/users", async (TeldaBexDbContext db, CancellationToken ct) =>
        {
            var list = await db.AdminUsers.AsNoTracking()
                .OrderBy(u => u.Username)
                .Select(u => new AdminUserDto(
                    u.Id, u.Username, u.DisplayName, u.Email, u.Role, u.AuthSource, u.IsActive,
                    u.LastLoginAt, u.CreatedAt, u.MustChangePassword, u.LockedUntil))
                .ToListAsync(ct);

            return Results.Ok(list);
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users", async (
            CreateAdminUserRequest req,
            ISecuritySettingsProvider security,
            TeldaBexDbContext db, ILogger<Program> logger) =>
        {
            // The checks run in this order: required fields, password policy, unique username,
            // then role.
            if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
                return Results.BadRequest(new { error = "Username and password are required." });

            // Admin creation must satisfy the same policy as self-service
            // change.
            var rejection = PasswordPolicy.Validate(req.Password, security.Current);
            if (rejection is not null)
                return Results.BadRequest(new { error = rejection });

            // The name is normalised the same way as at sign-in, so the uniqueness check catches
            // names that differ only in case or surrounding spaces.
            var username = req.Username.Trim().ToLowerInvariant();

            if (await db.AdminUsers.AnyAsync(u => u.Username == username, CancellationToken.None))
                return Results.Conflict(new { error = $"Username '{username}' is already taken." });

            // The role comparison is exact and case-sensitive, so "Admins" is rejected.
            string[] validRoles = ["admins", "approvers", "users"];
            if (string.IsNullOrWhiteSpace(req.Role) || !validRoles.Contains(req.Role))
                return Results.BadRequest(new { error = $"Invalid role '{req.Role}'. Must be one of: admins, approvers, users." });

            // The hash uses cost 12. DisplayName falls back to the username, and a blank email is
            // stored as null.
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
            await db.SaveChangesAsync(CancellationToken.None);

            logger.LogInformation("Admin user '{Username}' created", username);
            return Results.Created($"/auth/admin/users/{user.Id}", ToAdminUserDto(user));
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users/{id:guid}/email", async (
            Guid id, SetUserEmailRequest req, TeldaBexDbContext db, CancellationToken ct) =>
        {
            // FindAsync looks up by key and matches inactive users too. A blank email clears the
            // stored one.
            var user = await db.AdminUsers.FindAsync([id], ct);
            if (user is null) return Results.NotFound();

            user.Email = string.IsNullOrWhiteSpace(req.Email) ? null : req.Email.Trim();
            await db.SaveChangesAsync(ct);
            return Results.Ok(ToAdminUserDto(user));
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users/{id:guid}/disable", async (
            Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger) =>
        {
            // The caller's NameIdentifier is compared with the target id only when it parses as a
            // Guid. Otherwise the self-check is skipped.
            var callerIdClaim = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
            if (callerIdClaim is not null && Guid.TryParse(callerIdClaim, out var callerId) && callerId == id)
                return Results.BadRequest(new { error = "You cannot deactivate your own account." });

            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            // The user is marked inactive and the disable time is recorded. Both Revoke calls bump
            // the stored versions, so existing cookies fail validation after the save.
            user.IsActive = false;
            user.DisabledAt = DateTime.UtcNow;
            // Revoke any outstanding consoleSession + trusted-browser cookies immediately.
            ConsoleSessionValidator.Revoke(user);
            MfaTrustedBrowser.Revoke(user);
            await db.SaveChangesAsync();

            logger.LogInformation("Admin user '{Username}' deactivated", user.Username);
            return Results.Ok(ToAdminUserDto(user));
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users/{id:guid}/enable", async (
            Guid id, TeldaBexDbContext db, ILogger<Program> logger) =>
        {
            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            // Re-enabling also calls Revoke, so cookies issued before the account was disabled
            // stay invalid.
            user.IsActive = true;
            user.DisabledAt = null;
            ConsoleSessionValidator.Revoke(user);
            await db.SaveChangesAsync();

            logger.LogInformation("Admin user '{Username}' reactivated", user.Username);
            return Results.Ok(ToAdminUserDto(user));
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users/{id:guid}/delete", async (
            Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger) =>
        {
            // The built-in account is found by an exact match on "admin". The self-delete check
            // runs after the lookup, so a missing id gets 404 first.
            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            // Prevent deleting the built-in seeded admin
            if (user.Username == "admin")
                return Results.BadRequest(new { error = "The built-in 'admin' account cannot be deleted." });

            var callerIdClaim = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
            if (callerIdClaim is not null && Guid.TryParse(callerIdClaim, out var callerId) && callerId == id)
                return Results.BadRequest(new { error = "You cannot delete your own account." });

            // The row is removed without any Revoke call. The group filter then invalidates cached
            // session state for this id.
            db.AdminUsers.Remove(user);
            await db.SaveChangesAsync(CancellationToken.None);

            logger.LogInformation("Admin user '{Username}' deleted", user.Username);
            return Results.NoContent();
        }).RequireAdminUsers();

        adminUsers.MapPost("/auth/admin/users/{id:guid}/set-role", async (
            Guid id, SetRoleRequest req, TeldaBexDbContext db, ILogger<Program> logger) =>
        {
            // The role is checked before the lookup, using the same exact, case-sensitive list as
            // user creation.
            string[] validRoles = ["admins", "approvers", "users"];
            if (!validRoles.Contains(req.Role))
                return Results.BadRequest(new { error = $"Invalid role '{req.Role}'. Must be one of: admins, approvers, users." });

            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            // Prevent changing the role of the built-in seeded admin.
            if (user.Username == "admin")
                return Results.BadRequest(new { error = "The built-in 'admin' account role cannot be changed." });

            // Revoke bumps the token version, so sessions that carry the old role claims fail
            // validation and must sign in again.
            user.Role = req.Role;
            
            // Force session version update on role change to ensure they get claims refreshed
            ConsoleSessionValidator.Revoke(user);

            await db.SaveChangesAsync(CancellationToken.None);

            logger.LogInformation("Admin user '{Username}' role changed to '{Role}'", user.Username, user.Role);
            return Results.Ok(ToAdminUserDto(user));
        }).RequireAdminUsers();

        // ── Admin: reset a locked user's MFA ───────────────────────────────
        // Clears MFA state and all registered passkeys so the user signs in
        // with their password alone and re-enrols. Revokes their sessions.
        adminUsers.MapPost("/auth/admin/users/{id:guid}/reset-mfa", async (
            Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger) =>
        {
            // This route clears the same state as the revoke-by-username route, but it finds the
            // user by id and whether or not they are active.
            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            var adminUsername = ctx.User.Identity?.Name ?? "unknown";

            user.MfaEnabled = false;
            user.MfaSecretEncrypted = null;
            user.MfaEnabledAt = null;
            user.MfaRecoveryCodesJson = null;
            ClearMfaFailures(user);
            ConsoleSessionValidator.Revoke(user);
            MfaTrustedBrowser.Revoke(user);

            var passkeys = await db.AdminUserPasskeys.Where(p => p.AdminUserId == id).ToListAsync(CancellationToken.None);
            db.AdminUserPasskeys.RemoveRange(passkeys);
            await db.SaveChangesAsync();

            logger.LogWarning("Admin '{Admin}' reset MFA for user '{Username}' ({PasskeyCount} passkey(s) removed)",
                adminUsername, user.Username, passkeys.Count);

            return Results.Ok(new ApiMessageDto($"MFA has been reset for {user.Username}."));
        }).RequireAdminUsers();

        // ── Admin: reset a local user's password ───────────────────────────
        // Sets a new temporary password that the user must change at next
        // login, clears lockouts, and revokes the user's existing sessions
        // and trusted browsers.
        adminUsers.MapPost("/auth/admin/users/{id:guid}/reset-password", async (
            Guid id, AdminResetPasswordRequest req, ISecuritySettingsProvider security, TeldaBexDbContext db, HttpContext ctx,
            ILogger<Program> logger) =>
        {
            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            // The self-check compares the target's username with the caller's Identity.Name,
            // ignoring case.
            if (string.Equals(user.Username, ctx.User.Identity?.Name, StringComparison.OrdinalIgnoreCase))
                return Results.Problem(
                    detail: "Change your own password from My Profile, which requires your current password. "
                          + "If you have lost it, another administrator can reset it for you, or use the offline --reset-admin command on the server.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Cannot reset your own password here");

            // AuthSource is compared with the literal "Local", ignoring case. Accounts from an
            // identity provider get 400.
            if (!string.Equals(user.AuthSource, "Local", StringComparison.OrdinalIgnoreCase))
                return Results.Problem(
                    detail: $"'{user.Username}' signs in through an identity provider ({user.AuthSource}), "
                          + "so it has no TeldaBex password to reset. Change the password at the identity provider instead.",
                    statusCode: StatusCodes.Status400BadRequest,
                    title: "Not a local account");

            // Only the policy is checked here. Password history is neither read nor recorded.
            var rejection = PasswordPolicy.Validate(req.NewPassword, security.Current);
            if (rejection is not null)
                return Results.BadRequest(new { error = rejection });

            // MustChangePassword forces a change at the next sign-in. PasswordChangedAt is left as
            // it was.
            user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(req.NewPassword, 12);
            user.MustChangePassword = true;
            ConsoleSessionValidator.Revoke(user);
            MfaTrustedBrowser.Revoke(user);
            ClearMfaFailures(user);
            await db.SaveChangesAsync();

            logger.LogWarning("Admin '{Admin}' reset the password for local user '{Username}'; they must change it at next sign-in.",
                ctx.User.Identity?.Name ?? "unknown", user.Username);

            return Results.Ok(new ApiMessageDto(
                $"Password reset for {user.Username}. They will be required to change it at next sign-in."));
        }).RequireAdminUsers();

        // ── Admin: clear a lockout without revoking sessions ───────────────
        adminUsers.MapPost("/auth/admin/users/{id:guid}/clear-lockout", async (
            Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger) =>
        {
            // Only the failure state is cleared. Sessions and trusted browsers are left as they
            // are, though the group filter still drops cached state for this id.
            var user = await db.AdminUsers.FindAsync(id);
            if (user is null) return Results.NotFound();

            ClearMfaFailures(user);
            await db.SaveChangesAsync();

            logger.LogWarning("Admin '{Admin}' cleared the login lockout for user '{Username}'",
                ctx.User.Identity?.Name ?? "unknown", user.Username);

            return Results.Ok(new ApiMessageDto($"{user.Username} has been unlocked."));
        }).RequireAdminUsers();

        // The same builder is returned so the caller can keep chaining route registrations.
        return app;
    }
}
