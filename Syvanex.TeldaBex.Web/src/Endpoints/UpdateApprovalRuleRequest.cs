/*
 * Holds the fields for changing an approval rule; each is nullable, so a request may leave any of
 * them out.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record UpdateApprovalRuleRequest(
    string? Name,
    string? Description,
    bool? IsEnabled,
    int? Priority,
    string? Action,
    string? FqdnPattern,
    string? SubjectPattern,
    Guid? TemplateId,
    string? AllowedProtocol,
    string? IpCidr,
    Guid? IssuingCaId);
