/*
 * Counts the items that license limits apply to by delegating to three repositories. Internal and
 * public certificate counts are added into one figure, and the deployment target count is passed
 * straight through.
 */
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Licensing;

public sealed class LicenseUsageService : ILicenseUsageService
{
    private readonly ICertificateRepository _internalCerts;
    private readonly IPublicCertificateRepository _publicCerts;
    private readonly IDeploymentTargetRepository _targets;

    public LicenseUsageService(
        ICertificateRepository internalCerts,
        IPublicCertificateRepository publicCerts,
        IDeploymentTargetRepository targets)
    {
        _internalCerts = internalCerts;
        _publicCerts = publicCerts;
        _targets = targets;
    }

    public async Task<int> CountLicensedCertificatesAsync(CancellationToken ct = default)
    {
        // The two counts are awaited one after the other rather than in parallel, both using the
        // same token.
        var internalCount = await _internalCerts.CountLicensedActiveAsync(ct);
        var publicCount = await _publicCerts.CountActivePublicCertificatesAsync(ct);
        return internalCount + publicCount;
    }

    public Task<int> CountLicensedDeploymentTargetsAsync(CancellationToken ct = default)
        => _targets.CountLicensedAsync(ct);

    public bool Allows(LicenseUsageBucket bucket, int existing, LicenseConstraints constraints, out string? upsell)
    {
        // The comparison is >=, so the cap itself is refused: with 3 allowed and 3 existing, a
        // fourth target is refused.
        if (existing >= constraints.MaxDeploymentTargets)
        {
            upsell = $"This installation allows {constraints.MaxDeploymentTargets} deployment targets " +
                     $"({constraints.Tier} edition). Upgrade your license or remove unused targets to continue.";
            return false;
        }
        upsell = null;
        return true;
    }
}
