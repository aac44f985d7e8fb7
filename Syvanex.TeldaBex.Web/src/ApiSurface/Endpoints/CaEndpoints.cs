/*
 * Exposes one read-only route that returns the active CA, or a 404 problem response when the
 * repository reports none.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Web.ApiSurface.Contracts;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// Read-only CA endpoint under /api/v1/ca.
/// </summary>
public static class CaEndpoints
{
    public static IEndpointRouteBuilder MapCaEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGroup("/api/v1/ca").WithTags("Ca")
            .MapGet("/", GetCaAsync).RequireAuthorization("teldabex:read").WithName("GetCa");

        return app;
    }

    private static async Task<IResult> GetCaAsync(ICaRepository repo, CancellationToken ct)
    {
        var ca = await repo.GetActiveAsync(ct);
        // A null result from GetActiveAsync means no CA exists yet. It is answered with a problem
        // body rather than an empty 404, so clients get setup guidance.
        return ca is null
            ? Results.Problem("The CA has not been initialised yet. Use the Syvanex TeldaBex portal to create a root CA.", statusCode: 404, title: "No CA initialised")
            : Results.Ok(ContractMappers.ToResponse(ca));
    }
}
