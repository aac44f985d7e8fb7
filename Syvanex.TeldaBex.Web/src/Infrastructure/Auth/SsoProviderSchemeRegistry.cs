/*
 * Resolves an OIDC scheme name back to the settings of one sign-in provider. Each provider's name
 * is built from its id by SchemeName, and Get looks that name up. Set and Remove never change the
 * live dictionary. They build a changed copy and swap the volatile reference, so a reader always
 * sees one whole snapshot, either the old one or the new one.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>Resolved configuration for one SSO provider's OIDC scheme — confidential client (authority + client credentials).</summary>
public sealed record SsoProviderRuntimeConfig(
    Guid ProviderId,
    string Authority,
    string ClientId,
    string ClientSecret,
    string CallbackPath,
    string Scopes);

/// <summary>
/// Maps ASP.NET Core OIDC scheme names to one provider's resolved config. Each dynamic provider needs its own registered
/// scheme instance; this resolves a scheme name back to its config at the time ASP.NET Core builds the remote-auth handler.
/// <para>
/// Thread-safe but optimised for infrequent writes: <see cref="Set"/>/<see cref="Remove"/> are admin-driven and replace the
/// whole dictionary (a copy-on-write), while reads only do a single dictionary lookup against a volatile snapshot reference.
/// This runs on every OIDC sign-in challenge and callback, so it must not contend with the writes; a lock-free volatile read
/// is safe for a read-mostly map this small.
/// </para>
/// </summary>
public sealed class SsoProviderSchemeRegistry {
    /// <summary>
    /// Starts as an empty map, so Get returns null for every scheme until Set is called. The
    /// reference is replaced, never mutated, which is why a plain Dictionary is enough for readers
    /// here.
    /// </summary>
    private volatile Dictionary<string, SsoProviderRuntimeConfig> _byScheme = [];

    private readonly object _writeLock = new();

    /// <summary>
    /// Uses the Guid's default format, so a provider id of 3f2504e0-4f89-11d3-9a0c-0305e82c3301
    /// gives the scheme "oidc:3f2504e0-4f89-11d3-9a0c-0305e82c3301".
    /// </summary>
    public static string SchemeName(Guid providerId)
        => $"oidc:{providerId}";

    public SsoProviderRuntimeConfig? Get(string? schemeName)
        => schemeName is not null && _byScheme.TryGetValue(schemeName, out var c) ? c : null;

    public void Set(SsoProviderRuntimeConfig config) {
        // Copies the current snapshot and adds or overwrites the entry for this provider. Calling
        // Set again for the same ProviderId replaces its config instead of adding a duplicate.
        lock (_writeLock) {
            var updated = new Dictionary<string, SsoProviderRuntimeConfig>(_byScheme) {[SchemeName(config.ProviderId)] = config};
            _byScheme = updated;
        }
    }

    public void Remove(Guid providerId) {
        var scheme = SchemeName(providerId);
        // Returns early when the scheme is absent, so removing an unknown provider costs no copy
        // and leaves the snapshot reference unchanged.
        if (!_byScheme.ContainsKey(scheme)) {
            return;
        }
        lock (_writeLock) {
            var updated = new Dictionary<string, SsoProviderRuntimeConfig>(_byScheme);
            updated.Remove(scheme);
            _byScheme = updated;
        }
    }
}
