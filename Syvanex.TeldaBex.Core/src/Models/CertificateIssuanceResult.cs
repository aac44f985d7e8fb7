/*
 * Bundles what a signing operation hands back: the stored certificate record plus its chain PEM,
 * thumbprint and serial, all required at construction. ExpiresAt is optional and reads as
 * DateTime.MinValue when left unset.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Result of a certificate issuance operation containing the signed certificate
/// and associated metadata needed for storage and deployment.
/// </summary>
public sealed class CertificateIssuanceResult
{
    public required IssuedCertificate Certificate { get; init; }
    public required string ChainPem { get; init; }
    public required string Thumbprint { get; init; }
    public required string SerialNumber { get; init; }
    public DateTime ExpiresAt { get; init; }
}
