/*
 * Maps the administrator authentication HTTP API under /api/auth. It covers a two-round
 * password-then-passkey login, logout, self-service password and MFA management, and admin-only
 * account provisioning. Login calls AuthService.ValidateCredentialsAsync first and branches on its
 * result: failures and lockouts return early, and an MFA challenge without a code starts a passkey
 * assertion ceremony. A second call that carries Code verifies it and issues the cookie through
 * WebAdminLoginResponse. Logout and MFA disable learn the configured cookie name by applying
 * WebContextOptions to a fresh CookieAuthenticationOptions. Self-service handlers take the user id
 * from the NameIdentifier claim, and admin routes require the ManageAdminUsers policy plus a named
 * rate-limit policy.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.Services;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Static holder for the route mappings; it keeps no state of its own apart from the alert cooldown
/// constant, and cross-request state lives in the injected services.
/// </summary>
public static class AuthEndpoints
{
    // Rate-limit window before the CA alert fires.
    private static readonly TimeSpan BruteForceAlertCooldown = TimeSpan.FromHours(24);

    /// <summary>
    /// One record serves both login rounds: the first sends only Username and Password, and the
    /// second repeats them with Code set (and TrustBrowser if wanted), because credentials are
    /// validated again on every call.
    /// </summary>
    private sealed record LoginRequest(string Username, string Password, bool RememberMe = false,
        string? Code = null, bool TrustBrowser = false);
    private sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
    private sealed record CreateAdminUserRequest(string Username, string Password, string DisplayName, string? Role = null, string? Email = null);
    private sealed record SetUserEmailRequest(string? Email);
    private sealed record ForgotPasswordRequest(string Identifier);
    private sealed record ResetPasswordRequest(string Token, string NewPassword);
    private sealed record SetRoleRequest(string Role);
    private sealed record MfaConfirmRequest(string Code);
    private sealed record MfaDisableRequest(string Password);
    private sealed record PasskeyRegisterVerifyRequest(Guid CeremonyId, System.Text.Json.JsonElement AttestationResponse, string? DeviceLabel);
    private sealed record PasskeyAssertionOptionsRequest(string? Username);

    /// <summary>
    /// Extension method called once at startup; every route is registered here, some on the group
    /// and a few directly on app with the full /api/auth path.
    /// </summary>
    public static void MapAuthEndpoints(this WebApplication app)
    {
        // Routes mapped on this group get the /api/auth prefix and the Auth tag; routes mapped on
        // app below spell out the prefix themselves and do not get the tag.
        var group = app.MapGroup("/api/auth").WithTags("Auth");

        // Lock an account after 5 failed attempts within 15 minutes.
        group.MapPost("/login", async (LoginRequest req, WebContextOptions contextOptions, AuthService auth, AdminAccountAlertService alerts, HttpContext ctx, ILogger<AdminAccountAlerts> logger) =>
        {
            // Client address and user agent are captured up front so that the lockout log line and
            // the brute-force alert report the same request details.
            var ip = ClientIp.For(ctx);
            var userAgent = ctx.Request.Headers.UserAgent.ToString();
            // Every later branch depends on this single result; the password is checked on each
            // round, so a second-round request with a wrong password fails here before any code is
            // looked at.
            var result = await auth.ValidateCredentialsAsync(req.Username, req.Password);

            // Failure branches come first so that an invalid password never reaches the MFA
            // branches and the response never reveals whether the account has MFA.
            if (!result.IsValid)
            {
                // SECURITY: never reveal MFA state (IsMfaChallenge) for wrong credentials.
                if (result.IsLocked)
                {
                    // A brute-force lockout must be auditable.
                    logger.LogWarning(
                        "Account {Username} locked until {LockedUntilUtc} after repeated failed logins from {ClientIp} ({UserAgent}).",
                        req.Username, result.LockedUntilUtc, ip, userAgent);

                    // The cooldown check, the notification and RecordAlertSent run in that order;
                    // if NotifyBruteForceAsync throws, the send is not recorded and the next
                    // lockout tries again.
                    if (!alerts.IsInCooldown(req.Username, BruteForceAlertCooldown))
                    {
                        // LockedUntilUtc is dereferenced with the null-forgiving operator, so a
                        // locked result is expected always to carry the unlock time; a null here
                        // would throw InvalidOperationException.
                        await alerts.NotifyBruteForceAsync(
                            req.Username,
                            ip,
                            userAgent,
                            result.FailedAttempts,
                            result.LockedUntilUtc!.Value);
                        alerts.RecordAlertSent(req.Username);
                    }
                    // The :u format writes the unlock time in universal sortable form ending in Z,
                    // and 429 tells clients to back off rather than retry credentials.
                    return Results.Json(new { error = $"Account temporarily locked. Try again after {result.LockedUntilUtc:u}." }, statusCode: 429);
                }

                // Unknown usernames and wrong passwords get the identical 401 body, so callers
                // cannot use this response to enumerate accounts.
                return Results.Json(new { error = "Invalid username or password." }, statusCode: 401);
            }

            // Account exists but has no passkey credentials (e.g. provisional admin whose
            // enrollment email failed): do not start an MFA challenge that can never succeed —
            // direct the operator to use their original enrollment link instead.
            if (result.IsMfaChallenge && !result.MfaCredentialsExist)
            {
                // This check comes before the code branch, so a request that carries a code for an
                // account with no passkeys gets 428 with code enrollment_required and its code is
                // never verified.
                return Results.Json(new
                {
                    error = "No passkey found for this account. Use your original enrollment link, or contact a security officer.",
                    code = "enrollment_required"
                }, statusCode: 428); // 428 Precondition Required
            }

            // Password + required MFA both verified — finish the two-stage sign-in.
            if (result.IsMfaChallenge && !string.IsNullOrWhiteSpace(req.Code))
            {
                // The origin is validated only when browser trust is requested, and it runs before
                // VerifyMfaAsync, so a rejected origin returns 400 without the code being checked.
                if (req.TrustBrowser)
                {
                    var rejection = MfaTrustRequest.ValidateOrigin(
                        ctx.Request.Headers.Origin.ToString(),
                        ctx.Request.Host.Host,
                        contextOptions.AllowedOrigins);
                    if (rejection is not null)
                        return Results.Json(new { error = rejection }, statusCode: 400);
                }

                // Proves the second factor for the user found in the first stage; only a valid
                // proof lets the handler go on to issue a session.
                var proof = await auth.VerifyMfaAsync(result.UserId, req.Code);
                if (!proof.IsValid)
                    return Results.Json(new { error = proof.Message ?? "Invalid code." }, statusCode: 401);

                // The user-agent hash is computed on every verified login and passed on, but it
                // matters only when trustBrowser is true.
                var userAgentHash = MfaTrustRequest.HashUserAgent(
                    ctx.Request.Headers.UserAgent.ToString());

                // Issues the MFA-verified session and attaches proof.Proof. MustEnrollMfa is
                // forwarded so the cookie can still carry the enrollment gate.
                await WebAdminLoginResponse.SignInAndPersistAsync(
                    result.UserId, result.Username, result.DisplayName, result.Role,
                    req.RememberMe, isMfaVerified: true, proof.Proof,
                    ctx, logger, result.MustEnrollMfa,
                    trustBrowser: req.TrustBrowser,
                    trustUserAgentHash: userAgentHash);

                // The body matches what GET /me returns, so the client can treat a completed login
                // and a later /me call the same way.
                return Results.Ok(new
                {
                    username = result.Username,
                    displayName = result.DisplayName,
                    role = result.Role,
                    mustChangePassword = result.MustChangePassword,
                    mustEnrollMfa = result.MustEnrollMfa,
                });
            }

            // First stage passed but no code supplied yet — start the MFA ceremony.
            if (result.IsMfaChallenge)
            {
                // Issues a fresh assertion ceremony for the user. No cookie is set on this path,
                // so the caller stays anonymous until it calls /login again with Code.
                var ceremony = await auth.BeginCredentialAssertionAsync(result.UserId!.Value);
                // HTTP 200 with mfaRequired true; the client uses ceremonyId and options to run
                // the passkey prompt before its second login call.
                return Results.Json(new
                {
                    mfaRequired = true,
                    isPasskeyAllowed = true, // One in-browser path; no Magic Link fallback offered.
                    ceremonyId = ceremony.CeremonyId,
                    options = ceremony.OptionsJson,
                });
            }

            // Pre-MFA certificate-grade auth — this branch is the entire 2FA bypass.
            // Keep it unreachable: the !result.IsMfaChallenge guard above is load-bearing.
            // Do not remove or weaken it while multi-device MFA is fail-closed: doing either
            // re-opens the bypass (2FA-capable account logging in on password alone).
            await WebAdminLoginResponse.SignInAndPersistAsync(
                result.UserId, result.Username, result.DisplayName, result.Role,
                req.RememberMe, isMfaVerified: false, mfaProof: null,
                ctx, logger, result.MustEnrollMfa);

            // Reached only when IsMfaChallenge is false: the session above is issued with
            // isMfaVerified false and no proof, and the body has the same shape as the verified
            // path.
            return Results.Ok(new
            {
                username = result.Username,
                displayName = result.DisplayName,
                role = result.Role,
                mustChangePassword = result.MustChangePassword,
                mustEnrollMfa = result.MustEnrollMfa,
            });
        })
        .RequireRateLimiting(WebRateLimits.Login)
        .AllowAnonymous();

        // Requires an authenticated caller. It revokes every server-side session for the user,
        // signs out, deletes the session and device cookies, and withdraws device trust where the
        // session can be resolved.
        group.MapPost("/logout", async (WebContextOptions contextOptions, IAdminAccountService adminService, HttpContext ctx, ILogger<AdminAccountAlerts> logger) =>
        {
            // The id comes from the authenticated principal; if the claim is missing or not an
            // integer, session revocation is skipped and the cookies are still cleared.
            var userIdClaim = ctx.User.FindFirst(ClaimTypes.NameIdentifier);
            if (userIdClaim is not null && int.TryParse(userIdClaim.Value, out var userId))
                await adminService.RevokeAllSessionsAsync(userId);

            // A fresh options object with WebContextOptions applied gives the configured cookie
            // name without touching the registered scheme options.
            var options = new CookieAuthenticationOptions();
            contextOptions.ApplyTo(options);
            // The legacy per-scheme device cookie is named after the session cookie with a
            // -MfaDevice suffix; both handlers build the name this same way.
            var deviceCookieName = $"{options.Cookie.Name}-MfaDevice";

            // Best-effort: resolve the active session so its device's trust can be withdrawn.
            MfaSessionProof? sessionProof = null;
            // Resolving the session proof needs both the raw session cookie and a numeric user id;
            // if either is absent, sessionProof stays null and the fallback branch below runs.
            var cookieValue = ctx.Request.Cookies[options.Cookie.Name!];
            if (!string.IsNullOrWhiteSpace(cookieValue) && userIdClaim is not null && int.TryParse(userIdClaim.Value, out var sessionUserId))
                sessionProof = await SessionCookieValidator.ResolveSessionProofAsync(cookieValue, sessionUserId, ctx);

            // Record the logout against the authenticated principal.
            var username = ctx.User.Identity?.IsAuthenticated == true ? ctx.User.Identity!.Name : null;
            // Only authenticated principals with a name are logged, so the audit line always has a
            // username to attribute.
            if (username is not null)
                logger.LogInformation("{Username} logged out from {ClientIp}.", username, ClientIp.For(ctx));

            // Signing out clears the scheme's ticket; the explicit deletes that follow also remove
            // the named cookies from the browser.
            await ctx.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            options.Cookie.Path = contextOptions.ApplyCookiePath(options.Cookie.Path);
            ctx.Response.Cookies.Delete(options.Cookie.Name!, new CookieOptions { Path = options.Cookie.Path });
            ctx.Response.Cookies.Delete(deviceCookieName, new CookieOptions { Path = options.Cookie.Path });

            // Without a resolved session there is no user id to build the per-user cookie name, so
            // only the base device-token cookie name is cleared.
            if (sessionProof is null)
            {
                ctx.Response.Cookies.Delete(MfaDeviceTokenCookie.Name);
            }
            else
            {
                // The cookie name carries the bound user's id; another account's value is rejected.
                var deviceTokenValue = ctx.Request.Cookies[MfaDeviceTokenCookie.NameFor(sessionProof.UserId)];
                // Trust is withdrawn only if the browser sent a device-token cookie under this
                // user's own name; an empty or absent value leaves server-side trust untouched.
                if (!string.IsNullOrWhiteSpace(deviceTokenValue))
                    await SessionCookieValidator.WithdrawTrustForSessionAsync(sessionProof, deviceTokenValue, ctx);
            }

            // Logout always ends in 200 once authorization has passed; the steps above return
            // nothing that could change the response.
            return Results.Ok();
        }).RequireAuthorization();

        // Built only from the current principal's claims, with no database read. A missing claim
        // gives a null field, and a flag is true only if its claim is exactly the lowercase string
        // true.
        group.MapGet("/me", (HttpContext ctx) =>
        {
            var claims = ctx.User;
            return Results.Ok(new
            {
                username = claims.FindFirst(ClaimTypes.Name)?.Value,
                displayName = claims.FindFirst("DisplayName")?.Value,
                role = claims.FindFirst(ClaimTypes.Role)?.Value,
                mustChangePassword = claims.FindFirst("MustChangePassword")?.Value == "true",
                mustEnrollMfa = claims.FindFirst("MustEnrollMfa")?.Value == "true"
            });
        })
        .RequireRateLimiting(WebRateLimits.AdminAction);

        group.MapPost("/change-password", async (ChangePasswordRequest req, IAdminAccountService adminService, HttpContext ctx) =>
        {
            // The user id comes only from the cookie's claim, so one user cannot change another
            // user's password through this route.
            var claim = ctx.User.FindFirst(ClaimTypes.NameIdentifier);
            if (claim is null || !int.TryParse(claim.Value, out var userId))
                return Results.Unauthorized();

            // Current-password mismatch and policy failure both return false, and the client gets
            // one combined message for either cause.
            var success = await adminService.ChangePasswordAsync(userId, req.CurrentPassword, req.NewPassword);
            return success ? Results.Ok() : Results.BadRequest(new { error = "Incorrect current password or password does not meet policy requirements." });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.AdminAction);

        group.MapPost("/admin/create-user", async (CreateAdminUserRequest req, IAdminAccountService adminService, HttpContext ctx) =>
        {
            // An omitted role defaults to Admin. Matching is case-insensitive, but the value is
            // passed on with the caller's casing, so "admin" is accepted and stored as given.
            var role = req.Role ?? SecurityRole.Admin;
            if (!string.Equals(role, SecurityRole.PlatformAdmin, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(role, SecurityRole.Admin, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(role, SecurityRole.Mssp, StringComparison.OrdinalIgnoreCase))
            {
                // Any value outside the three admin tiers is rejected before the caller's own role
                // is consulted.
                return Results.BadRequest(new { error = $"Invalid admin role '{role}'. Must be '{SecurityRole.PlatformAdmin}', '{SecurityRole.Admin}' or '{SecurityRole.Mssp}'." });
            }

            // Only Platform Admins may create Platform Admin accounts and
            // bootstrap the org-unscoped control plane; Admin and MSSP can create only their
            // own tier. Anonymous callers can never reach this handler (RequireAuthorization).
            if (string.Equals(role, SecurityRole.PlatformAdmin, StringComparison.OrdinalIgnoreCase)
                && !ctx.User.IsInRole(SecurityRole.PlatformAdmin))
            {
                // Creating a PlatformAdmin needs the caller to hold PlatformAdmin as well; Admin
                // and Mssp targets only need the ManageAdminUsers policy on the route.
                return Results.Json(new { error = $"Only a {SecurityRole.PlatformAdmin} may create '{SecurityRole.PlatformAdmin}' accounts." }, statusCode: 403);
            }

            // If no password provided (or the sentinel was left unchanged), generate a secure random one
            string pwd = req.Password;
            // A blank password or the fixed sentinel value is replaced, so an account is never
            // created with the placeholder the form may leave unchanged.
            if (string.IsNullOrWhiteSpace(pwd) || pwd == "Syvanex_Initial_Pass_2026!")
            {
                // GetHexString(16) returns 16 uppercase hex characters; appending "Xx!" gives 19
                // characters that include lowercase and a symbol. The value is never sent back to
                // anyone.
                pwd = System.Security.Cryptography.RandomNumberGenerator.GetHexString(16) + "Xx!";
            }

            // The returned id is used right away for passkey enrollment, so the two calls must
            // stay in this order.
            var userId = await adminService.CreateAdminUserAsync(req.Username, pwd, req.DisplayName, role, email: req.Email);

            // Enroll one or more passkeys for the new user. Identity is
            // re-read from the database inside EnrollUserPasskeyAsync; the shared signed
            // link carries no authoritative router and grants nothing without the password.
            var enrollment = await adminService.EnrollUserPasskeyAsync(userId);

            // SECURITY: never echo the plaintext password or status query/fragment in the response.
            return Results.Ok(new
            {
                success = true,
                message = "Admin user successfully provisioned.",
                provisioning = new
                {
                    idInAdminDatabase = userId,
                    username = req.Username,
                    role,
                    initialCredentialStatus = "mfa_not_enrolled",
                    displayNameEcho = req.DisplayName,
                    passwordReturnedMasked = "********",
                    mfaMethods = new[] { "passkey" }
                },
                enrollment.EmailSent,
                enrollment = new
                {
                    qrLink = enrollment.QrLink,
                    statusUrl = enrollment.StatusUrl,
                    expiresAtUtc = enrollment.ExpiresAtUtc
                }
            });
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Returns the service's full list as is; no paging or filtering is applied here.
        group.MapGet("/admin/users", async (IAdminAccountService adminService, HttpContext ctx) =>
        {
            var users = await adminService.GetAdminUsersAsync();
            return Results.Ok(users);
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Returns the whole audit log collection from the service without paging, under the same
        // admin policy as user management.
        group.MapGet("/admin/audit-logs", async (IAdminAccountService adminService, HttpContext ctx) =>
        {
            var logs = await adminService.GetAdminAuditLogsAsync();
            return Results.Ok(logs);
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // The userId comes from the query string; a false result, such as for an unknown id,
        // becomes 404.
        group.MapPost("/admin/toggle-user", async (int userId, IAdminAccountService adminService, HttpContext ctx) =>
        {
            var success = await adminService.ToggleUserStatusAsync(userId);
            return success ? Results.Ok() : Results.NotFound();
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Mapped on app with the full path rather than on the group, so it shares the URL prefix
        // but not the Auth tag; a null Email is passed through to the service.
        app.MapPost("/api/auth/admin/set-email", async (int userId, SetUserEmailRequest req, IAdminAccountService adminService) =>
        {
            var ok = await adminService.SetUserEmailAsync(userId, req.Email);
            return ok ? Results.Ok() : Results.NotFound();
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        group.MapPost("/admin/send-reset-email", async (int userId, IAdminAccountService adminService) =>
        {
            // Always returns 200 with the sent flag, so the caller learns whether the email went
            // out, not whether the user exists.
            var sent = await adminService.SendAdminPasswordResetEmailAsync(userId);
            return Results.Ok(new { emailSent = sent });
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        group.MapPost("/admin/send-mfa-enroll-email", async (int userId, IAdminAccountService adminService) =>
        {
            // Shares InitiateMfaEnrollment with the alias route below, so both URLs behave
            // identically, including the 404 mapping.
            return await InitiateMfaEnrollment(userId, adminService);
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Backward compatibility alias.
        group.MapPost("/admin/send-qr-email", async (int userId, IAdminAccountService adminService) =>
        {
            // Same handler body as send-mfa-enroll-email; changes to enrollment behaviour belong
            // in InitiateMfaEnrollment so both routes stay aligned.
            return await InitiateMfaEnrollment(userId, adminService);
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        group.MapPost("/forgot-password", async (ForgotPasswordRequest req, IAdminAccountService adminService) =>
        {
            // The result of the service call is ignored so that the response is identical whether
            // or not the identifier matches an account.
            await adminService.RequestPasswordResetAsync(req.Identifier);
            // The fixed wording gives no hint of existence; the dedicated ForgotPassword limiter
            // bounds how often this anonymous route can be hit.
            return Results.Ok(new { message = "If an account with that username or email exists, a reset link has been sent." });
        })
        .RequireRateLimiting(WebRateLimits.ForgotPassword)
        .AllowAnonymous();

        // A successful reset unlocks the account via ResetPasswordAsync; the rate
        // limiter bounds brute-forcing the token and the new password.
        group.MapPost("/reset-password", async (ResetPasswordRequest req, IAdminAccountService adminService) =>
        {
            // The token alone identifies the account; no session is involved, so the route is
            // anonymous and shares the Login limiter.
            var success = await adminService.ResetPasswordAsync(req.Token, req.NewPassword);
            if (success) return Results.Ok(new { message = "Password reset successful." });
            // Invalid, expired, used and weak-password cases are all merged into one 400 message.
            return Results.BadRequest(new { error = "Reset token is invalid, expired, already used, or does not meet policy requirements." });
        }).RequireRateLimiting(WebRateLimits.Login)
          .AllowAnonymous();

        group.MapPost("/admin/toggle-excluded-from-mssp", async (int userId, IAdminAccountService adminService) =>
        {
            // Flips the account's MSSP exclusion; as with the other toggles, false from the
            // service becomes 404.
            var success = await adminService.ToggleUserExcludedFromMsspAsync(userId);
            return success ? Results.Ok() : Results.NotFound();
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // MFA
        group.MapPost("/mfa/confirm", async (MfaConfirmRequest req, AuthService auth, HttpContext ctx) =>
        {
            // The user whose code is checked comes from MfaEnrolmentRequest.TargetUserId; an
            // invalid proof returns 400 before any session change.
            var proof = await auth.VerifyMfaAsync(MfaEnrolmentRequest.TargetUserId, req.Code);
            if (!proof.IsValid)
                return Results.BadRequest(new { error = proof.Message ?? "Invalid code." });

            // An MFA-forced principal is not fully authenticated until a proven factor
            // for this credential itself exists; the cookie and gate are only now lifted.
            if (MfaEnrolmentRequest.TargetUserId == MfaEnrolmentRequest.SessionUserIdPlaceholder
                && ctx.User.FindFirst("MustEnrollMfa")?.Value == "true")
            {
                // Reached only for a principal carrying MustEnrollMfa; int.Parse assumes the
                // NameIdentifier claim is present and numeric and would throw otherwise.
                var userId = int.Parse(ctx.User.FindFirstValue(ClaimTypes.NameIdentifier)!);
                // Runs only after a valid proof, when the target is the session's own user; the
                // role falls back to Admin if the claim is missing.
                await WebAdminLoginResponse.ConcludeMfaEnrollmentAsync(
                    userId,
                    ctx.User.FindFirst(ClaimTypes.Name)!.Value,
                    ctx.User.FindFirst(ClaimTypes.Role)?.Value ?? SecurityRole.Admin,
                    ctx,
                    ctx.RequestServices.GetRequiredService<ILogger<AdminAccountAlerts>>());
            }

            // Confirmation without the enrollment gate still returns success; the session is
            // changed only in the branch above.
            return Results.Ok(new { message = "MFA credential confirmed." });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.Login);

        // Disabling MFA renders WebAuthn moot, so revoke passkeys, device trust, and the
        // cached active factor together. Mirrors AdminAccountService.RevokeMfaAsync's order.
        group.MapPost("/mfa/disable", async (MfaDisableRequest req, HttpContext ctx, WebContextOptions contextOptions, IAdminAccountService adminService, IMfaFactorStateCache factorStateCache) =>
        {
            // Acts only on the caller's own account, taken from the claim; there is no userId
            // parameter.
            var claimsId = ctx.User.FindFirst(ClaimTypes.NameIdentifier);
            if (claimsId is null || !int.TryParse(claimsId.Value, out var userId))
                return Results.Unauthorized();

            // The password check comes first; a wrong password returns 400 before the cache or any
            // cookie is touched.
            var success = await adminService.DisableOwnMfaAsync(userId, req.Password);
            if (!success)
                return Results.BadRequest(new { error = "Incorrect password." });

            // Invalidated only after the service reports success, so later factor checks stop
            // using the cached active factor for this user.
            await factorStateCache.InvalidateAsync(userId);

            // Needed only to read the configured cookie name for the legacy device cookie deleted
            // below.
            var options = new CookieAuthenticationOptions();
            contextOptions.ApplyTo(options);

            // Sweep every per-user trust cookie the browser holds; unreadable
            // leftovers expire with their browser session, so path-only cleanup suffices.
            foreach (var name in ctx.Request.Cookies.Keys.Where(
                n => n.StartsWith(MfaDeviceTokenCookie.NameStem, StringComparison.Ordinal)))
            {
                ctx.Response.Cookies.Delete(name);
            }
            // Also removes the legacy device cookie whose name is derived from the session cookie,
            // matching what logout deletes.
            ctx.Response.Cookies.Delete($"{options.Cookie.Name}-MfaDevice", new CookieOptions { Path = contextOptions.ApplyCookiePath(options.Cookie.Path) });

            // The message describes revocations done inside DisableOwnMfaAsync; this handler
            // itself only clears the cache and cookies.
            return Results.Ok(new
            {
                success = true,
                message = "MFA disabled. Remaining passkeys, device trust, and sessions were revoked.",
            });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // MFA enrolment API for Web-hosted MFA (no public axum endpoint mounted in production).
        group.MapPost("/mfa/passkey/register/verify", async (PasskeyRegisterVerifyRequest req, AuthService auth) =>
        {
            // The attestation JSON is passed on untouched, and the ceremony id must match one
            // issued earlier; an invalid proof becomes 400 with the service's message when
            // present.
            var proof = await auth.VerifyCredentialEnrollmentAsync(MfaEnrolmentRequest.TargetUserId, req.CeremonyId, req.AttestationResponse, req.DeviceLabel);
            return proof.IsValid
                ? Results.Ok(new { message = proof.Message ?? "Passkey registered." })
                : Results.BadRequest(new { error = proof.Message ?? "Passkey registration failed." });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.Login);

        // The request body is bound but discarded; the target user comes from
        // MfaEnrolmentRequest.TargetUserId, not from the Username field.
        group.MapPost("/mfa/passkey/assertion/options", async (PasskeyAssertionOptionsRequest _, AuthService auth) =>
        {
            var ceremony = await auth.BeginCredentialAssertionAsync(MfaEnrolmentRequest.TargetUserId);
            // Returns the same ceremonyId and options shape as the login challenge, so the client
            // can reuse one passkey prompt for both.
            return Results.Ok(new { ceremonyId = ceremony.CeremonyId, options = ceremony.OptionsJson });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.Login);

        group.MapGet("/admin/mfa/status", async (IAdminAccountService adminService, HttpContext ctx) =>
        {
            // Reports only on the caller's own passkeys; a missing or non-numeric claim gets 401.
            var claim = ctx.User.FindFirst(ClaimTypes.NameIdentifier);
            if (claim is null || !int.TryParse(claim.Value, out var userId)) return Results.Unauthorized();

            // Passkey is the only listed method; the count comes live from the service on each
            // request.
            return Results.Ok(new
            {
                mfaMethods = new[] { "passkey" },
                passkeyCount = await adminService.CountPasskeysAsync(userId),
            });
        }).RequireAuthorization()
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // NB: routed under /api/auth (this group's prefix) to avoid shadowing the more specific
        // /api/admin/admin-accounts/* endpoints in AdminEndpoints.cs that have no handler
        // attributes. Paths kept as specific as possible — app.MapPost won't merge its pattern
        // with the group's, so a bare "/api/auth/..." path would swallow sibling endpoints
        // checked later in ambient chain registration order.
        app.MapPost("/api/auth/admin/toggle-enrollment", async (int userId, IAdminAccountService adminService) =>
        {
            // Registered on app with the full path; false from the service becomes 404.
            var success = await adminService.ToggleMfaForceEnrollAsync(userId);
            return success ? Results.Ok() : Results.NotFound();
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Kill switch: rejected for the calling admin unless a non-expired decoy account exists.
        // See AdminAccountService.RevokeMfaAsync for why the decoy gate is backend-enforced.
        app.MapPost("/api/auth/admin/revoke-mfa", async (int userId, IAdminAccountService adminService) =>
        {
            // The decoy-account gate and the revocation run inside the service; this handler only
            // turns the outcome into an HTTP result.
            var revocation = await adminService.RevokeMfaAsync(userId);
            // The status code is chosen entirely by RevokeMfaResult.ToHttpResult, so changes to
            // status mapping belong there.
            return RevokeMfaResult.ToHttpResult(revocation);
        }).RequireAuthorization("ManageAdminUsers")
          .RequireRateLimiting(WebRateLimits.AdminAction);

        // Temporarily sets ForceEnrollMfa on the target (if it has 0 passkeys), mints an MFA
        // enrolment challenge, and emails the QR link. The flag stays on until the target's
        // first passkey is enrolled.
        static async Task<IResult> InitiateMfaEnrollment(int userId, IAdminAccountService adm)
        {
            // Only ArgumentException is caught and turned into 404 with its message; any other
            // exception from the service propagates out of the handler.
            try
            {
                // Same service call as account creation, so the returned link and the email flag
                // come from one enrollment attempt.
                var enrollment = await adm.EnrollUserPasskeyAsync(userId);
                return Results.Ok(new
                {
                    mfaMethods = new[] { "passkey" },
                    emailSent = enrollment.EmailSent,
                    link = enrollment.QrLink,
                });
            }
            catch (ArgumentException ex)
            {
                // The exception message is returned to the caller as the error text.
                return Results.NotFound(new { error = ex.Message });
            }
        }
    }
}
