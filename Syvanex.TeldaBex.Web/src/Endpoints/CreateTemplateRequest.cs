using System.Security.Claims;

namespace Syvanex.TeldaBex.Web.Endpoints;

// Wire DTO for template create; carries the operator's input shape.
internal sealed record CreateTemplateRequest(
    string Name,
    string? Description,
    int ValidityDays,
    string? KeyAlgorithm,
    int MinimumKeySizeBits,
    string? KeyUsage,
    List<string> ExtendedKeyUsageOids,
    List<string> AllowedSanTypes,
    bool RequiresApproval,
    bool AutoEnrollEnabled,
    int RenewalThresholdDays,
    int ValidityWarningThresholdDays,
    string? SubjectMapping,
    string? SubjectMappingSourceField,
    string? SubjectMappingExpression,
    bool AvailableSelfService,
    string? SelfServiceSubjectMode,
    Guid? IssuingCaId = null,
    Guid? ValidationAdDomainId = null);
