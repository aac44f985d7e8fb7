/*
 * Serves the signed-in administrator's own account-security requests: a password reset request,
 * authenticator-app enrolment in two calls, disabling that factor, forgetting remembered browsers,
 * a status read, and passkey registration in two calls plus deletion. Every handler except the
 * reset request reads the user id from the NameIdentifier claim and reloads the account, refusing
 * inactive ones. Enrolment is a begin/confirm pair: the begin step stores an encrypted pending
 * secret or a PasskeyCeremonyStore ceremony, and the confirm step reads it back and only then sets
 * MfaEnabled. Turning a factor on clears failure tallies and revokes remembered-browser trust, and
 * turning it off also revokes that trust.
 */
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Fido2NetLib;
using Fido2NetLib.Objects;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    /// <summary>
    /// Always answers 200 with the same message whether or not an account matched, so the reply
    /// does not reveal which identifiers exist; only the stored hash and expiry change.
    /// </summary>
    private static async Task<IResult> ForgotPasswordAsync(

        ForgotPasswordRequest req,
        TeldaBexDbContext db,
        ISystemSettingsRepository settingsRepo,
        IFieldEncryptor enc,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // A null identifier stays null and a blank one is skipped below; both still reach the
        // uniform reply.
        var identifier = req.Identifier?.Trim();
        if (!string.IsNullOrWhiteSpace(identifier))
        {
            var lower = identifier.ToLowerInvariant();
            // Inactive accounts are excluded by the query itself, so they get no token but the
            // same reply.
            var user = await db.AdminUsers.FirstOrDefaultAsync(
                u => u.IsActive && (u.Username == lower || (u.Email != null && u.Email.ToLower() == lower)),
                ct);

            // Only respond with anything detectable if the account exists AND has an email on file — still always OK.
            if (user is not null && !string.IsNullOrWhiteSpace(user.Email))
            {
                // 32 random bytes give a 256-bit token; the plain value is kept only in memory and
                // handed to the email step.
                var token = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
                // Only the Sha256Hex of the token is stored, so a later reset must hash the
                // presented token the same way to compare; a new request overwrites any earlier
                // hash, which makes the older link unusable.
                user.PasswordResetTokenHash = Sha256Hex(token);
                // Token lifetime is one hour in UTC; e.g. requested at 10:15 UTC, it expires at
                // 11:15 UTC.
                user.PasswordResetTokenExpiresAt = DateTime.UtcNow.AddHours(1);
                // Saved before mailing, so a link that arrives always matches a stored hash.
                await db.SaveChangesAsync(ct);

                // Nothing it returns is inspected, so the reply below does not depend on whether
                // mail went out.
                await TrySendResetEmailAsync(user, token, settingsRepo, enc, loggerFactory, ct);
            }
        }

        return Results.Ok(new { message = "If your username or email matches an account with a contact email on file, a password reset link has been sent." });
    }

    // ─── MFA Endpoints ───

    private static async Task<IResult> BeginMfaSetupAsync(TeldaBexDbContext db, HttpContext ctx, IMfaService mfaService, IFieldEncryptor fieldEncryptor, ISystemSettingsRepository settingsRepo, ILogger<Program> logger, CancellationToken ct)
    {
        // A missing or non-GUID NameIdentifier claim ends the request with 401 before any other
        // work.
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var userId))
            return Results.Unauthorized();

        // The row is reloaded on each request, so deactivating an account blocks these endpoints
        // at once even for an existing cookie.
        var user = await db.AdminUsers.FindAsync([userId]);
        if (user is null || !user.IsActive)
            return Results.Unauthorized();

        // Enrolment is refused when the enrolment policy blocks this account; the
        // server enforces the same rule the profile screens apply.
        var settings = await settingsRepo.GetAsync(ct);
        // A 403 with an explanation separates this policy refusal from the 400 replies below;
        // GetMfaStatusAsync reports the same check as enrolmentBlocked.
        if (MfaEnrolmentPolicy.IsBlocked(user, settings))
            return Results.Json(new
            {
                message =
                    "Your account signs in through your organisation's identity provider, which handles "
                    + "two-factor authentication. Syvanex TeldaBex is set to enforce its own second factor for "
                    + "local accounts only, so a factor enrolled here would never be requested at sign-in.",
            }, statusCode: 403);

        // Re-enrolment needs DisableMfaAsync first; without this check the new pending secret
        // would overwrite the secret stored for the active factor.
        if (user.MfaEnabled)
            return Results.BadRequest(new { message = "MFA is already enabled. Disable it first to re-enrol." });

        var enrollment = mfaService.BeginEnrollment(user.Username, "Syvanex TeldaBex");

        // Store secret temporarily (not enabled yet)
        user.MfaSecretEncrypted = fieldEncryptor.Protect(enrollment.Base32Secret);
        await db.SaveChangesAsync();

        logger.LogInformation("MFA setup started for user '{Username}'", user.Username);

        // The plain secret appears only in this response; afterwards the row holds it in encrypted
        // form alone.
        return Results.Ok(new
        {
            otpauthUri = enrollment.OtpAuthUri,
            secret = enrollment.Base32Secret,
        });
    }

    /// <summary>
    /// Second half of enrolment: the factor counts only once a code from the user's app matches the
    /// pending secret.
    /// </summary>
    private static async Task<IResult> ConfirmMfaSetupAsync(MfaConfirmRequest req, TeldaBexDbContext db, HttpContext ctx, IMfaService mfaService, IFieldEncryptor fieldEncryptor, ISystemSettingsRepository settingsRepo, ILogger<Program> logger, CancellationToken ct)
    {
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var userId))
            return Results.Unauthorized();

        var user = await db.AdminUsers.FindAsync([userId]);
        if (user is null || !user.IsActive)
            return Results.Unauthorized();

        // Same enrolment guard as BeginMfaSetupAsync.
        var mfaSettings = await settingsRepo.GetAsync(ct);
        // Checked again because settings or the account can change between the two calls.
        if (MfaEnrolmentPolicy.IsBlocked(user, mfaSettings))
            return Results.Json(new
            {
                message =
                    "Your account signs in through your organisation's identity provider, which handles "
                    + "two-factor authentication. Syvanex TeldaBex is set to enforce its own second factor for "
                    + "local accounts only, so a factor enrolled here would never be requested at sign-in.",
            }, statusCode: 403);

        if (user.MfaEnabled)
            return Results.BadRequest(new { message = "MFA is already enabled." });

        // Null means setup was never begun, or DisableMfaAsync has since cleared it.
        if (user.MfaSecretEncrypted is null)
            return Results.BadRequest(new { message = "No pending MFA setup found. Call /auth/mfa/setup first." });

        // A null result from Unprotect is treated like a wrong code, so an unreadable secret gives
        // the same 400.
        var secret = fieldEncryptor.Unprotect(user.MfaSecretEncrypted);
        if (secret is null || !mfaService.VerifyCode(secret, req.Code))
        {
            logger.LogWarning("Invalid confirmation code during MFA setup for user '{Username}'", user.Username);
            return Results.BadRequest(new { message = "Invalid code. Please try again." });
        }

        // Ten codes are generated and only their hashes are stored; the plain list goes out once
        // in this response and cannot be shown again, while GetMfaStatusAsync later counts the
        // stored list.
        var (plainCodes, hashedCodes) = mfaService.GenerateRecoveryCodes(10);
        user.MfaEnabled = true;
        user.MfaEnabledAt = DateTime.UtcNow;
        user.MfaRecoveryCodesJson = JsonSerializer.Serialize(hashedCodes);

        // Lockout tallies from an MFA-less state must not count against the new
        // second factor, and remembered browsers were trusted under the old setup.
        ClearMfaFailures(user);
        MfaTrustedBrowser.Revoke(user);

        // One save commits the enabled flag, timestamp and hashed codes together with whatever the
        // two helpers changed on the user.
        await db.SaveChangesAsync();

        logger.LogInformation("MFA enabled for user '{Username}'", user.Username);

        // A session left over from the forced-enrolment step-up is re-issued now
        // that a second factor exists.
        if (ctx.User.HasClaim("amr", "mfa-enroll"))
        {
            // The step-up amr is replaced by the first-factor amr the session should carry; e.g.
            // MustChangePassword true gives "pwd-change" and passwordChangeRequired true in the
            // reply, false gives "pwd".
            var originalAmr = user.MustChangePassword ? "pwd-change" : "pwd";
            // Non-persistent, so the re-issued cookie lasts only for the browser session.
            await ctx.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, CookiePrincipalBuilder.Build(user, originalAmr), new AuthenticationProperties { IsPersistent = false });
        }

        return Results.Ok(new { recoveryCodes = plainCodes, passwordChangeRequired = user.MustChangePassword });
    }

    /// <summary>
    /// Removing the factor needs the current password rather than a code; a wrong one gives 400 and
    /// changes nothing.
    /// </summary>
    private static async Task<IResult> DisableMfaAsync(MfaDisableRequest req, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger)
    {
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var userId))
            return Results.Unauthorized();

        var user = await db.AdminUsers.FindAsync([userId]);
        if (user is null || !user.IsActive)
            return Results.Unauthorized();

        if (!user.MfaEnabled)
            return Results.BadRequest(new { message = "MFA is not enabled." });

        // Re-verify current password with BCrypt
        if (!BCrypt.Net.BCrypt.Verify(req.Password, user.PasswordHash))
        {
            logger.LogWarning("Wrong password in MFA disable for user '{Username}'", user.Username);
            return Results.BadRequest(new { message = "Incorrect password." });
        }

        // Clearing the secret and codes as well as the flag means a later enrolment must start
        // again from setup.
        user.MfaEnabled = false;
        user.MfaSecretEncrypted = null;
        user.MfaEnabledAt = null;
        user.MfaRecoveryCodesJson = null;
        // Browsers remembered under the removed factor lose their trust.
        MfaTrustedBrowser.Revoke(user);

        await db.SaveChangesAsync();

        logger.LogInformation("MFA disabled for user '{Username}'", user.Username);
        return Results.Ok(new { message = "Two-factor authentication has been disabled." });
    }

    private static async Task<IResult> ForgetTrustedBrowsersAsync(TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger, CancellationToken ct)
    {
        // TryParse returns false for a null claim, so this one check covers both the missing and
        // malformed cases.
        if (!Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var adminId))
            return Results.Unauthorized();
        var user = await db.AdminUsers.FindAsync([adminId], ct);
        if (user is null || !user.IsActive) return Results.Unauthorized();

        // The revocation is stored with the account and so reaches every browser; ForgetCookie
        // receives only this request's context and runs after the save succeeds.
        MfaTrustedBrowser.Revoke(user);
        await db.SaveChangesAsync(ct);
        MfaTrustedBrowser.ForgetCookie(ctx, user.Id);
        logger.LogInformation("User '{Username}' forgot all trusted browsers", user.Username);
        return Results.Ok(new { message = "Every trusted browser will ask for a code at its next sign-in." });
    }

    // ─── MFA Status ───

    private static async Task<IResult> GetMfaStatusAsync(TeldaBexDbContext db, HttpContext ctx, ISystemSettingsRepository settingsRepo, CancellationToken ct)
    {
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var userId))
            return Results.Unauthorized();

        var user = await db.AdminUsers.FindAsync([userId]);
        if (user is null || !user.IsActive)
            return Results.Unauthorized();

        // Stays zero when no codes are stored or the JSON holds a literal null.
        var recoveryCodeCount = 0;
        if (!string.IsNullOrEmpty(user.MfaRecoveryCodesJson))
        {
            var codes = JsonSerializer.Deserialize<List<string>>(user.MfaRecoveryCodesJson);
            recoveryCodeCount = codes?.Count ?? 0;
        }

        // enrolmentBlocked comes from the same MfaEnrolmentPolicy check the enrolment endpoints
        // enforce, so the screen and the server agree.
        var mfaSettings = await settingsRepo.GetAsync(ct);
        return Results.Ok(new
        {
            enabled = user.MfaEnabled,
            enabledAt = user.MfaEnabledAt,
            recoveryCodesRemaining = recoveryCodeCount,
            enrolmentBlocked = MfaEnrolmentPolicy.IsBlocked(user, mfaSettings),
        });
    }

    // ─── Passkeys (WebAuthn) ───────────────────────────────────────────────

    private static async Task<IResult> BeginPasskeyRegistrationAsync(
        TeldaBexDbContext db,
        HttpContext ctx,
        PasskeyCeremonyStore ceremonies,
        ISystemSettingsRepository settingsRepo,
        CancellationToken ct)
    {
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var id)) return Results.Unauthorized();
        var user = await db.AdminUsers.FindAsync([id]);
        if (user is null || !user.IsActive) return Results.Unauthorized();

        // Local account — see the MFA enrolment guard above.
        var settings = await settingsRepo.GetAsync(ct);
        if (MfaEnrolmentPolicy.IsBlocked(user, settings))
            return Results.Json(new
            {
                message =
                    "Your account signs in through your organisation's identity provider, which handles "
                    + "two-factor authentication. Syvanex TeldaBex is set to enforce its own second factor for "
                    + "local accounts only, so a factor enrolled here would never be requested at sign-in.",
            }, statusCode: 403);

        // All of this account's credentials are loaded for ExcludeCredentials, so an authenticator
        // already registered here is turned away by the browser instead of registering twice.
        var existing = await db.AdminUserPasskeys
            .Where(p => p.AdminUserId == id)
            .ToListAsync();

        var fido2 = Fido2ConfigFactory.Create(ctx);
        // The account GUID's 16 bytes serve as the WebAuthn user handle, and DisplayName falls
        // back to the username when none is set.
        var options = fido2.RequestNewCredential(new RequestNewCredentialParams
        {
            User = new Fido2User
            {
                Id = id.ToByteArray(),
                Name = user.Username,
                DisplayName = user.DisplayName ?? user.Username,
            },
            ExcludeCredentials = existing.Select(p => new PublicKeyCredentialDescriptor(p.CredentialId)).ToList(),
            AuthenticatorSelection = AuthenticatorSelection.Default,
            // Attestation conveyance isn't needed for a "users register their own
            // security key" flow on our own infrastructure.
            AttestationPreference = AttestationConveyancePreference.None,
        });

        // The options, challenge included, stay on the server under the returned ceremonyId tied
        // to this user; the completing call must present that id from the same account.
        var ceremonyId = ceremonies.Begin(id, options);
        return Results.Ok(new { ceremonyId, options = ToWireJson(options) });
    }

    private static async Task<IResult> CompletePasskeyRegistrationAsync(
        PasskeyRegisterVerifyRequest req,
        TeldaBexDbContext db,
        HttpContext ctx,
        PasskeyCeremonyStore ceremonies,
        IMfaService mfaService,
        ISystemSettingsRepository settingsRepo,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        var userIdStr = ctx.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (userIdStr is null || !Guid.TryParse(userIdStr, out var id)) return Results.Unauthorized();
        var user = await db.AdminUsers.FindAsync([id]);
        if (user is null || !user.IsActive) return Results.Unauthorized();

        // Local account — see the MFA enrolment guard above.
        var settings = await settingsRepo.GetAsync(ct);
        if (MfaEnrolmentPolicy.IsBlocked(user, settings))
            return Results.Json(new
            {
                message =
                    "Your account signs in through your organisation's identity provider, which handles "
                    + "two-factor authentication. Syvanex TeldaBex is set to enforce its own second factor for "
                    + "local accounts only, so a factor enrolled here would never be requested at sign-in.",
            }, statusCode: 403);

        // Unknown, expired and other users' ceremonies all get the same 400, and the stored
        // options become the reference the response is checked against.
        if (!ceremonies.TryComplete<CredentialCreateOptions>(req.CeremonyId, id, out var options))
            return Results.BadRequest(new { message = "This passkey registration request has expired or is invalid. Please try again." });

        var fido2 = Fido2ConfigFactory.Create(ctx);
        try
        {
            var attestationResponse = JsonSerializer.Deserialize<AuthenticatorAttestationRawResponse>(
                req.AttestationResponse.GetRawText(),
                JsonSerializerOptions.Default)!;

            // The library checks the response against the stored options; the callback refuses a
            // credential id already stored for any account, not only this one.
            var result = await fido2.MakeNewCredentialAsync(
                new MakeNewCredentialParams
                {
                    AttestationResponse = attestationResponse,
                    OriginalOptions = options,
                    IsCredentialIdUniqueToUserCallback = async (p, cbCt) =>
                        !await db.AdminUserPasskeys.AnyAsync(x => x.CredentialId == p.CredentialId, cbCt),
                },
                ct);

            // A Guid.Empty AaGuid is stored as null, a blank label becomes null and any other
            // label is trimmed.
            var passkey = new AdminUserPasskey
            {
                AdminUserId = id,
                CredentialId = result.Id,
                PublicKeyCbor = result.PublicKey,
                SignCount = result.SignCount,
                AaGuid = result.AaGuid == Guid.Empty ? null : result.AaGuid,
                DeviceLabel = string.IsNullOrWhiteSpace(req.DeviceLabel) ? null : req.DeviceLabel.Trim(),
            };
            db.AdminUserPasskeys.Add(passkey);

            // Registering a passkey is itself a second factor, and the first one
            // registered turns MFA on for the account with a fresh set of recovery codes.
            IReadOnlyList<string>? plainRecoveryCodes = null;
            // Captured before the flag changes, because it also decides the recovery codes, the
            // log suffix and the cookie re-issue below.
            var activatesMfa = !user.MfaEnabled;
            if (activatesMfa)
            {
                var (plain, hashed) = mfaService.GenerateRecoveryCodes(10);
                plainRecoveryCodes = plain;
                user.MfaEnabled = true;
                user.MfaEnabledAt = DateTime.UtcNow;
                user.MfaRecoveryCodesJson = JsonSerializer.Serialize(hashed);

                // Lockout tallies accrued while the account had no second factor must
                // not count against the factor the user has only just finished
                // enrolling, and trust tokens issued under the old setup are revoked.
                ClearMfaFailures(user);
                MfaTrustedBrowser.Revoke(user);
            }

            // The new passkey row and any MFA activation are saved in one call, so a failure
            // stores neither.
            await db.SaveChangesAsync(ct);

            logger.LogInformation(
                "Passkey registered for user '{Username}'{Activated}",
                user.Username,
                activatesMfa ? " (activated MFA)" : "");

            // Forced enrolment: if this is the user's first MFA method and the session
            // was still first-factor only (step-up with mfa-enroll), re-issue the cookie
            // now that the MFA requirement is satisfied.
            var passwordChangeRequired = false;
            // Only the call that turned MFA on re-issues the cookie; a passkey added later in an
            // mfa-enroll session leaves the cookie as it is.
            if (activatesMfa && ctx.User.HasClaim("amr", "mfa-enroll"))
            {
                // A pending password change keeps the `pwd-change` amr; a passkey never
                // satisfies a required password reset.
                passwordChangeRequired = user.MustChangePassword;
                // e.g. MustChangePassword true gives "pwd-change" and passwordChangeRequired true;
                // false gives "passkey" and false.
                var originalAmr = passwordChangeRequired
                    ? "pwd-change"
                    : "passkey";
                await ctx.SignInAsync(
                    CookieAuthenticationDefaults.AuthenticationScheme,
                    CookiePrincipalBuilder.Build(user, originalAmr),
                    new AuthenticationProperties { IsPersistent = false });
            }

            // recoveryCodes is null unless this passkey switched MFA on, and
            // passwordChangeRequired stays false unless the cookie was re-issued.
            return Results.Ok(new
            {
                id = passkey.Id,
                deviceLabel = passkey.DeviceLabel,
                createdAt = passkey.CreatedAt,
                recoveryCodes = plainRecoveryCodes,
                passwordChangeRequired = passwordChangeRequired,
            });
        }
        catch (Fido2VerificationException ex)
        {
            // Only verification failures become this 400; other exceptions pass up unhandled.
            logger.LogWarning(ex, "Passkey registration verification failed for user '{Username}'", user.Username);
            return Results.BadRequest(new { message = "Passkey registration failed. Please try again with a different authenticator." });
        }
    }

    /// <summary>
    /// Deletes one of the caller's own passkeys by id and answers 204 once the row is gone.
    /// </summary>
    private static async Task<IResult> DeletePasskeyAsync(Guid id, TeldaBexDbContext db, HttpContext ctx, ILogger<Program> logger)
    {
        if (!Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var adminId))
            return Results.Unauthorized();

        // Scope the lookup to the caller so one admin can never delete another's passkey by guessing an id.
        var passkey = await db.AdminUserPasskeys
            .FirstOrDefaultAsync(p => p.Id == id && p.AdminUserId == adminId);
        // A passkey owned by another account gets the same 404 as one that does not exist.
        if (passkey is null) return Results.NotFound();

        db.AdminUserPasskeys.Remove(passkey);
        // Removing the last passkey of an account with no authenticator-app secret leaves no
        // second factor, so MFA is switched off as DisableMfaAsync would.
        var owner = await db.AdminUsers.FindAsync([adminId]);
        if (owner is not null && owner.MfaEnabled && owner.MfaSecretEncrypted is null
            && !await db.AdminUserPasskeys.AnyAsync(p => p.AdminUserId == adminId && p.Id != id))
        {
            owner.MfaEnabled = false;
            owner.MfaEnabledAt = null;
            owner.MfaRecoveryCodesJson = null;
            MfaTrustedBrowser.Revoke(owner);
        }
        await db.SaveChangesAsync();
        logger.LogInformation("Passkey removed for user id '{UserId}'", adminId);
        return Results.NoContent();
    }

    /// <summary>
    /// Renames one of the caller's own passkeys; a blank label is refused.
    /// </summary>
    private static async Task<IResult> RenamePasskeyAsync(Guid id, PasskeyRenameRequest req, TeldaBexDbContext db, HttpContext ctx, CancellationToken ct)
    {
        if (!Guid.TryParse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier), out var adminId))
            return Results.Unauthorized();
        if (string.IsNullOrWhiteSpace(req.Label))
            return Results.BadRequest(new { message = "Label is required." });

        // Scoped to the caller, as for deletion.
        var passkey = await db.AdminUserPasskeys
            .FirstOrDefaultAsync(p => p.Id == id && p.AdminUserId == adminId, ct);
        if (passkey is null) return Results.NotFound();

        passkey.DeviceLabel = req.Label.Trim();
        await db.SaveChangesAsync(ct);
        return Results.Ok(new { id = passkey.Id, deviceLabel = passkey.DeviceLabel });
    }

    // ─── Passkey sign-in (WebAuthn assertion) ──────────────────────────────

    /// <summary>
    /// First step of passkey sign-in. An unknown user still gets options, with an empty allow
    /// list, so the response shape does not reveal which usernames exist.
    /// </summary>
    private static async Task<IResult> StartWebauthnAssertionAsync(
        PasskeyAssertionOptionsRequest req,
        TeldaBexDbContext db,
        HttpContext ctx,
        PasskeyCeremonyStore ceremonies,
        CancellationToken ct)
    {
        var username = req.Username?.Trim().ToLowerInvariant() ?? "";
        var user = await db.AdminUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);

        var passkeys = user is null
            ? new List<AdminUserPasskey>()
            : await db.AdminUserPasskeys.Where(p => p.AdminUserId == user.Id).ToListAsync(ct);
        var fido2 = Fido2ConfigFactory.Create(ctx);
        var options = fido2.GetAssertionOptions(new GetAssertionOptionsParams
        {
            AllowedCredentials = passkeys.Select(p => new PublicKeyCredentialDescriptor(p.CredentialId)).ToList(),
            UserVerification = UserVerificationRequirement.Preferred,
        });

        // With no matching user the ceremony is bound to Guid.Empty, which no account can complete.
        return Results.Ok(new { ceremonyId = ceremonies.Begin(user?.Id ?? Guid.Empty, options), options = ToWireJson(options) });
    }

    /// <summary>
    /// Second step of passkey sign-in: the password is checked again and the passkey serves as the
    /// second factor. Ceremony, credential and signature failures count toward the MFA lockout.
    /// </summary>
    private static async Task<IResult> FinalizeWebauthnAssertionAsync(
        PasskeyAssertionVerifyRequest req,
        TeldaBexDbContext db,
        HttpContext ctx,
        PasskeyCeremonyStore ceremonies,
        ISystemSettingsRepository settingsRepo,
        ILogger<Program> logger,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(req.Username) || string.IsNullOrWhiteSpace(req.Password))
            return Results.BadRequest(new { error = "Username and password are required." });

        var username = req.Username.Trim().ToLowerInvariant();
        var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Username == username && u.IsActive, ct);

        // A miss still pays for a BCrypt check, so timing does not reveal unknown usernames.
        var hash = user?.PasswordHash ?? BCrypt.Net.BCrypt.HashPassword("dummy", 12);
        var passwordOk = BCrypt.Net.BCrypt.Verify(req.Password, hash);
        if (user is null || !passwordOk || !user.MfaEnabled)
        {
            logger.LogWarning("Failed passkey login attempt for username '{Username}'", username);
            return Results.Unauthorized();
        }

        if (IsMfaLockedOut(user))
        {
            logger.LogWarning("MFA locked out for user '{Username}'", username);
            return Results.Json(new { error = "Too many failed authentication attempts. Try again later." }, statusCode: StatusCodes.Status429TooManyRequests);
        }

        if (!ceremonies.TryComplete<AssertionOptions>(req.CeremonyId, user.Id, out var options))
        {
            RecordMfaFailure(user);
            await db.SaveChangesAsync(ct);
            return Results.BadRequest(new { error = "This passkey sign-in request has expired or is invalid. Please try again." });
        }

        var assertionResponse = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(
            req.AssertionResponse.GetRawText(),
            JsonSerializerOptions.Default)!;
        var rawId = assertionResponse.RawId;

        // Only a credential registered to this same user is accepted.
        var passkey = await db.AdminUserPasskeys.FirstOrDefaultAsync(p => p.AdminUserId == user.Id && p.CredentialId == rawId, ct);
        if (passkey is null)
        {
            RecordMfaFailure(user);
            await db.SaveChangesAsync(ct);
            logger.LogWarning("Passkey assertion referenced an unknown credential for user '{Username}'", username);
            return Results.Json(new { error = "Invalid authentication code." }, statusCode: StatusCodes.Status401Unauthorized);
        }

        var fido2 = Fido2ConfigFactory.Create(ctx);
        try
        {
            // The user handle must be the account GUID bytes that registration stored as Fido2User.Id.
            var result = await fido2.MakeAssertionAsync(new MakeAssertionParams
            {
                AssertionResponse = assertionResponse,
                OriginalOptions = options,
                StoredPublicKey = passkey.PublicKeyCbor,
                StoredSignatureCounter = (uint)passkey.SignCount,
                IsUserHandleOwnerOfCredentialIdCallback = (p, _) =>
                    Task.FromResult(p.UserHandle is not null && p.UserHandle.AsSpan().SequenceEqual(user.Id.ToByteArray())),
            }, ct);

            passkey.SignCount = result.SignCount;
            passkey.LastUsedAt = DateTime.UtcNow;
            ClearMfaFailures(user);
            logger.LogInformation("User '{Username}' logged in using a passkey", username);

            if (req.TrustBrowser && (await settingsRepo.GetAsync(ct)).MfaTrustBrowserEnabled)
                MfaTrustedBrowser.Grant(ctx, user);
            // IssueSessionAfterAuthAsync saves the passkey counter together with LastLoginAt.
            return await IssueSessionAfterAuthAsync(user, db, ctx, req.RememberMe, logger, "passkey", ct);
        }
        catch (Fido2VerificationException ex)
        {
            RecordMfaFailure(user);
            await db.SaveChangesAsync(ct);
            logger.LogWarning(ex, "Passkey assertion failed for user '{Username}'", username);
            return Results.Json(new { error = "Invalid authentication code." }, statusCode: StatusCodes.Status401Unauthorized);
        }
    }
}
