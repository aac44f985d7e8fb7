namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

/// <summary>
/// Request body for updating an existing certificate template.
/// All fields are optional — only provided fields are updated.
/// </summary>
/// <param name="Description">Updated description.</param>
/// <param name="ValidityDays">Updated validity period in days.</param>
/// <param name="KeyAlgorithm">Updated key algorithm.</param>
/// <param name="MinimumKeySizeBits">Updated minimum key size in bits.</param>
/// <param name="KeyUsage">Updated Key Usage flags.</param>
/// <param name="ExtendedKeyUsageOids">Updated list of Extended Key Usage OIDs.</param>
/// <param name="AllowedSanTypes">Updated list of allowed SAN types.</param>
/// <param name="SubjectMapping">Updated subject mapping mode (Manual or MapFrom).</param>
/// <param name="SubjectMappingSourceField">Updated source field for MapFrom mode.</param>
/// <param name="SubjectMappingExpression">Updated CN template expression for MapFrom mode, or null to clear.</param>
/// <param name="AutoEnrollEnabled">Updated auto-enrollment toggle.</param>
/// <param name="RequiresApproval">Updated approval requirement.</param>
/// <param name="RenewalThresholdDays">Days before expiry to trigger renewal detection.</param>
/// <param name="ValidityWarningThresholdDays">Days before expiry to raise an expiry warning (applied when present).</param>
/// <param name="IsActive">Updated active state.</param>
/// <param name="ValidationAdDomainId">UUID of the AD domain subjects must resolve against at
/// issuance, or null to leave the template unvalidated.</param>
/// <param name="AvailableSelfService">When true, non-admin users may request this template
/// through the self-service wizard.</param>
/// <param name="SelfServiceSubjectMode">How the wizard derives the certificate subject
/// (UserSpecified or DirectoryAttribute). Ignored unless AvailableSelfService is true.</param>
/// <param name="IssuingCaId">Binds the template to a specific issuing CA. Null means the
/// template can be issued by any CA.</param>
public sealed record UpdateTemplateRequest
{
    /// <summary>
    /// Gets the updated description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets the updated validity period in days.
    /// </summary>
    public int? ValidityDays { get; init; }

    /// <summary>
    /// Gets the updated key algorithm.
    /// </summary>
    public string? KeyAlgorithm { get; init; }

    /// <summary>
    /// Gets the updated minimum key size in bits.
    /// </summary>
    public int? MinimumKeySizeBits { get; init; }

    /// <summary>
    /// Gets the updated Key Usage flags.
    /// </summary>
    public string? KeyUsage { get; init; }

    /// <summary>
    /// Gets the updated list of Extended Key Usage OIDs.
    /// </summary>
    public List<string>? ExtendedKeyUsageOids { get; init; }

    /// <summary>
    /// Gets the updated list of allowed SAN type kind names.
    /// </summary>
    public List<string>? AllowedSanTypes { get; init; }

    /// <summary>
    /// Gets the updated subject mapping mode.
    /// </summary>
    public string? SubjectMapping { get; init; }

    /// <summary>
    /// Gets the updated source field for subject mapping.
    /// </summary>
    public string? SubjectMappingSourceField { get; init; }

    /// <summary>
    /// Gets the updated CN template expression for subject mapping.
    /// </summary>
    public string? SubjectMappingExpression { get; init; }

    /// <summary>
    /// Gets the updated auto-enrollment toggle.
    /// </summary>
    public bool? AutoEnrollEnabled { get; init; }

    /// <summary>
    /// Gets the updated approval requirement.
    /// </summary>
    public bool? RequiresApproval { get; init; }

    /// <summary>
    /// Gets the updated renewal threshold in days.
    /// </summary>
    public int? RenewalThresholdDays { get; init; }

    /// <summary>
    /// Gets the updated validity warning threshold in days.
    /// </summary>
    public int? ValidityWarningThresholdDays { get; init; }

    /// <summary>
    /// Gets the updated active state.
    /// </summary>
    public bool? IsActive { get; init; }

    /// <summary>
    /// Gets the UUID of the AD domain subjects must resolve against at issuance,
    /// or <c>null</c> to leave the template unvalidated.
    /// </summary>
    public Guid? ValidationAdDomainId { get; init; }

    /// <summary>
    /// Gets the updated flag that makes the template usable through the self-service wizard.
    /// </summary>
    public bool? AvailableSelfService { get; init; }

    /// <summary>
    /// Gets the updated self-service subject mode.
    /// </summary>
    public string? SelfServiceSubjectMode { get; init; }

    /// <summary>
    /// Gets the UUID of the issuing CA this template is bound to. Pass null to clear the binding.
    /// </summary>
    public Guid? IssuingCaId { get; init; }
}
