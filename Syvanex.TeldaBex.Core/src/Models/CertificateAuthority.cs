/*
 * Models one certificate authority within a hierarchy: ParentCaId and ParentCa point to the signer
 * above, SubordinateCas lists the CAs below, and IssuedCertificates gathers what it signed.
 * Alongside its own certificate and identity, it keeps a reference to its signing key rather than
 * the key itself. It also holds relative publication paths and separate counters and validity
 * windows for full and delta revocation lists.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A Certificate Authority in the trust chain — either a self-signed Root CA
/// or an Intermediate CA signed by its parent.
/// </summary>
public sealed class CertificateAuthority
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public CaType CaType { get; set; }
    /// <summary>
    /// Null for a root. Setting it does not touch ParentCa, which is an independent navigation
    /// property.
    /// </summary>
    public Guid? ParentCaId { get; set; }
    public CertificateAuthority? ParentCa { get; set; }
    public ICollection<CertificateAuthority> SubordinateCas { get; init; } = new List<CertificateAuthority>();

    public required string SubjectDn { get; set; }
    public required string CertificatePem { get; set; }
    /// <summary>
    /// Points at key material under KeyStorageProvider; no field of this class holds the key
    /// itself.
    /// </summary>
    public required string KeyReference { get; set; }
    public KeyStorageProvider KeyStorageProvider { get; set; }
    public KeyAlgorithm KeyAlgorithm { get; set; } = KeyAlgorithm.Rsa4096;

    public required string BaseUrl { get; set; }
    /// <summary>
    /// Relative paths held apart from BaseUrl. CAs that keep the defaults share identical paths, so
    /// only BaseUrl tells their endpoints apart.
    /// </summary>
    public string CrlPath { get; set; } = "/crl/ca.crl";
    /// <summary>URL path for the Delta CRL (RFC 5280 §5.2.4). Defaults to /crl/ca-delta.crl.</summary>
    public string DeltaCrlPath { get; set; } = "/crl/ca-delta.crl";
    public string OcspPath { get; set; } = "/ocsp";

    public required string SerialNumber { get; set; }
    public required string Thumbprint { get; set; }
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Both counters start at 1 and nothing in this class advances them, so the code that publishes
    /// each list must increment its own counter.
    /// </summary>
    public long CrlNumber { get; set; } = 1;
    /// <summary>Number of the last delta CRL issued; full and delta CRLs share one sequence (RFC 5280 §5.2.3).</summary>
    public long DeltaCrlNumber { get; set; } = 1;
    /// <summary>
    /// With the defaults, a full list covers 24 hours and a delta 1 hour, so about 24 deltas fit
    /// inside one full-list period.
    /// </summary>
    public int CrlValidityHours { get; set; } = 24;
    public int DeltaCrlValidityHours { get; set; } = 1;
    /// <summary>UTC timestamp when the most recent base CRL was successfully generated.</summary>
    public DateTime? LastCrlGeneratedAt { get; set; }
    /// <summary>UTC timestamp when the most recent Delta CRL was successfully generated.</summary>
    public DateTime? LastDeltaCrlGeneratedAt { get; set; }
    public string? OcspSigningCertPem { get; set; }
    public string? OcspSigningKeyReference { get; set; }
    public string? ScepRaCertPem { get; set; }
    public string? ScepRaKeyReference { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Marks this CA as the system-default CA.
    /// </summary>
    public bool IsSystemDefault { get; set; }
    /// <summary>
    /// Marks an issuing CA as the platform-managed agent identity signer.
    /// At most one non-retired CA has this flag at a time; retiring the current holder
    /// <b>sets</b> <see cref="AgentIdentityCaRetiredAt"/> and moves this flag to a successor
    /// so in-flight enrollments are not interrupted.
    /// </summary>
    public bool IsAgentIdentityCa { get; set; }
    /// <summary>
    /// End of issuance eligibility for this CA as an agent-identity signer. Once set, the CA
    /// can no longer be selected as the enrollment target; already-issued agent certs signed
    /// by this CA stay trusted until their own expiry (clients keep the old CA in their trust
    /// set during the overlap window). Null while the CA is in scope.
    /// </summary>
    public DateTime? AgentIdentityCaRetiredAt { get; set; }
    public ICollection<IssuedCertificate> IssuedCertificates { get; init; } = [];
}
