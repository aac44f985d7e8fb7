/*
 * Maps a route group that lists, fetches, creates, renews and deletes private certificates through
 * the injected PrivateCertificateService. Create and renew write through the service and then read
 * the record back by id, so their responses come from a fresh read. Every response body is built
 * by MapSummary or MapDetail. Both call DeriveStatus, which prefers the issued certificate's
 * status and falls back to the latest enrollment request. InvalidOperationException from the
 * service becomes a 400, or a 409 on delete.
 */
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Private Certificates endpoints.
/// </summary>
public static class BffPrivateCertEndpoints
{
    /// <summary>
    /// Handlers take the service, repository, HttpContext and CancellationToken as parameters that
    /// minimal APIs resolve per request.
    /// </summary>
    public static void MapPrivateCertEndpoints(this WebApplication app)
    {
        // The route prefix and the "teldabex:console" policy apply to every endpoint added to this
        // group, so any new route added here inherits the policy.
        var group = app.MapGroup("/bff/private-certs")
            .RequireAuthorization("teldabex:console");

        group.MapGet("", async (Core.Services.PrivateCertificateService svc, CancellationToken ct) =>
        {
            var all = await svc.GetAllAsync(ct);
            // Select is deferred, so each row is mapped only when the response is serialized.
            return Results.Ok(all.Select(MapSummary));
        });

        // The guid route constraint means a non-GUID id matches no route, and routing returns 404
        // without entering the handler.
        group.MapGet("/{id:guid}", async (Guid id, Core.Services.PrivateCertificateService svc, CancellationToken ct) =>
        {
            var cert = await svc.GetByIdAsync(id, ct);
            if (cert is null)
                return Results.NotFound();

            return Results.Ok(MapDetail(cert));
        });

        group.MapPost("", async (CreatePrivateCertRequest req, Core.Services.PrivateCertificateService svc, Core.Abstractions.ITemplateRepository templates, HttpContext http, CancellationToken ct) =>
        {
            // Checks run in order and stop at the first failure, so a body missing both Name and
            // CommonName gets only the Name message.
            if (string.IsNullOrWhiteSpace(req.Name))
                return Results.BadRequest("Name is required.");
                
            if (string.IsNullOrWhiteSpace(req.CommonName))
                return Results.BadRequest("Common Name is required.");
                
            if (req.TemplateId == Guid.Empty)
                return Results.BadRequest("A template is required.");

            // AD-linked templates drive enrollment through the AD installer's signed-request
            // handoff, which the private-cert path does not do; refuse rather than orphan the request.
            var template = await templates.GetByIdAsync(req.TemplateId, ct);
            // A template id that doesn't resolve skips the AD-link check and goes on to
            // CreateAsync.
            if (template is not null)
                if (BffEndpoints.RefuseAdLinkedTemplate(template, "a Private Cert") is { } refusal) return refusal;

            // The audit name falls back to the literal 'admin' when the principal has no name.
            var adminName = http.User.Identity?.Name ?? "admin";

            try
            {
                // A null SAN list is passed as empty, and an omitted AutoRenew defaults to true.
                var created = await svc.CreateAsync(
                    req.Name,
                    req.TemplateId,
                    req.CommonName,
                    req.SubjectAlternativeNames ?? [],
                    req.OverrideCaId,
                    req.AutoRenew ?? true,
                    adminName,
                    ct);

                // The null-forgiving operator assumes the row just created is found on re-read.
                var detail = await svc.GetByIdAsync(created.Id, ct);
                return Results.Created($"/bff/private-certs/{created.Id}", MapDetail(detail!));
            }
            catch (InvalidOperationException ex)
            {
                // The service's rule violations surface as this exception type, and the message
                // goes back as a plain-string 400 body.
                return Results.BadRequest(ex.Message);
            }
        });

        group.MapPost("/{id:guid}/renew", async (Guid id, Core.Services.PrivateCertificateService svc, HttpContext http, CancellationToken ct) =>
        {
            var adminName = http.User.Identity?.Name ?? "admin";
            try
            {
                await svc.RenewAsync(id, adminName, ct);
                var updated = await svc.GetByIdAsync(id, ct);
                // A null re-read after renewal yields 404 instead of a body.
                return updated is null ? Results.NotFound() : Results.Ok(MapDetail(updated));
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(ex.Message);
            }
        });

        group.MapDelete("/{id:guid}", async (Guid id, Core.Services.PrivateCertificateService svc, CancellationToken ct) =>
        {
            try
            {
                await svc.DeleteAsync(id, ct);
                return Results.NoContent();
            }
            catch (InvalidOperationException ex)
            {
                // Delete maps the same exception type to 409 with a JSON object { message },
                // unlike the plain-string 400s above.
                return Results.Conflict(new { message = ex.Message });
            }
        });
    }

    /// <summary>
    /// isDeployable is true only when the issued certificate has non-blank encrypted PFX data; with
    /// no issued certificate the null-conditional gives null, so it is false.
    /// </summary>
    private static object MapSummary(Core.Models.PrivateCertificate c) => new
    {
        c.Id,
        c.Name,
        c.CommonName,
        templateId = c.TemplateId,
        templateName = c.Template?.Name,
        c.AutoRenew,
        c.CreatedAt,
        c.CreatedBy,
        status = DeriveStatus(c),
        notAfter = c.IssuedCertificate?.NotAfter,
        isDeployable = !string.IsNullOrWhiteSpace(c.IssuedCertificate?.EncryptedPfxBase64),
        issuedCertificateId = c.IssuedCertificateId
    };

    /// <summary>
    /// Blank SAN storage or a stored JSON null both give an empty array, while malformed JSON
    /// throws JsonException out of the handler. rejectReason is set only for a Rejected latest
    /// request, so a Pending request with a review comment still shows null.
    /// </summary>
    private static object MapDetail(Core.Models.PrivateCertificate c) => new
    {
        c.Id,
        c.Name,
        c.CommonName,
        subjectAlternativeNames = !string.IsNullOrWhiteSpace(c.SubjectAlternativeNamesJson) 
            ? JsonSerializer.Deserialize<string[]>(c.SubjectAlternativeNamesJson) ?? Array.Empty<string>()
            : Array.Empty<string>(),
        templateId = c.TemplateId,
        templateName = c.Template?.Name,
        overrideCaId = c.OverrideCaId,
        overrideCaName = c.OverrideCa?.Name,
        c.AutoRenew,
        c.CreatedAt,
        c.CreatedBy,
        c.UpdatedAt,
        status = DeriveStatus(c),
        latestEnrollmentRequestId = c.LatestEnrollmentRequestId,
        rejectReason = c.LatestEnrollmentRequest?.Status == Core.Models.EnrollmentRequestStatus.Rejected
            ? c.LatestEnrollmentRequest.ReviewComment
            : null,
        issuedCertificateId = c.IssuedCertificateId,
        serialNumber = c.IssuedCertificate?.SerialNumber,
        notBefore = c.IssuedCertificate?.NotBefore,
        notAfter = c.IssuedCertificate?.NotAfter,
        isDeployable = !string.IsNullOrWhiteSpace(c.IssuedCertificate?.EncryptedPfxBase64)
    };

    /// <summary>
    /// The issued certificate wins: with IssuedCertificate set to Issued and
    /// LatestEnrollmentRequest Rejected, the result is "Issued".
    /// </summary>
    private static string DeriveStatus(Core.Models.PrivateCertificate c)
    {
        if (c.IssuedCertificate is not null)
        {
            // Any CertificateStatus value other than these three is reported by its enum name.
            return c.IssuedCertificate.Status switch
            {
                Core.Models.CertificateStatus.Issued => "Issued",
                Core.Models.CertificateStatus.Suspended => "Suspended",
                Core.Models.CertificateStatus.Revoked => "Revoked",
                _ => c.IssuedCertificate.Status.ToString()
            };
        }

        if (c.LatestEnrollmentRequest is { } req)
        {
            // Pending is renamed PendingApproval; request states other than Pending and Rejected
            // give Unknown.
            return req.Status switch
            {
                Core.Models.EnrollmentRequestStatus.Pending => "PendingApproval",
                Core.Models.EnrollmentRequestStatus.Rejected => "Rejected",
                _ => "Unknown"
            };
        }

        // Reached when both navigations are null.
        return "Unknown";
    }
}

/// <summary>
/// Create body: SANs, CA override and AutoRenew are nullable so clients can omit them, and the
/// handler applies their defaults.
/// </summary>
internal sealed record CreatePrivateCertRequest(
    string Name,
    Guid TemplateId,
    string CommonName,
    List<string>? SubjectAlternativeNames,
    Guid? OverrideCaId,
    bool? AutoRenew
);
