/*
 * Defines one named certificate the server enrolls for itself. A template and optional CA override
 * choose how it is issued, and CommonName and the SAN JSON shape the request. Two pointers track
 * the latest enrollment request and the currently issued certificate. Renewal re-points both
 * rather than editing the old rows, so earlier requests and certificates stay as they were.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// An internal certificate definition: a named, server-enrolled certificate from a
/// <see cref="CertificateTemplate"/>. The <see cref="IssuedCertificateId"/> is the
/// CURRENT minted row; renewal mints a new row and re-points it, while
/// <see cref="LatestEnrollmentRequestId"/> is the carrier the renewal/deploy pipeline replays.
/// </summary>
public sealed class PrivateCertificate
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Unique operator-facing name.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// The complete issuance definition — algorithm, key size, validity, KU/EKU/SANs,
    /// subject-mapping mode, issuing CA, adProvisioning. The template constructor is the
    /// only constructor over this.
    /// </summary>
    public Guid TemplateId { get; set; }
    /// <summary>
    /// TemplateId is a non-nullable Guid, so a definition always names a template, even if only
    /// Guid.Empty when unset.
    /// </summary>
    public CertificateTemplate? Template { get; set; }

    /// <summary>Per-definition issuing-CA override. Null defers to the template's CA.</summary>
    public Guid? OverrideCaId { get; set; }
    public CertificateAuthority? OverrideCa { get; set; }

    /// <summary>Built CSR's subject Common Name.</summary>
    public required string CommonName { get; set; }

    /// <summary>Additional SubjectAlternativeName available to the CSR builder.</summary>
    public string? SubjectAlternativeNamesJson { get; set; }

    /// <summary>
    /// The carrier the optimizer/enqueue pipeline replays. Updated when renewal creates the next
    /// request.
    /// </summary>
    public Guid? LatestEnrollmentRequestId { get; set; }
    /// <summary>
    /// Both pointers are nullable, so a freshly created definition has neither a request nor a
    /// certificate until its first enrollment.
    /// </summary>
    public EnrollmentRequest? LatestEnrollmentRequest { get; set; }

    /// <summary>
    /// The current issued certificate. Updated after each successful enrollment. Inventory
    /// display/cross-link only — never the per-run deployment contract (that is the frozen
    /// <see cref="DeploymentRun.CertificateThumbprint"/>).
    /// </summary>
    public Guid? IssuedCertificateId { get; set; }
    public IssuedCertificate? IssuedCertificate { get; set; }

    /// <summary>Whether expiry is handled by the optimizer and this definition's enrolment template.</summary>
    public bool AutoRenew { get; set; } = true;

    /// <summary>
    /// CreatedBy is optional free text. UpdatedAt starts equal to CreatedAt within a few ticks and
    /// is the only timestamp that can change.
    /// </summary>
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
