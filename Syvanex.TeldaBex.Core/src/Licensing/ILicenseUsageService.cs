/*
 * Supplies the two counts reported as license usage; for example, 40 active plus 5 suspended
 * certificates counts as 45.
 */
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Licensing;

/// <summary>
/// The live counts reported as usage metrics by the licensing paths.
/// </summary>
public interface ILicenseUsageService
{
    /// <summary>
    /// ActiveCertificates + SuspendedCertificates — suspended certs still occupy a license
    /// slot.
    /// </summary>
    Task<int> CountLicensedCertificatesAsync(CancellationToken ct = default);
    Task<int> CountLicensedDeploymentTargetsAsync(CancellationToken ct = default);

    /// <summary>
    /// True when one more item fits in the bucket's cap given <paramref name="existing"/> items;
    /// otherwise false with the upgrade message to show.
    /// </summary>
    bool Allows(LicenseUsageBucket bucket, int existing, LicenseConstraints constraints, out string? upsell);
}

/// <summary>
/// What a licence cap is counted over. The FortiGate and FortiAnalyzer buckets count the firewall
/// family; the licence carries one deployment-target cap for every bucket.
/// </summary>
public enum LicenseUsageBucket
{
    DeploymentTargetsTotal,
    DeploymentTargetsFortiGate,
    DeploymentTargetsFortiAnalyzer
}
