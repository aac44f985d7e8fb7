/*
 * Registers the console's sign-in, self-service account, MFA, passkey, password-recovery and admin
 * user-management routes on the web application, binding each route to a handler together with its
 * authorization and rate-limit rules. Routes hang off groups rooted at /auth, /auth/mfa,
 * /auth/mfa/passkey and /auth/admin/users. The admin group adds an endpoint filter that checks
 * role, scope or API key on top of the teldabex:admin policy. ToAdminUserDto shapes a stored user
 * for admin clients, deriving MFA lockout state and expiry from the shared MfaLockoutDuration.
 */
using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Syvanex.TeldaBex.Web.Infrastructure.Session;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Authentication + admin-user-management endpoints.
///
/// Endpoint surface:
/// <list type="bullet">
///   <item><c>POST /auth/login</c> — anonymous; rate-limited (<c>auth</c> policy).</item>
///   <item><c>GET /auth/login-hints</c> — anonymous; rate-limited (<c>auth</c> policy).</item>
///   <item><c>GET /auth/oidc/challenge/{slug}</c> — anonymous. Initiates an OIDC login.</item>
///   <item><c>POST /auth/logout</c> — authenticated.</item>
///   <item><c>GET /auth/me</c> — authenticated.</item>
///   <item><c>POST /auth/change-password</c> — requires the
///         <c>teldabex:pwd-change</c> policy.</item>
///   <item><c>/auth/mfa[/...]</c> and <c>/auth/mfa/passkey[/...]</c> — MFA
///         enrollment, status and passkey ceremonies.</item>
///   <item><c>/auth/admin/users[/...]</c> — gated by the <c>teldabex:admin</c> policy.</item>
/// </list>
/// </summary>
public static partial class AuthEndpoints
{
    /// <summary>
    /// Lockout length counted from a user's MfaLockoutWindowStart. ToAdminUserDto adds it to that
    /// start to report when a lock lapses, so a window starting at 10:00 reports an expiry of
    /// 10:15.
    /// </summary>
    private static readonly TimeSpan MfaLockoutDuration = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Per-process cache of whether a user still has the default password.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> DefaultPasswordCache = new();

    /// <summary>
    /// Call this during startup, before the app runs. Every named policy used below must be
    /// registered with the authorization or rate-limiting services, because ASP.NET Core fails
    /// requests whose endpoint names an unknown policy.
    /// </summary>
    public static void MapAuthEndpoints(this WebApplication app)
    {
        // The group carries no authorization of its own, so each endpoint below states its own
        // rule.
        var group = app.MapGroup("/auth");

        // Anonymous, so the "auth" rate limit is the only gate on password guessing at this route.
        group.MapPost("/login", LoginAsync)
            .AllowAnonymous()
            .RequireRateLimiting("auth");

        // Sign-in-page login-method hints (anonymous, rate-limited).
        group.MapGet("/login-hints", GetSsoProviders)
            .AllowAnonymous()
            .RequireRateLimiting("auth");

        // OIDC authorization-code initiation for the provider identified by slug.
        group.MapGet("/oidc/challenge/{slug}", SsoChallenge).AllowAnonymous();

        // A bare RequireAuthorization applies the default policy, which in practice means any
        // authenticated principal.
        group.MapPost("/logout", Logout)
            .RequireAuthorization();

        // Who am I. Any authenticated principal may read their own claims.
        group.MapGet("/me", Me)
            .RequireAuthorization();

        // Gated by a dedicated policy rather than plain authentication, so not every signed-in
        // principal can reach it.
        group.MapPost("/change-password", ChangePassword)
            .RequireAuthorization("teldabex:pwd-change");

        // Self-service profile for the signed-in user.
        group.MapGet("/profile", GetMe)
            .RequireAuthorization();

        // Self-service email update.
        group.MapPost("/profile/email", SetUserEmail)
            .RequireAuthorization();

        // MFA. Enrollment requires the teldabex:mfa-enroll policy.
        var mfa = app.MapGroup("/auth/mfa");
        // Setup and confirm share the enrollment policy, so a principal allowed to start
        // enrollment can also finish it.
        mfa.MapPost("/setup", BeginMfaSetupAsync)
            .RequireAuthorization("teldabex:mfa-enroll");
        mfa.MapPost("/confirm", ConfirmMfaSetupAsync)
            .RequireAuthorization("teldabex:mfa-enroll");
        // MFA disable; requires an authenticated principal.
        mfa.MapPost("/disable", DisableMfaAsync)
            .RequireAuthorization();

        // Clears the calling user's trusted browsers.
        mfa.MapPost("/trusted-browsers/forget", ForgetTrustedBrowsersAsync)
            .RequireAuthorization();

        mfa.MapGet("/status", GetMfaStatusAsync)
            .RequireAuthorization();

        // WebAuthN passkeys. Registration sits behind the same policy as
        // `/auth/mfa/setup`; list/delete are authenticated; the assertion
        // endpoints are anonymous and rate-limited.
        var passkey = app.MapGroup("/auth/mfa/passkey");
        passkey.MapPost("/register/options", BeginPasskeyRegistrationAsync)
            .RequireAuthorization("teldabex:mfa-enroll");
        passkey.MapPost("/register/verify", CompletePasskeyRegistrationAsync)
            .RequireAuthorization("teldabex:mfa-enroll");
        // Listing and revoking passkeys need only authentication, unlike registration.
        passkey.MapGet("/list", ListPasskeysAsync)
            .RequireAuthorization();
        // The `{id:guid}` constraint keeps the static `/assertion/...` paths
        // from matching this pattern.
        passkey.MapDelete("/{id:guid}", DeletePasskeyAsync)
            .RequireAuthorization();
        passkey.MapPost("/{id:guid}/rename", RenamePasskeyAsync)
            .RequireAuthorization();
        // The assertion endpoints take no session, so the rate limit is their only request gate.
        passkey.MapPost("/assertion/options", StartWebauthnAssertionAsync)
            .AllowAnonymous()
            .RequireRateLimiting("auth");
        passkey.MapPost("/assertion/verify", FinalizeWebauthnAssertionAsync)
            .AllowAnonymous()
            .RequireRateLimiting("auth");

        // Self-service password recovery — anonymous, rate-limited.
        group.MapPost("/forgot-password", ForgotPasswordAsync)
            .AllowAnonymous()
            .RequireRateLimiting("auth");
        group.MapPost("/reset-password", ResetPasswordAsync)
            .AllowAnonymous()
            .RequireRateLimiting("auth");

        // Admin user management.
        var admin = app.MapGroup("/auth/admin/users")
            .RequireAuthorization("teldabex:admin")
            .AddEndpointFilter(async (context, next) =>
            {
                // Non-admin principals without an admin scope or API key are
                // forbidden via the console cookie scheme.
                var http = context.HttpContext;
                // The value is null when the principal lacks a NameIdentifier claim, for example
                // an API-key principal.
                var name = http.User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                // The console root under the request's PathBase, used as the redirect URI when
                // forbidding.
                var wuiPath = PathResolver.WuiSubpath(http.Request.PathBase, "/");
                // The request is forbidden only when all three tests fail. A cookie user with a
                // non-Admin role, no admin scope and no API key is forbidden. An API-key principal
                // passes even without a name claim. A user named with the Admin role passes.
                if ((string.IsNullOrEmpty(name) || http.User.Role() != TeldaBexRoles.Admin)
                    && !http.User.IsAdminScopeOwner()
                    && !http.User.IsApiKey())
                    return Results.Forbid(new AuthenticationProperties { RedirectUri = wuiPath }, [CookieAuthenticationDefaults.AuthenticationScheme]);
                // Reached only when one of the three admin conditions held, so the filter passes
                // the request on to the mapped handler.
                return await next(context);
            });

        // Both the group policy and the filter above apply to every route in this group.
        admin.MapGet("/", ListAdminUsersAsync);
        admin.MapPost("/", CreateAdminUserAsync);
        // Admin-side email update for the target user.
        admin.MapPost("/{id:guid}/email", SetAdminUserEmailAsync);
        admin.MapPost("/{id:guid}/deactivate", DeactivateAdminUserAsync);
        admin.MapPost("/{id:guid}/activate", ActivateAdminUserAsync);
        // Hard-delete of a user.
        admin.MapDelete("/{id:guid}", DeleteAdminUserAsync);
        // Resets the target user's MFA.
        admin.MapPost("/{id:guid}/mfa/reset", ResetUserMfaAsync);
        // Admin-mediated password reset for the target user.
        admin.MapPost("/{id:guid}/password/reset", AdminResetUserPasswordAsync);
        // Changes the target user's role, which is the value the filter above compares with
        // TeldaBexRoles.Admin.
        admin.MapPost("/{id:guid}/role", ChangeUserRoleAsync);

        // Clears an MFA lockout on the target user.
        admin.MapPost("/{id:guid}/unlock", AdminUnlockUserAsync);
    }

    /// <summary>
    /// Project an <see cref="AdminUser"/> to the public <see cref="AdminUserDto"/>.
    /// <paramref name="providerNames"/> is an optional id → display-name lookup;
    /// when absent, or when the provider is missing from it, the SSO provider
    /// name is left null rather than rendering a raw id.
    /// </summary>
    private static AdminUserDto ToAdminUserDto(
        AdminUser u,
        IReadOnlyDictionary<Guid, string>? providerNames = null)
    {
        // An expiry is reported only when the user is locked and has a window start; otherwise it
        // is null, so a stale start on an unlocked user yields no expiry.
        var locked = IsMfaLockedOut(u);
        DateTime? expiresAt = locked && u.MfaLockoutWindowStart is { } start
            ? start + MfaLockoutDuration
            : null;
        string? providerName = null;
        // The discarded TryGetValue result is harmless because a miss sets the out argument to
        // null. When no dictionary is passed, the ?. call skips the lookup entirely.
        if (u.SsoProviderId is { } providerId)
            providerNames?.TryGetValue(providerId, out providerName);
        // The arguments are positional, so they must stay in AdminUserDto's constructor order.
        // DisplayName falls back to Username, so a user "jdoe" with no display name shows as
        // "jdoe".
        return new AdminUserDto(
            u.Id,
            u.Username,
            u.DisplayName ?? u.Username,
            u.Role,
            u.IsActive,
            u.CreatedAt,
            u.LastLoginAt,
            u.MfaEnabled,
            u.Email,
            locked,
            expiresAt,
            u.AuthSource,
            u.DisabledAt,
            u.SsoProviderId,
            providerName);
    }
}
