/*
 * Supplies the two counts reported as license usage; for example, 40 active plus 5 suspended
 * certificates counts as 45.
 */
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
}
