/*
 * Keeps the live OpenID Connect authentication schemes in step with stored SSO provider records
 * while the app runs. RegisterAsync and RefreshAsync check the authority, write a runtime config
 * with the decrypted secret into the shared registry, then swap the scheme named after the
 * provider id; a bad authority sends them to UnregisterAsync instead. UnregisterAsync removes the
 * scheme, the registry entry and the cached options for that name. RefreshAsync differs from
 * RegisterAsync only in also evicting the cached options. Every method finishes synchronously and
 * returns a completed task without consulting the cancellation token.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

public sealed class SsoProviderRuntimeManager : ISsoProviderRuntimeManager
{
    private readonly SsoProviderSchemeRegistry _registry;
    private readonly IAuthenticationSchemeProvider _schemeProvider;
    /// <summary>
    /// Named-options cache keyed by scheme name; evicting an entry makes the OpenIdConnectOptions
    /// for that scheme get built again on next use.
    /// </summary>
    private readonly IOptionsMonitorCache<OpenIdConnectOptions> _optionsCache;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<SsoProviderRuntimeManager> _logger;

    public SsoProviderRuntimeManager(
        SsoProviderSchemeRegistry registry,
        IAuthenticationSchemeProvider schemeProvider,
        IOptionsMonitorCache<OpenIdConnectOptions> optionsCache,
        IServiceScopeFactory scopeFactory,
        ILogger<SsoProviderRuntimeManager> logger)
    {
        _registry = registry;
        _schemeProvider = schemeProvider;
        _optionsCache = optionsCache;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    private static bool IsValidAuthority(string? authority) =>
        !string.IsNullOrWhiteSpace(authority) && authority.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null authority or client id becomes an empty string. The secret is decrypted here, so the
    /// registry holds it in plain form. A slug "corp" gives the callback path
    /// "/auth/oidc/corp/callback".
    /// </summary>
    private SsoProviderRuntimeConfig BuildConfig(SsoProvider provider)
    {
        // Singletons cannot capture scoped services, so the IFieldEncryptor is resolved from a short-lived
        // scope and disposed here rather than injected.
        using var scope = _scopeFactory.CreateScope();
        var encryptor = scope.ServiceProvider.GetRequiredService<IFieldEncryptor>();
        return new SsoProviderRuntimeConfig(
            provider.Id,
            provider.Authority ?? "",
            provider.ClientId ?? "",
            encryptor.Unprotect(provider.ClientSecretEncrypted),
            "/auth/oidc/" + provider.Slug + "/callback",
            provider.Scopes);
    }

    public Task RegisterAsync(SsoProvider provider, CancellationToken ct = default)
    {
        // An un-validatable authority cannot have its discovery document fetched, so any sign-attempt would hang
        // on a remote call — skip registering it (which makes the scheme simply absent) rather than failing every
        // other auth flow. Logged loudly so the operator sees which provider is misconfigured.
        if (!IsValidAuthority(provider.Authority))
        {
            _logger.LogError("SSO provider {ProviderId} ({DisplayName}) has an invalid Authority '{Authority}' (must be HTTPS) — refusing to register it as a live scheme. Sign-in through this provider will not work until it is corrected in Settings -> Authentication; every other route is unaffected.", provider.Id, provider.DisplayName, provider.Authority);
            // Unregistering also drops a scheme left from an earlier valid setup, so a provider
            // edited to a bad authority stops signing in instead of keeping its old settings.
            return UnregisterAsync(provider.Id, ct);
        }

        // The registry is written before the scheme is added, so the config is already present by
        // the time the scheme becomes visible.
        _registry.Set(BuildConfig(provider));
        var name = SsoProviderSchemeRegistry.SchemeName(provider.Id);
        // Replace rather than ignore if the display name changed since last load.
        _schemeProvider.RemoveScheme(name);
        // Unlike RefreshAsync, this leaves any options cached under the same name in place.
        _schemeProvider.AddScheme(new AuthenticationScheme(name, provider.DisplayName, typeof(OpenIdConnectHandler)));
        return Task.CompletedTask;
    }

    public Task UnregisterAsync(Guid providerId, CancellationToken ct = default)
    {
        // The name derives from the id alone, so this works even when the provider record no
        // longer exists.
        var name = SsoProviderSchemeRegistry.SchemeName(providerId);
        _schemeProvider.RemoveScheme(name);
        _registry.Remove(providerId);
        // Evicting the cached options keeps a later registration under the same id from reusing
        // stale settings.
        _optionsCache.TryRemove(name);
        return Task.CompletedTask;
    }

    public Task RefreshAsync(SsoProvider provider, CancellationToken ct = default)
    {
        if (!IsValidAuthority(provider.Authority))
        {
            _logger.LogError("SSO provider {ProviderId} ({DisplayName}) has an invalid Authority '{Authority}' (must be HTTPS) — refusing to refresh it as a live scheme. Sign-in through this provider will not work until it is corrected in Settings -> Authentication; every other route is unaffected.", provider.Id, provider.DisplayName, provider.Authority);
            return UnregisterAsync(provider.Id, ct);
        }

        _registry.Set(BuildConfig(provider));
        var name = SsoProviderSchemeRegistry.SchemeName(provider.Id);
        _schemeProvider.RemoveScheme(name);
        _schemeProvider.AddScheme(new AuthenticationScheme(name, provider.DisplayName, typeof(OpenIdConnectHandler)));
        // Eviction follows the scheme swap so the next use rebuilds options instead of reusing the
        // ones cached for the previous authority, client id and secret.
        _optionsCache.TryRemove(name);
        return Task.CompletedTask;
    }
}
