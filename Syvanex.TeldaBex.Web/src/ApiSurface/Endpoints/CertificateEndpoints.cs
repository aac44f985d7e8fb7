/*
 * Maps four read routes for issued certificates, all behind the teldabex:read policy. Each handler
 * gets its repository from dependency injection and finds certificates either by serial or by a
 * filter. The list returns summary responses and the single-certificate route adds the PEM, while
 * the PEM and chain routes return plain text. A serial with no matching certificate gives a 404
 * with no body.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.ApiSurface.Contracts;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// Certificate query endpoints under /api/v1/certificates: list issued certificates, read one,
/// and download its PEM or chain.
/// </summary>
public static class CertificateEndpoints
{
    public static IEndpointRouteBuilder MapCertificateEndpoints(this IEndpointRouteBuilder app)
    {
        var group = app.MapGroup("/api/v1/certificates").WithTags("Certificates");

        group.MapGet("/", ListAsync).RequireAuthorization("teldabex:read").WithName("ListCertificates");
        group.MapGet("/{serial}", GetAsync).RequireAuthorization("teldabex:read").WithName("GetCertificate");
        group.MapGet("/{serial}/pem", GetPemAsync).RequireAuthorization("teldabex:read").WithName("GetCertificatePem");
        group.MapGet("/{serial}/chain", GetChainAsync).RequireAuthorization("teldabex:read").WithName("GetCertificateChain");

        return app;
    }

    /// <summary>
    /// status, deviceId and upn bind from the query string. A malformed deviceId is rejected with
    /// 400 before the handler runs.
    /// </summary>
    private static async Task<IResult> ListAsync(
        ICertificateRepository repo,
        string? status,
        Guid? deviceId,
        string? upn,
        CancellationToken ct)
    {
        IReadOnlyList<IssuedCertificate> certs;
        // Only one filter applies, checked in the order device, UPN, status. For example,
        // ?deviceId=X&status=Y returns every certificate for X whatever its status. A blank or
        // whitespace upn or status counts as absent.
        if (deviceId is not null)
            certs = await repo.GetByDeviceIdAsync(deviceId.Value, ct);
        else if (!string.IsNullOrWhiteSpace(upn))
            certs = await repo.GetByUpnAsync(upn, ct);
        else if (!string.IsNullOrWhiteSpace(status))
        {
            // Matching ignores case. An unknown value throws ArgumentException, which the
            // exception handler turns into a 400 that lists the valid names.
            if (!Enum.TryParse<CertificateStatus>(status, ignoreCase: true, out var parsed))
                throw new ArgumentException(
                    $"Unknown status '{status}'. Expected one of: {string.Join(", ", Enum.GetNames<CertificateStatus>())}");
            certs = await repo.GetByStatusAsync(parsed, ct);
        }
        else
            certs = await repo.GetAllAsync(ct);

        return Results.Ok(certs.Select(c => c.ToResponse()).ToList());
    }

    private static async Task<IResult> GetAsync(string serial, ICertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetBySerialAsync(serial, ct);
        return cert is null
            ? Results.NotFound()
            : Results.Ok(new CertificateDetailResponse(cert.ToResponse(), cert.CertificatePem));
    }

    private static async Task<IResult> GetPemAsync(string serial, ICertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetBySerialAsync(serial, ct);
        return cert is null
            ? Results.NotFound()
            : Results.Text(cert.CertificatePem, "application/x-pem-file");
    }

    private static async Task<IResult> GetChainAsync(string serial, ICertificateRepository repo, ICaEngine engine, CancellationToken ct)
    {
        var cert = await repo.GetBySerialAsync(serial, ct);
        if (cert is null) return Results.NotFound();

        // The CA engine builds the chain from the leaf PEM; anything it throws goes to the
        // exception handler.
        var chainPem = engine.BuildChainPem(cert.CertificatePem);
        return Results.Text(chainPem, "application/x-pem-file");
    }
}
