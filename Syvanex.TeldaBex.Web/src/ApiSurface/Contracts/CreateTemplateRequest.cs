namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

/// <summary>
/// Request body for creating a new certificate template.
/// </summary>
/// <param name="Name">The template name.</param>
/// <param name="Description">Human-readable description of the template.</param>
/// <param name="ValidityDays">Certificate validity period in days.</param>
/// <param name="KeyAlgorithm">Key algorithm (Rsa, Ecdsa, or Ed25519).</param>
/// <param name="MinimumKeySizeBits">Minimum key size in bits.</param>
/// <param name="KeyUsage">Comma-separated Key Usage flags.</param>
/// <param name="ExtendedKeyUsageOids">List of Extended Key Usage OIDs.</param>
/// <param name="AllowedSanTypes">List of allowed SAN types (Rfc822Name, DnsName, etc.).</param>
/// <param name="SubjectMapping">Subject mapping mode (Manual or MapFrom).</param>
/// <param name="SubjectMappingSourceField">Source field for MapFrom mode (e.g., upn).</param>
/// <param name="SubjectMappingExpression">CN template expression for MapFrom mode.</param>
/// <param name="AutoEnrollEnabled">Whether auto-enrollment is enabled.</param>
/// <param name="RequiresApproval">Whether issuance requires CA approval.</param>
/// <param name="RenewalThresholdDays">Days before expiry to trigger renewal detection.</param>
/// <param name="ValidityWarningThresholdDays">Days before expiry to raise an expiry warning (0 = disabled).</param>
/// <param name="ValidationAdDomainId">UUID of the AD domain subjects must resolve against at issuance.
/// Optional — null leaves the template unvalidated.</param>
/// <param name="AvailableSelfService">When true, non-admin users may request this template
/// through the self-service wizard.</param>
/// <param name="SelfServiceSubjectMode">How the wizard derives the certificate subject
/// (UserSpecified or DirectoryAttribute). Ignored unless AvailableSelfService is true.</param>
/// <param name="IssuingCaId">Binds the template to a specific issuing CA. Null means the
/// template can be issued by any CA.</param>
public sealed record CreateTemplateRequest
{
    /// <summary>
    /// Gets the template name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the human-readable description.
    /// </summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Gets the validity period in days.
    /// </summary>
    public int ValidityDays { get; init; } = 365;

    /// <summary>
    /// Gets the key algorithm.
    /// </summary>
    public string KeyAlgorithm { get; init; } = "Rsa2048";

    /// <summary>
    /// Gets the minimum key size in bits.
    /// </summary>
    public int MinimumKeySizeBits { get; init; } = 2048;

    /// <summary>
    /// Gets the Key Usage flags.
    /// </summary>
    public string KeyUsage { get; init; } = "DigitalSignature, KeyEncipherment";

    /// <summary>
    /// Gets the list of Extended Key Usage OIDs.
    /// </summary>
    public List<string> ExtendedKeyUsageOids { get; init; } = [];

    /// <summary>
    /// Gets the list of allowed SAN type kind names.
    /// </summary>
    public List<string> AllowedSanTypes { get; init; } = [];

    /// <summary>
    /// Gets the subject mapping mode.
    /// </summary>
    public string SubjectMapping { get; init; } = "Manual";

    /// <summary>
    /// Gets the source field for subject mapping (MapFrom mode only).
    /// </summary>
    public string? SubjectMappingSourceField { get; init; } = "upn";

    /// <summary>
    /// Gets the CN template expression for subject mapping (MapFrom mode only).
    /// </summary>
    public string? SubjectMappingExpression { get; init; }

    /// <summary>
    /// Gets whether auto-enrollment is enabled.
    /// </summary>
    public bool AutoEnrollEnabled { get; init; }

    /// <summary>
    /// Gets whether issuance requires CA approval.
    /// </summary>
    public bool RequiresApproval { get; init; }

    /// <summary>
    /// Gets the renewal threshold in days.
    /// </summary>
    public int RenewalThresholdDays { get; init; } = 30;

    /// <summary>
    /// Gets the validity warning threshold in days.
    /// </summary>
    public int ValidityWarningThresholdDays { get; init; }

    /// <summary>
    /// Gets the optional UUID of the AD domain subjects must resolve against at issuance.
    /// </summary>
    public Guid? ValidationAdDomainId { get; init; }

    /// <summary>
    /// Gets whether the template is offered to non-admin users through the self-service wizard.
    /// </summary>
    public bool AvailableSelfService { get; init; }

    /// <summary>
    /// Gets the self-service subject mode. One of: UserSpecified, DirectoryAttribute.
    /// </summary>
    public string SelfServiceSubjectMode { get; init; } = "UserSpecified";

    /// <summary>
    /// Gets the UUID of the issuing CA this template is bound to. Null means unbound.
    /// </summary>
    public Guid? IssuingCaId { get; init; }
}
