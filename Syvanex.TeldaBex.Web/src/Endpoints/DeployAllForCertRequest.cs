namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for deploying all enabled targets for a certificate.
/// </summary>
/// <param name="CertId">Certificate identifier.</param>
/// <param name="Source">Source identifier for deployment logging.</param>
internal sealed record DeployAllForCertRequest(
    Guid CertId,
    string Source);
