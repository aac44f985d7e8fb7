/*
 * Exposes three authorised HTTP routes for certificate enrollment: one takes a caller's CSR, one
 * generates a key pair and CSR on the server, and one reports a request's status. Both submission
 * routes build an EnrollmentSubmission stamped with the caller's identity, IP address and API key
 * id, pass it to EnrollmentService, and map the returned outcome status to an HTTP result. The
 * generate route records the key reference on the stored request and exports the private key into
 * its response. The status route serves only API-protocol requests owned by the caller, and hands
 * out a private key PEM held on the request once, clearing it in the same call.
 */
using Microsoft.AspNetCore.Http;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;
using Syvanex.TeldaBex.Web.ApiSurface.Contracts;

namespace Syvanex.TeldaBex.Web.ApiSurface.Endpoints;

/// <summary>
/// API v1 endpoints for the enrollment surface.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="EnrollmentService"/> decides whether a submission is issued, held for review or
/// rejected; these endpoints translate that outcome into HTTP results.
/// </para>
/// </remarks>
public static class EnrollmentEndpoints
{
    /// <summary>Registers the enrollment routes.</summary>
    /// <param name="app">The route builder to extend.</param>
    /// <returns>The same route builder, for chaining.</returns>
    public static IEndpointRouteBuilder MapEnrollmentEndpoints(this IEndpointRouteBuilder app)
    {
        // All routes share this prefix and tag, but each one requires the "teldabex:enroll" policy
        // on its own, so a route added to this group without RequireAuthorization would not
        // inherit it.
        var group = app.MapGroup("/api/v1/enrollment").WithTags("Enrollment");

        group.MapPost("/", EnrollCsrAsync)
            .RequireAuthorization("teldabex:enroll")
            .WithName("EnrollCsr");

        group.MapPost("/generate", GenerateAndEnrollAsync)
            .RequireAuthorization("teldabex:enroll")
            .WithName("GenerateAndEnroll");

        // The guid route constraint means a non-GUID id never reaches GetStatusAsync; routing
        // answers that path instead.
        group.MapGet("/{id:guid}", GetStatusAsync)
            .RequireAuthorization("teldabex:enroll")
            .WithName("GetEnrollmentStatus");

        return app;
    }

    private static async Task<IResult> EnrollCsrAsync(
        EnrollRequest body,
        EnrollmentService enrollment,
        HttpContext http,
        CancellationToken ct)
    {
        // Validation here throws ArgumentException instead of returning a result, unlike the
        // Problem results that GenerateAndEnrollAsync uses for template lookups.
        if (string.IsNullOrWhiteSpace(body.CsrPem))
        {
            throw new ArgumentException("CsrPem is required.");
        }

        // Guid.Empty is what an absent or zeroed TemplateId binds to, so it is treated as missing.
        if (body.TemplateId == Guid.Empty)
        {
            throw new ArgumentException("TemplateId is required.");
        }

        // The caller's ApiKeyId and Identity are copied onto the submission, and IsOwnedByCaller
        // later compares them, so only the same key can read this request through GetStatusAsync.
        var caller = http.GetCaller();

        var submission = new EnrollmentSubmission
        {
            CsrPem = body.CsrPem,
            TemplateId = body.TemplateId,
            DeviceId = body.DeviceId,
            Metadata = body.Metadata,
            Protocol = EnrollmentProtocol.RestApi,
            RequestedBy = caller.Identity,
            RequestorIpAddress = caller.IpAddress,
            ApiKeyId = caller.ApiKeyId
        };

        // The outcome carries the request id, a status, an optional rejection reason and, when
        // issued, the certificate with its chain.
        var outcome = await enrollment.EnrollAsync(submission, autoIssue: false, ct);

        IssuedCertificateBody? certBody = null;
        // The certificate body is built only when the outcome holds a certificate; otherwise the
        // response's certificate stays null.
        if (outcome.Certificate is { } cert)
        {
            certBody = new IssuedCertificateBody(
                cert.SerialNumber,
                cert.Thumbprint,
                cert.Certificate.CertificatePem,
                cert.ChainPem,
                cert.Certificate.NotBefore,
                cert.Certificate.NotAfter);
        }

        var response = new EnrollmentResponse(outcome.RequestId, outcome.Status.ToString(), certBody, outcome.Reason);

        // Example: Issued with serial 0A1B gives 201 with Location /api/v1/certificates/0A1B.
        // PendingApproval gives 202 pointing at the status route for the request id. Rejected
        // gives 422 with the reason, and any other status gives 200 with the same body. The Issued
        // arm dereferences certBody, which exists only when the outcome carried a certificate.
        return outcome.Status switch
        {
            EnrollmentOutcome.OutcomeStatus.Issued => Results.Created($"/api/v1/certificates/{certBody!.SerialNumber}", response),
            EnrollmentOutcome.OutcomeStatus.PendingApproval => Results.Accepted($"/api/v1/enrollment/{response.RequestId}", response),
            EnrollmentOutcome.OutcomeStatus.Rejected => Results.UnprocessableEntity(response),
            _ => Results.Ok(response)
        };
    }

    /// <summary>
    /// The template is checked before any key is generated, so a missing template returns 404 and
    /// an inactive one returns 400 without touching key storage. Otherwise a key is generated with
    /// the template's algorithm, a CSR is built from it with the requested subject DN and SANs, and
    /// that CSR is submitted like a caller-supplied one.
    /// </summary>
    private static async Task<IResult> GenerateAndEnrollAsync(
        GenerateAndEnrollRequest body,
        ICaEngine engine,
        ITemplateRepository templates,
        IEnrollmentRequestRepository requests,
        IKeyStorageProvider keyStorage,
        EnrollmentService enrollment,
        IAuditRepository audit,
        HttpContext http,
        CancellationToken ct)
    {
        if (body.TemplateId == Guid.Empty)
        {
            throw new ArgumentException("TemplateId is required.");
        }

        if (string.IsNullOrWhiteSpace(body.SubjectDn))
        {
            throw new ArgumentException("SubjectDn is required.");
        }

        var template = await templates.GetByIdAsync(body.TemplateId, ct);
        if (template is null)
        {
            return Results.Problem(
                detail: $"Template '{body.TemplateId}' not found.",
                statusCode: StatusCodes.Status404NotFound);
        }

        if (!template.IsActive)
        {
            return Results.Problem(
                detail: $"Template '{template.Name}' is not active.",
                statusCode: StatusCodes.Status400BadRequest);
        }

        // Generate key + build CSR server-side.
        var keyAlgorithm = template.KeyAlgorithm;
        var caller = http.GetCaller();
        // Each requested SAN is converted in order through ContractMappers.ParseSanType; an empty
        // list passes an empty list to BuildCsrAsync.
        var sans = body.SubjectAlternativeNames.Select(s => new SubjectAlternativeName
        {
            Type = ContractMappers.ParseSanType(s.Type),
            Value = s.Value
        }).ToList();

        string keyRef;

        // The key is created under the name "pending-" followed by 32 hex digits (Guid "N"
        // format). The reference that storage returns is what gets used and saved. A rejected
        // outcome deletes the key and answers 422. Otherwise this branch answers 202 with the
        // status fixed at "PendingApproval", and neither exports nor deletes the key.
        if (template.RequiresApproval)
        {
            // Pending-approval branch: the request waits for review; the response carries the
            // request id and the caller polls the status endpoint.
            var pendingKeyRef = $"pending-{Guid.NewGuid():N}";
            keyRef = await keyStorage.GenerateKeyAsync(keyAlgorithm, pendingKeyRef, ct);
            string pendingCsrPem;
            try { pendingCsrPem = await engine.BuildCsrAsync(keyRef, body.SubjectDn, sans, ct); }
            catch { try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ } throw; }

            var pendingSubmission = new EnrollmentSubmission
            {
                CsrPem = pendingCsrPem,
                TemplateId = body.TemplateId,
                Metadata = body.Metadata,
                Protocol = EnrollmentProtocol.RestApi,
                RequestedBy = caller.Identity,
                RequestorIpAddress = caller.IpAddress,
                ApiKeyId = caller.ApiKeyId
            };

            var pendingOutcome = await enrollment.EnrollAsync(pendingSubmission, autoIssue: false, ct);

            if (pendingOutcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
            {
                try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ }
                return Results.UnprocessableEntity(new EnrollmentResponse(pendingOutcome.RequestId, "Rejected", null, pendingOutcome.Reason));
            }

            // Record the generated key reference on the request.
            var pendingRequest = await requests.GetByIdAsync(pendingOutcome.RequestId, ct);
            // If the request cannot be reloaded, the key reference is not recorded, but the
            // response is still returned.
            if (pendingRequest is not null)
            {
                pendingRequest.ServerGeneratedKeyRef = keyRef;
                await requests.UpdateAsync(pendingRequest, ct);
            }

            var pendingResponse = new EnrollmentResponse(
                pendingOutcome.RequestId,
                "PendingApproval",
                Certificate: null,
                Reason: null);
            return Results.Accepted($"/api/v1/enrollment/{pendingOutcome.RequestId}", pendingResponse);
        }

        // The key is named the same way as in the approval branch.
        var generatedKeyRef = $"pending-{Guid.NewGuid():N}";
        keyRef = await keyStorage.GenerateKeyAsync(keyAlgorithm, generatedKeyRef, ct);
        string csrPem;
        try { csrPem = await engine.BuildCsrAsync(keyRef, body.SubjectDn, sans, ct); }
        catch { try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ } throw; }

        var submission = new EnrollmentSubmission
        {
            CsrPem = csrPem,
            TemplateId = body.TemplateId,
            Metadata = body.Metadata,
            Protocol = EnrollmentProtocol.RestApi,
            RequestedBy = caller.Identity,
            RequestorIpAddress = caller.IpAddress,
            ApiKeyId = caller.ApiKeyId
        };

        var outcome = await enrollment.EnrollAsync(submission, autoIssue: false, ct);

        // On rejection the generated key is deleted, any failure of that delete is ignored, and
        // 422 carries the reason. The key reference is never stored on the rejected request.
        if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
        {
            // Clean up the generated key on rejection.
            try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ }
            return Results.UnprocessableEntity(new EnrollmentResponse(outcome.RequestId, "Rejected", null, outcome.Reason));
        }

        // CA inline-sign path: the EnrollmentService issued synchronously, so we have a cert
        // to bundle alongside the just-generated key.
        var request = await requests.GetByIdAsync(outcome.RequestId, ct);
        // The key reference is saved on the request before the key is exported.
        if (request is not null)
        {
            request.ServerGeneratedKeyRef = keyRef;
            await requests.UpdateAsync(request, ct);
        }

        // If export fails, the key stays in storage under the reference saved on the request,
        // since the certificate may already be issued. On success the key is deleted, so the
        // exported PEM is held only in memory for this response.
        string privateKeyPem = await keyStorage.ExportPrivateKeyPemAsync(keyRef, ct);

        // Clean up the key after export.
        try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ }

        string? pfxBase64 = null;
        // A PFX is built only when the caller supplied a password and the outcome has a
        // certificate. An empty-string password is not null, so it still triggers export. The PFX
        // bytes are Base64-encoded, with the subject DN as friendly name.
        if (body.PfxPassword is not null && outcome.Certificate is not null)
        {
            pfxBase64 = Convert.ToBase64String(engine.ExportPfx(new PfxExportRequest
            {
                CertificatePem = outcome.Certificate.Certificate.CertificatePem,
                PrivateKeyPem = privateKeyPem,
                ChainPem = outcome.Certificate.ChainPem,
                Password = body.PfxPassword,
                FriendlyName = body.SubjectDn
            }));
        }

        // The body mirrors the one EnrollCsrAsync builds, and the 201 Location points at the
        // certificates route by serial.
        var issued = outcome.Certificate!;
        var certBody = new IssuedCertificateBody(
            issued.SerialNumber,
            issued.Thumbprint,
            issued.Certificate.CertificatePem,
            issued.ChainPem,
            issued.Certificate.NotBefore,
            issued.Certificate.NotAfter);

        var response = new GenerateAndEnrollResponse(outcome.RequestId, certBody, privateKeyPem, pfxBase64);

        return Results.Created($"/api/v1/certificates/{certBody.SerialNumber}", response);
    }

    /// <summary>
    /// An absent request and one the caller does not own both return 404, so the existence of
    /// another caller's request id is not revealed.
    /// </summary>
    private static async Task<IResult> GetStatusAsync(
        Guid id,
        IEnrollmentRequestRepository requests,
        ICertificateRepository certs,
        ICaEngine engine,
        HttpContext http,
        CancellationToken ct)
    {
        var request = await requests.GetByIdAsync(id, ct);
        if (request is null || !IsOwnedByCaller(request, http.GetCaller()))
        {
            return Results.NotFound();
        }

        // Known statuses map to fixed wire names; any other enum value falls back to its ToString
        // name.
        var wireStatus = request.Status switch
        {
            EnrollmentRequestStatus.Pending => "Pending",
            EnrollmentRequestStatus.Approved => "Issued",
            EnrollmentRequestStatus.Rejected => "Rejected",
            EnrollmentRequestStatus.Cancelled => "Cancelled",
            _ => request.Status.ToString()
        };

        IssuedCertificateBody? certBody = null;
        // The certificate is looked up by the serial recorded on the request, and its chain is
        // rebuilt from the stored certificate PEM on every poll. If a serial is recorded but no
        // certificate is found, certBody stays null.
        if (!string.IsNullOrWhiteSpace(request.IssuedCertificateSerial))
        {
            var issued = await certs.GetBySerialAsync(request.IssuedCertificateSerial, ct);
            if (issued is not null)
            {
                var chain = engine.BuildChainPem(issued.CertificatePem);
                certBody = new IssuedCertificateBody(
                    issued.SerialNumber,
                    issued.Thumbprint,
                    issued.CertificatePem,
                    chain,
                    issued.NotBefore,
                    issued.NotAfter);
            }
        }

        // Carry the private key forward the first time the operator queries an Issued request.
        // After the response is delivered we clear the stash so the device key never lingers
        // in storage longer than the operator retrieval needs.
        string? privateKeyPem = null;
        // Only on an Issued request, and only when ServerGeneratedKeyRef starts with "-----BEGIN"
        // (ordinal, case-sensitive), is the value treated as a PEM and returned. A plain storage
        // reference such as "pending-…" is neither returned nor cleared.
        if (request.Status == EnrollmentRequestStatus.Approved
            && !string.IsNullOrEmpty(request.ServerGeneratedKeyRef)
            && request.ServerGeneratedKeyRef.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            privateKeyPem = request.ServerGeneratedKeyRef;

            // One-shot drain: the key is sent in this response; clear the DB record so
            // future polls cannot re-read the device private key.
            request.ServerGeneratedKeyRef = null;
            // The cleared value is persisted before the response is built, so if UpdateAsync
            // throws, no key is sent. Example: the first poll returns the PEM and saves null, and
            // the second poll returns a null privateKeyPem.
            await requests.UpdateAsync(request, ct);
        }

        var body = new EnrollmentStatusResponse(
            request.Id,
            wireStatus,
            request.TemplateId,
            request.DeviceId,
            request.RequestedBy,
            request.RequestedAt,
            request.ReviewedAt,
            request.ReviewComment,
            certBody,
            privateKeyPem);

        return Results.Ok(body);
    }

    /// <summary>
    /// Decides whether an enrollment request (and so its certificate state) may be served to the
    /// caller. Protection over API-sourced requests is keyed on the API-key identity — an
    /// <see cref="EnrollmentRequest.ApiKeyId"/> match, or the recorded
    /// <see cref="EnrollmentRequest.RequestedBy"/> for rows without a key id — so one
    /// caller's request id cannot be read by another by guessing. Requests submitted through
    /// other protocols are not returned through this API-key-scoped surface.
    /// </summary>
    /// <param name="request">The request being accessed.</param>
    /// <param name="caller">The calling identity.</param>
    /// <returns><c>true</c> when the caller is permitted to access the request.</returns>
    internal static bool IsOwnedByCaller(EnrollmentRequest request, CallerContext caller)
    {
        // A request from any protocol other than Api, or a caller without an API key id, is always
        // refused, even if the identities match.
        if (request.Protocol != EnrollmentProtocol.RestApi || caller.ApiKeyId is null)
        {
            return false;
        }

        // Example: a request with key K1 is allowed for a caller with K1 and refused for K2, even
        // when Identity matches. A request with no key id and RequestedBy "svc-a" is allowed for
        // Identity "svc-a" but refused for "SVC-A", because the comparison is ordinal.
        return request.ApiKeyId is { } ownerKeyId
            ? ownerKeyId == caller.ApiKeyId
            : string.Equals(request.RequestedBy, caller.Identity, StringComparison.Ordinal);
    }
}
