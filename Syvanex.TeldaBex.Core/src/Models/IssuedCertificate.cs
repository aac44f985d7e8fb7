/*
 * Records one certificate the platform signed, linking it to its CA, optional template and
 * optional device. It holds the PEM, validity, key details, requester identity,
 * directory-provisioning state and revocation fields. Revocation history, deployment targets and
 * deployment runs hang off it as collections. RenewedFromSerial chains a renewal to its
 * predecessor by serial value rather than by identifier.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Record of a certificate signed by the CA. Tracks lifecycle, use case context,
/// and revocation state. The private key is never stored here.
/// </summary>
public sealed class IssuedCertificate
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// The CA link is a non-nullable Guid while the template link is nullable, so every row names a
    /// CA but may have no template. An unset CertificateAuthorityId stays Guid.Empty.
    /// </summary>
    public Guid CertificateAuthorityId { get; set; }
    public CertificateAuthority? CertificateAuthority { get; set; }
    public Guid? TemplateId { get; set; }
    public CertificateTemplate? Template { get; set; }
    public required string SerialNumber { get; set; }
    public required string Thumbprint { get; set; }
    public required string SubjectDn { get; set; }
    public required string CertificatePem { get; set; }
    public List<SubjectAlternativeName> SubjectAlternativeNames { get; set; } = [];
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    /// <summary>
    /// No initializer, so a new row takes the enum's zero value until the issuing code sets a
    /// status; IssuedVia below behaves the same way.
    /// </summary>
    public CertificateStatus Status { get; set; }
    /// <summary>
    /// Init-only and stamped at construction, so it records when the object was built, which is
    /// separate from NotBefore.
    /// </summary>
    public DateTime IssuedAt { get; init; } = DateTime.UtcNow;
    public EnrollmentProtocol IssuedVia { get; set; }
    public KeyAlgorithm KeyAlgorithm { get; set; }
    public int KeySizeBits { get; set; }
    public Guid? DeviceId { get; set; }
    public Device? Device { get; set; }
    /// <summary>
    /// Requester identity as plain strings, both nullable, so an issuance without a user or machine
    /// name can leave them empty.
    /// </summary>
    public string? UserPrincipalName { get; set; }
    public string? MachineFqdn { get; set; }
    /// <summary>
    /// DN of the AD object (computer or user) provisioned to carry this certificate after
    /// enrollment. Null until the AD score-write step has run for this row; the
    /// nightly revocation reconciler sets <see cref="AdProvisionedObjectDisabled"/> when the
    /// object goes away.
    /// </summary>
    public string? AdProvisionedObjectDn { get; set; }
    /// <summary>
    /// Identity of the <see cref="ValidationAdDomain"/> the object was provisioned in.
    /// Null when the row was issued before this field existed or when the configured domain is a stub.
    /// </summary>
    public Guid? AdProvisionedDomainId { get; set; }
    /// <summary>
    /// True when the reconciler observed the provisioned object missing from AD. Drives a
    /// hook event and an admin notification; the cert is still usable until revoked.
    /// </summary>
    public bool AdProvisionedObjectDisabled { get; set; }
    /// <summary>
    /// Post-commit CSR auto-approval records the Security Identifier that won the sAMAccountName
    /// binding-precedence lookup at run-level validation. Null when no SID claim was made
    /// (UPN-fallback, SAN-match, or stub auth). Mirrored as the <c>oid=net_sid</c> SAN attribute.
    /// </summary>
    public string? AdSecurityIdentifier { get; set; }
    public Guid? ScepEndpointId { get; set; }
    /// <summary>
    /// Free-form JSON carried from enrollment; this class does not fix its shape.
    /// </summary>
    public string? EnrollmentMetadataJson { get; set; }
    /// <summary>
    /// These fields are single-valued, so they describe one revocation. RevocationHistory can hold
    /// several records, for instance a suspension and its later lift.
    /// </summary>
    public DateTime? RevokedAt { get; set; }
    public RevocationReason? RevocationReason { get; set; }
    public string? RevocationComment { get; set; }
    public ICollection<RevocationRecord> RevocationHistory { get; init; } = [];
    public ICollection<DeploymentTarget> DeploymentTargets { get; init; } = [];
    public ICollection<DeploymentRun> DeploymentRuns { get; init; } = [];
    /// <summary>Serial number of the certificate this one replaces, if this is a renewal.</summary>
    public string? RenewedFromSerial { get; set; }
    /// <summary>
    /// Server-generated PKCS#12 bundle for an SCEP-style enrollment where the device
    /// did not generate its own key. DPAPI-encrypted at rest via
    /// <see cref="Syvanex.TeldaBex.Core.Services.ICredentialProtector"/>. The plaintext
    /// private key is held here only until the requester fetches it via the download
    /// endpoint, after which a sweep clears the row.
    /// </summary>
    public string? EncryptedPfxBase64 { get; set; }
}
