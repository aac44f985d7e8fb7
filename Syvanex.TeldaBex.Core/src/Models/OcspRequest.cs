namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A parsed OCSP certificate status request (RFC 6960 §4.1.1).
/// </summary>
public sealed class OcspRequest
{
    /// <summary>Serial number of the certificate being queried (hex string).</summary>
    public required string SerialNumber { get; init; }
    /// <summary>SHA-256 hash of the issuer's distinguished name bytes.</summary>
    public required byte[] IssuerNameHash { get; init; }
    /// <summary>SHA-256 hash of the issuer's public key bytes.</summary>
    public required byte[] IssuerKeyHash { get; init; }
    /// <summary>Hash algorithm OID (currently SHA-256: "2.16.840.1.101.3.4.2.1").</summary>
    public required string HashAlgorithmOid { get; init; }
}
