/*
 * Stores one EST enrollment endpoint, linking a unique URL slug to a certificate template and an
 * optional issuing CA, with switches for approval-rule enforcement and for enabling the endpoint.
 * Unlike the SCEP endpoint, it holds no challenge or provisioning settings.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A named URL endpoint for EST enrollment.
/// Each endpoint is bound to a certificate template and optionally an issuing CA.
/// </summary>
public sealed class EstEndpoint
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>URL-safe identifier used in the endpoint URL path. Must be unique.</summary>
    public required string Slug { get; set; }
    public required string Name { get; set; }
    public string? Description { get; set; }

    public Guid TemplateId { get; set; }
    /// <summary>
    /// Null unless loaded; TemplateId is the value that must be set.
    /// </summary>
    public CertificateTemplate? Template { get; set; }

    /// <summary>
    /// Specific CA to issue certs from. Null = use the CA default from the template.
    /// </summary>
    public Guid? IssuingCaId { get; set; }
    public CertificateAuthority? IssuingCa { get; set; }

    /// <summary>When true, enrolments via this endpoint require ApprovalRule coverage in the CA hierarchy.</summary>
    public bool EnforceApprovalRules { get; set; } = false;

    /// <summary>Set false to disable this endpoint without deleting it.</summary>
    public bool IsEnabled { get; set; } = true;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Set only at construction, so code that edits the endpoint must update it.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
