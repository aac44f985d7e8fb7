/*
 * Serves read-only certificate template lookups: a list and a fetch by id, each behind the
 * "teldabex:read" authorization policy. Both handlers read from ITemplateRepository, drop any
 * template that BuiltInTemplates.IsInternal flags, and map the rest with ToResponse.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Web.ApiSurface.Contracts;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// Thin HTTP API over <see cref="ITemplateRepository"/>.
/// </summary>
public static class TemplateEndpoints
{
    /// <summary>Registers template HTTP endpoints under the <c>/api/v1/templates</c> route group.</summary>
    public static IEndpointRouteBuilder MapTemplateEndpoints(this IEndpointRouteBuilder app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/v1/templates").WithTags("Templates");
        group.MapGet("/",      ListAsync).WithName("ListTemplates").RequireAuthorization("teldabex:read");
        // The guid route constraint means a non-GUID id never reaches GetAsync; routing answers it
        // instead.
        group.MapGet("/{id:guid}", GetAsync).WithName("GetTemplate").RequireAuthorization("teldabex:read");
        return app;
    }

    // ---- Handlers ----

    private static async Task<IResult> ListAsync(
        ITemplateRepository repo,
        bool? activeOnly,
        CancellationToken ct)
    {
        // Internally-managed templates are filtered from the public listing.
        IReadOnlyList<Core.Models.CertificateTemplate> templates = activeOnly == true
            ? await repo.GetActiveAsync(ct)
            : await repo.GetAllAsync(ct);

        // An absent or false activeOnly returns every template from GetAllAsync; internal ones are
        // removed after the fetch in both cases.
        return Results.Ok(templates
            .Where(t => !BuiltInTemplates.IsInternal(t.Id))
            .Select(t => t.ToResponse())
            .ToList());
    }

    private static async Task<IResult> GetAsync(
        Guid id,
        ITemplateRepository repo,
        CancellationToken ct)
    {
        Core.Models.CertificateTemplate? t = await repo.GetByIdAsync(id, ct);
        // An internal template gets the same 404 as an unknown id, so callers cannot tell the two
        // apart.
        return t is null || BuiltInTemplates.IsInternal(t.Id) ? Results.NotFound() : Results.Ok(t.ToResponse());
    }
}
