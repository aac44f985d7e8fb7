/*
 * Fills OpenIdConnectOptions for any scheme name from the registry's provider config. It always
 * uses the code flow, cookie sign-in and the configured scopes, and uses placeholder values when
 * no provider is registered. For a real provider it attaches OnTokenValidated. That handler
 * requires a sub, re-reads the provider, provisions or updates the account through
 * OidcJitProvisioning, and either replaces the principal or fails with a sentinel message.
 * OnRemoteFailure matches that message against the sentinels, turns it into an ssoError code and
 * redirects to the login page.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Data;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>
/// Provides options for any OIDC scheme a user could challenge at runtime:
/// an IdP added after host start must authenticate without an API restart.
/// <para>
/// <see cref="Configure(OpenIdConnectOptions)"/> matches the
/// <see cref="IConfigureOptions{TOptions}"/> shape for the path where there
/// is no scheme name available.
/// </para>
/// </summary>
public sealed class DynamicSsoOptionsConfigurator
    : IConfigureOptions<OpenIdConnectOptions>,
      IConfigureNamedOptions<OpenIdConnectOptions>
{
    /// <summary>
    /// Failure-message sentinels surfaced to the remote-failure handler.
    /// Recognised ahead of the default "1" code so the login page can show a
    /// specific banner for these refusals rather than a generic
    /// "SSO failed" message.
    /// </summary>
    internal const string AccountDisabledSentinel = "sso-account-disabled";
    internal const string NoGroupMatchSentinel    = "sso-no-group-match";

    private readonly SsoProviderSchemeRegistry _registry;

    public DynamicSsoOptionsConfigurator(SsoProviderSchemeRegistry registry)
    {
        _registry = registry;
    }

    /// <summary>
    /// No scheme name is available, so the default options instance is
    /// configured under the default name.
    /// </summary>
    public void Configure(OpenIdConnectOptions options)
        => Configure(Microsoft.Extensions.Options.Options.DefaultName, options);

    public void Configure(string? name, OpenIdConnectOptions options)
    {
        // cfg is null when the registry has nothing for this name, so every read below is
        // null-guarded.
        var cfg = _registry.Get(name);
        options.SignInScheme = "Cookies";
        options.ResponseType = "code";
        options.SaveTokens   = false;
        // With the userinfo endpoint off, only ID token claims reach OnTokenValidated, so the
        // group claim must be in the ID token.
        options.GetClaimsFromUserInfoEndpoint = false;

        // Placeholders keep the options usable when no provider is
        // configured for this scheme.
        options.Authority    = string.IsNullOrWhiteSpace(cfg?.Authority) ? "https://sso-not-configured.invalid" : cfg!.Authority;
        options.ClientId     = string.IsNullOrWhiteSpace(cfg?.ClientId)  ? "not-configured" : cfg!.ClientId;
        options.ClientSecret = cfg?.ClientSecret;
        options.CallbackPath = string.IsNullOrWhiteSpace(cfg?.CallbackPath)
            ? "/auth/oidc/not-configured/callback"
            : cfg!.CallbackPath;

        // Scopes are persisted as a single space-separated string —
        // OIDC's wire format. Split on spaces, drop empties,
        // and add each token to the scope collection.
        options.Scope.Clear();
        // Example: "openid  profile" gives openid and profile. Null gives the three defaults, but
        // an empty non-null string gives no scopes at all.
        var scopes = (cfg?.Scopes ?? "openid profile email")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var s in scopes) options.Scope.Add(s);

        // Placeholder schemes get no event handlers, so their failures take the library's default
        // path.
        if (cfg is null) return; // No real provider — leave Events untouched.

        // Only the id is captured; everything else about the provider is read again on each login.
        var providerId = cfg.ProviderId;
        options.Events.OnTokenValidated = async ctx =>
        {
            // Log every field we could be keying the user on, so when a login
            // is refused the IdP's claim set can be read straight off the
            // application log instead of being reconstructed at the IdP.
            var log = ctx.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Syvanex.TeldaBex.Sso");

            var principal = ctx.Principal;
            // The guard avoids building the full claim string when debug logging is off.
            if (log.IsEnabled(LogLevel.Debug))
            {
                log.LogDebug(
                    "SSO token claims received for scheme {Scheme} via provider {ProviderId}: {Claims}",
                    name, providerId, DescribeClaims(principal));
            }

            // Falls back to NameIdentifier, the type that sub becomes when inbound claim mapping
            // renames it.
            var sub = principal?.FindFirstValue("sub")
                   ?? principal?.FindFirstValue(ClaimTypes.NameIdentifier);
            if (string.IsNullOrWhiteSpace(sub))
            {
                log.LogWarning(
                    "SSO login refused for scheme {Scheme}: the ID token carried no 'sub' claim. "
                  + "Claim types present: {ClaimTypes}.",
                    name, DescribeClaimTypes(principal));
                ctx.Fail("OIDC token carried no 'sub' claim.");
                return;
            }

            // The request-scoped context is passed to provisioning, which writes the account.
            var db = ctx.HttpContext.RequestServices.GetRequiredService<TeldaBexDbContext>();

            // Re-fetch the provider at validation time rather than capturing
            // it at configure time: enabled state and group mappings are
            // admin-editable and must be honoured without an API restart.
            var provider = await ctx.HttpContext.RequestServices
                .GetRequiredService<ISsoProviderRepository>()
                .GetByIdAsync(providerId, ctx.HttpContext.RequestAborted);
            if (provider is null || !provider.Enabled)
            {
                log.LogWarning("SSO login refused: provider {ProviderId} is missing or disabled.", providerId);
                ctx.Fail("SSO provider is no longer configured.");
                return;
            }

            // Reads every value of the provider's current group claim type and gives an empty list
            // when the token has none.
            var groupsFromClaim = principal.FindAll(provider.GroupClaimName).Select(c => c.Value).ToList();
            // Email and name try the mapped claim type first, then the raw OIDC name.
            var claims = new OidcClaims(
                Sub:    sub,
                Email:  principal.FindFirstValue(ClaimTypes.Email) ?? principal.FindFirstValue("email"),
                Name:   principal.FindFirstValue(ClaimTypes.Name)  ?? principal.FindFirstValue("name"),
                Groups: groupsFromClaim);

            // Existing accounts come back even when inactive. The IsActive check below lets a
            // disable in TeldaBex refuse a login that the IdP accepted.
            var user = await OidcJitProvisioning.ProvisionOrUpdateAsync(
                db, claims, provider, ctx.HttpContext.RequestAborted);

            // No group match + no default role = the JIT policy refused
            // the login. Surface the cause as a dedicated sentinel so the
            // login UI redirects with a specific banner instead of the
            // generic "SSO failed" message. The log line carries what is
            // needed to diagnose: which provider, which group claim we
            // looked at, what groups the IdP actually sent, and which
            // claim types the token carried.
            if (user is null)
            {
                log.LogWarning(
                    "SSO login refused for sub {Sub} via provider '{Slug}': "
                  + "no configured group mapping matched and DefaultRole is '{DefaultRole}'. "
                  + "Looked for group claim '{GroupClaim}' and found {GroupCount} value(s){GroupList}. "
                  + "Claim types present in the token: {ClaimTypes}.",
                    sub, provider.Slug, provider.DefaultRole,
                    provider.GroupClaimName, claims.Groups.Count,
                    claims.Groups.Count == 0 ? "" : " (" + string.Join(", ", claims.Groups) + ")",
                    DescribeClaimTypes(principal));
                ctx.Fail(NoGroupMatchSentinel);
                return;
            }
            if (!user.IsActive)
            {
                log.LogWarning(
                    "SSO login refused for '{Username}' via provider '{Slug}': the account is disabled in TeldaBex.",
                    user.Username, provider.Slug);
                ctx.Fail(AccountDisabledSentinel);
                return;
            }

            log.LogInformation(
                "SSO login accepted for '{Username}' (role {Role}) via provider '{Slug}'.",
                user.Username, user.Role, provider.Slug);
            // The IdP's claims are replaced by a principal built from the TeldaBex account. That
            // principal is what the cookie stores and what later cookie validation checks.
            ctx.Principal = CookiePrincipalBuilder.Build(user, source: "oidc");
        };

        // Translate the sentinels we recognise into friendly query
        // strings, fall back to "1" for anything else, and route back to
        // the login page.
        options.Events.OnRemoteFailure = ctx =>
        {
            // Example: Fail(NoGroupMatchSentinel) leads to a redirect to
            // /login?ssoError=no-access. The missing-sub or disabled-provider messages match no
            // sentinel and give "1".
            var code = ctx.Failure?.Message switch
            {
                AccountDisabledSentinel => "disabled",
                NoGroupMatchSentinel    => "no-access",
                _                       => "1",
            };
            // The "1" fallback covers a genuine IdP/protocol failure, so
            // log it as an error: otherwise the only trace of a broken
            // SSO callback is the bare query string in the browser.
            if (code == "1")
            {
                ctx.HttpContext.RequestServices
                    .GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Syvanex.TeldaBex.Sso")
                    .LogError(ctx.Failure, "SSO login failed for scheme {Scheme} before reaching TeldaBex' own checks.", name);
            }
            ctx.Response.Redirect("/login?ssoError=" + code);
            // Marks the response as handled so the failure does not continue to the default
            // handling, which would surface it as an error instead of this redirect.
            ctx.HandleResponse();
            return Task.CompletedTask;
        };
    }

    /// <summary>
    /// Lists only distinct claim types, sorted and without values, so it is used in warning-level
    /// refusal logs.
    /// </summary>
    internal static string DescribeClaimTypes(ClaimsPrincipal? principal)
    {
        if (principal is null) return "(no principal)";
        var types = principal.Claims.Select(c => c.Type).Distinct().OrderBy(t => t).ToList();
        return types.Count == 0 ? "(none)" : string.Join(", ", types);
    }

    /// <summary>
    /// Every claim that survived token validation, as <c>type=value</c> pairs.
    /// Used at debug level only.
    /// </summary>
    internal static string DescribeClaims(ClaimsPrincipal? principal)
    {
        if (principal is null) return "(no principal)";
        // An ordinal sort by type keeps the order stable between logins, which makes debug lines
        // comparable.
        var pairs = principal.Claims
            .OrderBy(c => c.Type, StringComparer.Ordinal)
            .Select(c => $"{c.Type}={c.Value}")
            .ToList();
        return pairs.Count == 0 ? "(none)" : string.Join(", ", pairs);
    }
}
