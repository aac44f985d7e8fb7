/*
 * Describes one SCEP enrollment endpoint as a stored record. It ties a URL slug to a certificate
 * template and an optional issuing CA. It also holds the challenge-mode settings and the protected
 * credentials used to authorize requests, plus the directory-provisioning options for enrolled
 * devices. Each foreign-key Guid sits beside a nullable navigation property: the Guid is the value
 * to set, and the object is present only when it is loaded with the record. Secrets are held only
 * in their protected form.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A named URL endpoint for SCEP enrollment.
/// Each endpoint is bound to a certificate template and optionally an issuing CA.
/// </summary>
public sealed class ScepEndpoint
{
    /// <summary>
    /// Assigned once at construction and init-only, so the key cannot change after the object is
    /// built.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>URL-safe identifier used in the endpoint URL path. Must be unique.</summary>
    public required string Slug { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// A non-nullable Guid, so an unset template link is Guid.Empty rather than null.
    /// </summary>
    public Guid TemplateId { get; set; }
    /// <summary>
    /// Navigation for TemplateId; it is null until loaded, so read TemplateId when only the key is
    /// needed.
    /// </summary>
    public CertificateTemplate? Template { get; set; }

    /// <summary>
    /// Specific CA to issue certs from. Null = use the CA default from the template.
    /// </summary>
    public Guid? IssuingCaId { get; set; }
    /// <summary>
    /// Null both when no CA is chosen and when the CA has not been loaded, so check IssuingCaId to
    /// tell the two apart.
    /// </summary>
    public CertificateAuthority? IssuingCa { get; set; }

    // ── SCEP-specific fields ──────────────────────────────────────────────

    /// <summary>
    /// Controls which SCEP challenge mode this endpoint uses.
    /// </summary>
    public ScepChallengeMode ChallengeMode { get; set; }

    /// <summary>
    /// Static challenge password, protected at rest.
    /// </summary>
    public string? StaticPasswordProtected { get; set; }

    /// <summary>Lifetime of generated challenge tokens, in minutes.</summary>
    public int TokenExpiryMinutes { get; set; } = 10;

    /// <summary>Number of times a generated challenge token may be used.</summary>
    public int MaxTokenUses { get; set; } = 1;

    /// <summary>
    /// Username for dynamic challenge HTTP Basic Auth.
    /// </summary>
    public string? DynamicChallengeUsername { get; set; }

    /// <summary>
    /// Password for dynamic challenge HTTP Basic Auth, protected at rest.
    /// </summary>
    public string? DynamicChallengePasswordProtected { get; set; }

    /// <summary>
    /// Selects the NDES-compatible format for dynamic challenge requests.
    /// </summary>
    public bool DynamicChallengeNdesFormat { get; set; } = true;

    /// <summary>When true, enrolments via this endpoint require ApprovalRule coverage in the CA hierarchy. Default false.</summary>
    public bool EnforceApprovalRules { get; set; } = false;

    /// <summary>
    /// How this endpoint's SCEP enrolment is provisioned to the directory.
    /// </summary>
    public ScepAdProvisioningMode AdProvisioningMode { get; set; }

    /// <summary>Directory domain for provisioning.</summary>
    public Guid? ProvisioningAdDomainId { get; set; }
    /// <summary>
    /// Navigation for ProvisioningAdDomainId; it is null whenever the domain is not loaded, even if
    /// the Id is set.
    /// </summary>
    public AdDomain? ProvisioningAdDomain { get; set; }

    /// <summary>Provisioning target OU DN (e.g. OU=Users,DC=corp,DC=example).</summary>
    public string? ProvisioningOuDn { get; set; }

    /// <summary>Optional group DN for provisioning.</summary>
    public string? ProvisioningGroupDn { get; set; }

    /// <summary>Maximum number of provisioned objects allowed. 0 = unlimited.</summary>
    public int ProvisioningMaxObjects { get; set; } = 0;

    /// <summary>Set false to disable this endpoint without deleting it.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Whether group membership is required for provisioning.</summary>
    public bool RequireGroupMembership { get; set; } = true;

    /// <summary>Whether provisioned objects are cleaned up.</summary>
    public bool CleanUpProvisionedObjects { get; set; } = true;

    /// <summary>Name prefix for provisioned objects.</summary>
    public string ProvisioningNamePrefix { get; set; } = "TELDABEX-";

    /// <summary>
    /// When true, renewing devices may obtain a new certificate without fresh provisioning.
    /// </summary>
    public bool AllowCertRenewal { get; set; } = true;

    /// <summary>
    /// Both timestamps come from the UTC clock at construction. Nothing in this class refreshes
    /// UpdatedAt, so code that edits the endpoint must set it.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
