/*
 * Minimal-API handlers that back the console's single-page front end. Each handler takes its
 * repositories and services by injection and turns them into anonymous JSON shapes or problem
 * responses. Read handlers load whole collections and filter in memory, except certificate search,
 * which hands a filter to the repository. Mutating handlers first resolve the certificate or
 * request by id and then pass the serial number or request id to EnrollmentService, with the
 * caller's name as actor. The summary handler joins certificates, devices, authorities, deployment
 * targets, audit events, notifications and pending requests into one dashboard payload.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Templates;
using Syvanex.TeldaBex.Data;
using static Syvanex.TeldaBex.Web.ApiSurface.Contracts.ContractMappers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class BffEndpoints
{
    /// <summary>
    /// Pages notifications by offset. The total is found by loading every matching notification a
    /// second time with no limit and counting them.
    /// </summary>
    private static async Task<IResult> GetNotifications(
        INotificationRepository notifRepo, int page = 1, int pageSize = 25,
        bool unreadOnly = false, CancellationToken ct = default)
    {
        // Page numbers are 1-based. For example, page 3 with pageSize 25 gives skip 50, so items
        // 51 to 75 are returned.
        var skip  = (page - 1) * pageSize;
        var items = await notifRepo.GetAllAsync(unreadOnly, skip, pageSize, ct);
        var all   = await notifRepo.GetAllAsync(unreadOnly, 0, int.MaxValue, ct);

        return Results.Ok(new
        {
            items = items.Select(MapNotification).ToList(),
            total = all.Count,
            page,
            pageSize,
        });
    }

    /// <summary>
    /// Marks a notification read and answers 200 whatever the repository does with an unknown id.
    /// </summary>
    private static async Task<IResult> MarkNotificationRead(
        Guid id, INotificationRepository notifRepo, CancellationToken ct)
    {
        await notifRepo.MarkReadAsync(id, ct);
        return Results.Ok();
    }

    /// <summary>
    /// Certificate search passes every filter to the repository, which does both the filtering and
    /// the paging.
    /// </summary>
    private static async Task<IResult> GetCertificates(
        ICertificateRepository repo, int page = 1, int pageSize = 25,
        string? status = null, string? search = null, Guid? caId = null, Guid? templateId = null,
        string? serial = null, string? issuedVia = null,
        DateTime? issuedFrom = null, DateTime? issuedTo = null,
        DateTime? expiresFrom = null, DateTime? expiresTo = null,
        CancellationToken ct = default)
    {
        // Status text is matched case-insensitively, so "revoked" works. Text that is blank or
        // unparseable becomes null, which means no status filter rather than an error.
        CertificateStatus? statusFilter =
            !string.IsNullOrWhiteSpace(status) && Enum.TryParse<CertificateStatus>(status, true, out var parsedStatus)
                ? parsedStatus : null;
        // issuedVia gets the same case-insensitive parsing. An unknown protocol name silently
        // drops the filter.
        EnrollmentProtocol? protocolFilter =
            !string.IsNullOrWhiteSpace(issuedVia) && Enum.TryParse<EnrollmentProtocol>(issuedVia, true, out var parsedProtocol)
                ? parsedProtocol : null;

        var filter = new CertificateListFilter(
            page, pageSize, statusFilter, search, caId, templateId, serial, protocolFilter,
            issuedFrom, issuedTo, expiresFrom, expiresTo);
        var (items, total) = await repo.QueryPagedAsync(filter, ct);

        return Results.Ok(new PagedResult<object>
        {
            Items    = items.Select(MapCert).ToList(),
            Total    = total,
            Page     = page,
            PageSize = pageSize,
        });
    }

    /// <summary>
    /// Answers 404 when the id is unknown, or else returns the same shape as a row in the
    /// certificate list.
    /// </summary>
    private static async Task<IResult> GetCertificate(
        Guid id, ICertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        return cert is null ? Results.NotFound() : Results.Ok(MapCert(cert));
    }

    /// <summary>
    /// Serves the stored PEM text unchanged, encoded as ASCII bytes.
    /// </summary>
    private static async Task<IResult> DownloadCertificatePem(
        Guid id, ICertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        // The file name uses the first 12 serial characters. A serial shorter than 12 is used
        // whole, so an 8-character serial gives "cert-" plus all 8 characters plus ".pem".
        var serialPrefix = cert.SerialNumber.Substring(0, Math.Min(12, cert.SerialNumber.Length));
        return Results.File(Encoding.ASCII.GetBytes(cert.CertificatePem),
            "application/x-pem-file", "cert-" + serialPrefix + ".pem");
    }

    private static async Task<IResult> DownloadCertificateCer(
        Guid id, ICertificateRepository repo, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var serialPrefix = cert.SerialNumber.Substring(0, Math.Min(12, cert.SerialNumber.Length));
        // Parses the stored PEM into a certificate and exports its binary DER form for the .cer
        // download.
        using var x509 = X509Certificate2.CreateFromPem(cert.CertificatePem);
        var der = x509.Export(X509ContentType.Cert);
        return Results.File(der, "application/pkix-cert", "cert-" + serialPrefix + ".cer");
    }

    /// <summary>
    /// Revocation is keyed by serial number, so the id is resolved first, and an unknown id returns
    /// 404 before the service is called.
    /// </summary>
    private static async Task<IResult> RevokeCertificate(
        Guid id, RevokeRequest body, ICertificateRepository repo,
        EnrollmentService enrollment, HttpContext http, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        // The caller's identity name becomes the audit actor. Any caller without a name is
        // recorded as "admin".
        var actor = http.User.Identity?.Name ?? "admin";
        // A missing reason is passed on as the text "Unspecified" before it is parsed.
        await enrollment.RevokeAsync(cert.SerialNumber,
            ParseRevocationReason(body.Reason ?? "Unspecified"), actor, body.Comment, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Suspension follows the revoke pattern: the id is resolved to a serial and the actor is taken
    /// from the caller, but no reason is sent.
    /// </summary>
    private static async Task<IResult> SuspendCertificate(
        Guid id, SuspendRequest body, ICertificateRepository repo,
        EnrollmentService enrollment, HttpContext http, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var actor = http.User.Identity?.Name ?? "admin";
        await enrollment.SuspendAsync(cert.SerialNumber, actor, body.Comment, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Manual signing checks the body in a fixed order (CSR, template, issuing authority), so the
    /// first missing field is the one reported.
    /// </summary>
    private static async Task<IResult> SignCsr(
        SignCsrRequest body, ITemplateRepository templateRepo, ICaRepository caRepo,
        EnrollmentService enrollment, HttpContext http, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body.CsrPem))
            return Results.Problem("CsrPem is required.", statusCode: 400);
        if (body.TemplateId == Guid.Empty)
            return Results.Problem("TemplateId is required.", statusCode: 400);
        if (body.IssuingCaId is null || body.IssuingCaId == Guid.Empty)
            return Results.Problem("IssuingCaId is required — choose the CA to issue from.", statusCode: 400);

        // An unknown template gives a bare 404. A template that is linked to Active Directory is
        // refused by RefuseAdLinkedTemplate with its own response.
        var template = await templateRepo.GetByIdAsync(body.TemplateId, ct);
        if (template is null) return Results.NotFound();

        var refusal = RefuseAdLinkedTemplate(template, "manual CSR signing");
        if (refusal is not null) return refusal;

        var ca = await caRepo.GetByIdAsync(body.IssuingCaId.Value, ct);
        // Agent-identity authorities are answered with the same 404 as a missing one, so they
        // cannot be chosen here. An authority that exists but is inactive gets 422.
        if (ca is null || ca.IsAgentIdentityCa)
            return Results.Problem("Selected issuing CA not found.", statusCode: 404);
        if (!ca.IsActive)
            return Results.Problem("Selected CA '" + ca.Name + "' is not active.", statusCode: 422);

        var actor = http.User.Identity?.Name ?? "admin";
        // The CSR is trimmed and tagged with the Manual protocol, the caller as requester, the
        // remote IP and the chosen authority as override. Metadata is always an empty dictionary.
        var outcome = await enrollment.EnrollAsync(new EnrollmentSubmission
        {
            CsrPem             = body.CsrPem.Trim(),
            TemplateId         = body.TemplateId,
            Protocol           = EnrollmentProtocol.Manual,
            RequestedBy        = actor,
            RequestorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
            OverrideCaId       = body.IssuingCaId,
            Metadata           = new Dictionary<string, string>(),
        }, true, ct);

        // A request that needs approval returns 202 with its request id, a rejection returns 422,
        // and any other outcome is treated as issued.
        if (outcome.Status == EnrollmentOutcome.OutcomeStatus.PendingApproval)
            return Results.Accepted(value: new { status = "PendingApproval", requestId = outcome.RequestId });
        if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
            return Results.UnprocessableEntity(new { status = "Rejected", requestId = outcome.RequestId });

        var issued = outcome.Certificate;
        // certificatePem carries ChainPem rather than only the leaf certificate.
        return Results.Ok(new { status = "Issued", serialNumber = issued.SerialNumber, certificatePem = issued.ChainPem });
    }

    /// <summary>
    /// Reverses a suspension by serial. As with suspend, it takes no comment.
    /// </summary>
    private static async Task<IResult> UnsuspendCertificate(
        Guid id, ICertificateRepository repo, EnrollmentService enrollment,
        HttpContext http, CancellationToken ct)
    {
        var cert = await repo.GetByIdAsync(id, ct);
        if (cert is null) return Results.NotFound();

        var actor = http.User.Identity?.Name ?? "admin";
        await enrollment.UnsuspendAsync(cert.SerialNumber, actor, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Loads every device, filters in memory, and only then pages the mapped list.
    /// </summary>
    private static async Task<IResult> GetDevices(
        IDeviceRepository repo, int page = 1, int pageSize = 25,
        string? search = null, CancellationToken ct = default)
    {
        IReadOnlyList<Device> devices = await repo.GetAllAsync(ct);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term matches a substring of Fqdn or Domain, ignoring case. A device with a null
            // Domain can match only through its Fqdn.
            var q = search.ToLowerInvariant();
            devices = devices.Where(d =>
                d.Fqdn.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (d.Domain?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList();
        }

        return Results.Ok(Paged(devices.Select(MapDevice).ToList(), page, pageSize));
    }

    /// <summary>
    /// Attaches to each pending request the id of any script-signing request linked to it. This
    /// needs one repository lookup per pending request.
    /// </summary>
    private static async Task<IResult> GetPendingEnrollments(
        IEnrollmentRequestRepository repo, IScriptSigningRequestRepository scriptRepo,
        int page = 1, int pageSize = 25, CancellationToken ct = default)
    {
        var all = await repo.GetPendingAsync(ct);
        var scriptIds = new Dictionary<Guid, Guid>();
        foreach (var request in all)
        {
            var script = await scriptRepo.GetByEnrollmentRequestIdAsync(request.Id, ct);
            if (script is not null)
                scriptIds[request.Id] = script.Id;
        }

        // Requests with no linked script are mapped with a null script id. Paging applies only
        // after the whole pending list has been mapped.
        return Results.Ok(Paged(all.Select(e =>
            MapEnrollment(e, scriptIds.TryGetValue(e.Id, out var scriptId) ? scriptId : (Guid?)null)).ToList(),
            page, pageSize));
    }

    /// <summary>
    /// The route id is an enrollment request id, not a script id. The lookup goes through the
    /// linked enrollment request.
    /// </summary>
    private static async Task<IResult> GetEnrollmentScript(
        Guid id, IScriptSigningRequestRepository scriptRepo, CancellationToken ct)
    {
        var script = await scriptRepo.GetByEnrollmentRequestIdAsync(id, ct);
        if (script is null) return Results.NotFound();

        return Results.Ok(new
        {
            fileName      = script.FileName,
            scriptContent = script.ScriptContent,
            ownerUsername = script.OwnerUsername,
            createdAt     = script.CreatedAt,
        });
    }

    /// <summary>
    /// Checks the request's current state before calling the service, so a missing request gives
    /// 404 and an already decided one gives 409 naming its status.
    /// </summary>
    private static async Task<IResult> ApproveEnrollment(
        Guid id, ApproveRequest body, EnrollmentService enrollment,
        PrivateCertificateService privateCerts, IEnrollmentRequestRepository requests,
        HttpContext http, CancellationToken ct)
    {
        var actor = http.User.Identity?.Name ?? "admin";
        var request = await requests.GetByIdAsync(id, ct);
        if (request is null)
            return Results.Problem(statusCode: 404, title: "Enrollment request not found");
        if (request.Status != EnrollmentRequestStatus.Pending)
            return Results.Problem($"This request has already been decided (status: {request.Status}).",
                statusCode: 409, title: "Request is not pending");

        try
        {
            // The private-certificate sync runs only after ApproveAsync returns without throwing.
            // Any mapped exception skips it.
            var result = await enrollment.ApproveAsync(id, actor, body.Comment, null, body.OverrideCaId, ct);
            await privateCerts.SyncAfterEnrollmentResolvedAsync(id, ct);
            return Results.Ok(new { status = "Issued", serialNumber = result.SerialNumber });
        }
        catch (LicenseCapExceededException ex)
        {
            // Each exception type from approval maps to its own status: license cap 402, CSR
            // policy 422 (all errors joined by spaces), AD-linked identity refusal 409, and any
            // other authority error 502.
            return Results.Problem(ex.Message, statusCode: 402, title: "License limit reached");
        }
        catch (CsrValidationException ex)
        {
            return Results.Problem(string.Join(" ", ex.Errors), statusCode: 422,
                title: "Certificate request does not meet template policy");
        }
        catch (CaOperationException ex) when (EnrollmentService.IsAdLinkedIdentityRefusal(ex))
        {
            // This filtered catch has to stay ahead of the plain CaOperationException catch.
            // Otherwise every authority error, refusals included, would be answered as 502.
            return Results.Problem(ex.Message, statusCode: 409, title: "Request cannot be issued from this template");
        }
        catch (CaOperationException ex)
        {
            return Results.Problem(ex.Message, statusCode: 502, title: "Certificate authority error");
        }
    }

    /// <summary>
    /// Rejection requires a non-blank comment, and a missing one gives 400 before the service is
    /// called.
    /// </summary>
    private static async Task<IResult> RejectEnrollment(
        Guid id, RejectRequest body, EnrollmentService enrollment,
        HttpContext http, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body.Comment))
            return Results.Problem("A rejection comment is required.", statusCode: 400);

        var actor = http.User.Identity?.Name ?? "admin";
        await enrollment.RejectAsync(id, actor, body.Comment, ct);
        return Results.NoContent();
    }

    /// <summary>
    /// Lists every authority except the agent-identity ones, which this console keeps out of the
    /// issuing list.
    /// </summary>
    private static async Task<IResult> GetCas(ICaRepository repo, CancellationToken ct)
    {
        return Results.Ok((await repo.GetAllAsync(ct))
            .Where(c => !c.IsAgentIdentityCa)
            .Select(MapCa)
            .ToList());
    }

    /// <summary>
    /// The active authority is the one the dashboard shows as root. With none configured, the 404
    /// problem tells the caller which endpoint creates it.
    /// </summary>
    private static async Task<IResult> GetActiveCa(ICaRepository repo, CancellationToken ct)
    {
        var ca = await repo.GetActiveAsync(ct);
        if (ca is null)
            return Results.Problem("Call POST /bff/cas/root to create the first root CA.",
                statusCode: 404, title: "No CA initialised");

        return Results.Ok(MapCa(ca));
    }
}
