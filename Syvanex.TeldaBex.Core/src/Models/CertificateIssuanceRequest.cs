/*
 * Carries one certificate signing request and the options that shape the issued certificate:
 * template, validity override, subject and extra names, metadata, chosen issuing authority and
 * directory identity fields. Only the CSR text and template id are required; every other field is
 * optional or has a default.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Models;

public sealed class CertificateIssuanceRequest
{
    public required string CsrPem { get; init; }
    public required Guid TemplateId { get; init; }
    public int? ValidityDaysOverride { get; init; }
    public Guid? DeviceId { get; init; }
    public EnrollmentProtocol Protocol { get; init; }
    public string? SubjectDnOverride { get; init; }
    /// <summary>
    /// Both collections start empty rather than null, so callers may add to them or enumerate them
    /// without a null check.
    /// </summary>
    public List<SubjectAlternativeName> AdditionalSans { get; init; } = [];
    public Dictionary<string, string> Metadata { get; init; } = [];

    /// <summary>
    /// Optional intermediate CA id. When set, the cert is issued by this
    /// intermediate; otherwise it's issued by the root CA. Intermediate must be
    /// <c>Active</c> or this call returns <c>ca_not_issuing</c>. Use
    /// <c>POST /api/v1/cas</c> first to create one.
    /// </summary>
    public Guid? IssuingCaId { get; init; }

    /// <summary>
    /// When <c>true</c>, <see cref="IssuingCaId"/> may name an
    /// <see cref="CertificateAuthorityRole.AgentIdentity"/> CA instead of an
    /// intermediate. Set this only on the distinct dynamic-enrollment and
    /// profile-name-sync sign paths.
    /// </summary>
    public bool AllowAgentIdentityCa { get; init; }
    public string? AdSecurityIdentifier { get; init; }
    public string? AdUserPrincipalName { get; init; }

    /// <summary>
    /// When <c>true</c>, the service copies the requested CSR subject without
    /// applying template RDN/SID/BMP substitution. This is used for immutable
    /// walk-away identity certificates after their lifecycle state changes to
    /// Active; per-cert overrides in <see cref="SubjectDnOverride"/> are
    /// still respected.
    /// </summary>
    public bool PreserveRequestedSubject { get; init; }
    public bool NamesFromDirectory { get; init; }
    public string? DirectoryDnsHostName { get; init; }
}
