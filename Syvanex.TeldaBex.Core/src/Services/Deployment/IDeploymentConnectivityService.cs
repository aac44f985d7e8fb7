/*
 * Connection tests, post-deployment checks and read-only discovery against deployment targets,
 * without deploying anything. Implemented by DeploymentConnectivityService.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

public interface IDeploymentConnectivityService
{
    /// <summary>
    /// Takes the target type and its raw configuration JSON, and reports a pass flag with a
    /// message.
    /// </summary>
    Task<(bool Success, string Message)> TestConnectionAsync(
        DeploymentTargetType type, string configJson, CancellationToken ct = default);

    /// <summary>
    /// Same inputs as the connection test, plus the thumbprint of the certificate expected on the
    /// target.
    /// </summary>
    Task<(bool Success, string Message)> VerifyDeploymentAsync(
        DeploymentTargetType type, string configJson, string thumbprint, CancellationToken ct = default);

    /// <summary>
    /// Unlike the connection test, IIS discovery takes only the configuration JSON, with no target
    /// type, and returns a list of bindings.
    /// </summary>
    Task<IReadOnlyList<IisBindingInfo>> DiscoverIisAsync(string configJson, CancellationToken ct = default);

    Task<WindowsTargetDiscovery.SqlDiscoveryResult> DiscoverSqlServerAsync(string configJson, CancellationToken ct = default);

    Task<WindowsTargetDiscovery.AdfsDiscoveryResult> DiscoverAdfsAsync(string configJson, CancellationToken ct = default);

    /// <summary>
    /// The only discovery call that also takes the target type.
    /// </summary>
    Task<WindowsTargetDiscovery.RdsDiscoveryResult> DiscoverRdsAsync(
        DeploymentTargetType type, string configJson, CancellationToken ct = default);

    Task<SplunkDiscoverySummary> DiscoverSplunkAsync(string configJson, CancellationToken ct = default);
}
