/*
 * Tracking record for one private certificate: identity fields read from the certificate, key and
 * chain material, and the state of optional auto-renewal.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A private (internal CA / AD CS, or locally-generated self-signed), non-ACME
/// cert tracked in TeldaBex for expiry visibility and optional renewal.
/// </summary>
public class PrivateCertificate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string CommonName { get; set; } = "";

    /// <summary>Newline-separated DNS SANs.</summary>
    public string SubjectAlternativeNames { get; set; } = "";
    /// <summary>
    /// Not nullable, so every tracked private certificate carries an expiry, unlike
    /// PublicCertificate.ExpiryUtc.
    /// </summary>
    public DateTime ExpiryUtc { get; set; }
    public string ThumbprintSha256 { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string IssuingCa { get; set; } = "";
    public string SubjectDistinguishedName { get; set; } = "";

    /// <summary>The private key, protected at rest.</summary>
    public string? EncryptedPrivateKey { get; set; }
    /// <summary>The cert's PEM half — stored UNENCRYPTED (it's public, not secret).</summary>
    public string? CertificatePem { get; set; }

    /// <summary>PEM-encoded CA chain, optional.</summary>
    public string? CaPems { get; set; }
    public int ChainedValidDays { get; set; }
    public KeyAlgorithm? ChainedAlgorithm { get; set; }

    /// <summary>Opted-in by the admin for automated renewal. NEVER on by default.</summary>
    public bool AutoRenew { get; set; }
    /// <summary>
    /// Outcome of the last check and renewal attempt; LastRenewalExitCode stays null until an
    /// attempt records one.
    /// </summary>
    public DateTime? LastCheckedAt { get; set; }
    public int? LastRenewalExitCode { get; set; }
    public string? LastRenewalMessage { get; set; }

    /// <summary>
    /// Defaults to Active, so a newly tracked certificate shows as active before any check runs.
    /// </summary>
    public CertificateStatus Status { get; set; } = CertificateStatus.Active;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
