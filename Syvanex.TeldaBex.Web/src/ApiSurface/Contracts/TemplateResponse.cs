/*
 * Holds one certificate template as a read-only set of values that the web API returns.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

/// <summary>
/// As a positional record, its equality compares the two list members by reference, not by their
/// items, and ValidationAdDomainId is the only member that may be null.
/// </summary>
public sealed record TemplateResponse(
    Guid Id,
    string Name,
    string Description,
    int ValidityDays,
    string KeyAlgorithm,
    int MinimumKeySizeBits,
    string KeyUsage,
    IReadOnlyList<string> ExtendedKeyUsageOids,
    IReadOnlyList<string> AllowedSanTypes,
    string SubjectMapping,
    string SubjectMappingSourceField,
    string SubjectMappingExpression,
    bool AutoEnrollEnabled,
    bool RequiresApproval,
    int RenewalThresholdDays,
    int ValidityWarningThresholdDays,
    Guid? ValidationAdDomainId,
    bool AvailableSelfService,
    string SelfServiceSubjectMode,
    bool IsBuiltIn,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);
