/*
 * The host-pinning state HostHeaderPinningMiddleware reads on every request; HostPinningProvider
 * implements it.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Current host-header-pinning settings, replaceable at run time.</summary>
public interface IHostPinningProvider
{
    bool Enabled { get; }
    string? ExpectedHost { get; }
    int Version { get; }
    Task RefreshAsync(CancellationToken ct = default);
}
