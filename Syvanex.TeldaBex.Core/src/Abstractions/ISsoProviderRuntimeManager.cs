using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Registers/unregisters/refreshes the OIDC AuthenticationScheme an SsoProvider row
/// represents, at runtime — so an SSO provider added/edited/deleted after startup
/// takes effect without editing appsettings.json.
/// </summary>
public interface ISsoProviderRuntimeManager
{
    /// <summary>Builds and registers a new OIDC scheme for this provider, or
    /// <see cref="RefreshAsync"/>es the existing one if a scheme for it is already
    /// registered (so a single call site handles both first add and edit).</summary>
    Task RegisterAsync(SsoProvider provider, CancellationToken ct = default);

    /// <summary>Removes this provider's registered scheme.</summary>
    Task UnregisterAsync(Guid providerId, CancellationToken ct = default);

    /// <summary>Refreshes an already-registered provider's state.</summary>
    Task RefreshAsync(SsoProvider provider, CancellationToken ct = default);
}
