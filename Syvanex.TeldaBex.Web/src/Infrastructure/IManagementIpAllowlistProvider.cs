/*
 * The parsed management IP allowlist ManagementIpAllowlistMiddleware checks each request against;
 * ManagementIpAllowlistProvider implements it.
 */
using System.Net;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Current management-API IP allowlist, replaceable at run time.</summary>
public interface IManagementIpAllowlistProvider
{
    bool Enabled { get; }
    IReadOnlyList<IPNetwork> Networks { get; }
    int Version { get; }
    Task RefreshAsync(CancellationToken ct = default);
}
