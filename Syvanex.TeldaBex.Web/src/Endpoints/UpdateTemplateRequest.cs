/*
 * Describes a partial update to an issuance template; every member is nullable, so a request can
 * leave out any setting it does not change.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// The last two members default to null, so positional construction may omit them.
/// </summary>
internal sealed record UpdateTemplateRequest(
    string? Name,
    string? Description,
    int? ValidityDays,
    string? KeyAlgorithm,
    int? MinimumKeySizeBits,
    string? KeyUsage,
    List<string>? ExtendedKeyUsageOids,
    List<string>? AllowedSanTypes,
    string? SubjectMapping,
    string? SubjectMappingSourceField,
    string? SubjectMappingExpression,
    bool? AutoEnrollEnabled,
    int? ValidityWarningThresholdDays,
    bool? RequiresApproval,
    int? RenewalThresholdDays,
    bool? IsActive,
    bool? AvailableSelfService,
    string? SelfServiceSubjectMode,
    Guid? IssuingCaId = null,
    Guid? ValidationAdDomainId = null);
