/*
 * Immutable, init-only records carrying the create and update bodies for EST enrollment endpoints.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record CreateEstEndpointRequest
{
    /// <summary>
    /// Starts as empty text, so an omitted slug binds as that rather than null.
    /// </summary>
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public Guid TemplateId { get; init; }
    public Guid? IssuingCaId { get; init; }
    /// <summary>
    /// Omitted flags stay true, so a new endpoint is enabled and enforces approval rules.
    /// </summary>
    public bool EnforceApprovalRules { get; init; } = true;
    public bool IsEnabled { get; init; } = true;
}

internal sealed record UpdateEstEndpointRequest
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public Guid? TemplateId { get; init; }
    public Guid? IssuingCaId { get; init; }
    public bool? EnforceApprovalRules { get; init; }
    public bool? IsEnabled { get; init; }
}
