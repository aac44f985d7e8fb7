/*
 * Exposes authenticated HTTP endpoints that let a user submit a script for code signing, list or
 * fetch their own requests, and download the signed result. A submission validates the upload and
 * template, generates a server-side key, builds a CSR, and enrolls it through the enrollment
 * service. It then records a ScriptSigningRequest linked to the resulting enrollment request.
 * ReconcileAsync is the shared step that the submit handler and each read endpoint call: it moves
 * a pending request to Rejected, Failed or Approved from the enrollment request's state, signing
 * the script once a certificate has been issued. The generated key reaches ReconcileAsync through
 * the enrollment request's ServerGeneratedKeyRef and is cleared there once used or rejected.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Web.Infrastructure;

namespace Syvanex.TeldaBex.Web.Endpoints;

public static class BffScriptSigningEndpoints
{
    /// <summary>
    /// All routes sit under one group whose RequireAuthorization covers every handler, so each
    /// handler can take the caller's name from ctx.User.
    /// </summary>
    public static void MapScriptSigningEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/bff/tools/script-signing").RequireAuthorization();

        group.MapPost("/", async (
            ScriptSignSubmitRequest req,
            IScriptSigningRequestRepository repo,
            EnrollmentService enrollment,
            IEnrollmentRequestRepository enrollRepo,
            ICertificateRepository certRepo,
            ITemplateRepository templates,
            IKeyStorageProvider keyStorage,
            ICaEngine engine,
            HttpContext ctx,
            CancellationToken ct) =>
        {
            // A principal without a name is refused because the name becomes the request's owner,
            // and later reads compare ownership against it.
            var username = ctx.User.Identity?.Name ?? string.Empty;
            if (string.IsNullOrWhiteSpace(username)) return Results.Unauthorized();

            // Null file name or content is validated as an empty string rather than throwing here;
            // the later null-forgiving uses of both fields come after this check.
            var (valid, error) = ScriptUploadValidator.Validate(req.FileName ?? "", req.ScriptContent ?? "");
            if (!valid) return Results.BadRequest(new { error });

            // TemplateId arrives as a string, so a missing or malformed value gets the same prompt
            // to pick a template.
            if (!Guid.TryParse(req.TemplateId, out var templateGuid))
                return Results.BadRequest(new { error = "Select a code-signing certificate template." });
            var template = await templates.GetByIdAsync(templateGuid, ct);
            if (template == null || !template.IsActive)
                return Results.BadRequest(new { error = "The selected template was not found or is not active." });
            // A non-null result is already an error response and is returned unchanged.
            var refused = BffEndpoints.RefuseAdLinkedTemplate(template, "script signing");
            if (refused != null) return refused;
            // Templates that do not list the Code Signing EKU are refused, because the issued
            // certificate has to be usable for signing the script.
            if (!template.ExtendedKeyUsageOids.Contains("1.3.6.1.5.5.7.3.3"))
                return Results.BadRequest(new { error = "The selected template is not a code-signing template (missing the Code Signing EKU 1.3.6.1.5.5.7.3.3)." });

            // The signer defaults to the caller: a blank SignerName for a caller named ops gives
            // the subject CN=ops, and the value is escaped before it goes into the DN.
            var signer = string.IsNullOrWhiteSpace(req.SignerName) ? username : req.SignerName.Trim();
            var subjectDn = $"CN={LdapAdLookupService.EscapeDnValue(signer)}";

            // The key is generated with the template's algorithm under a unique label, and each
            // error exit below deletes it so that no abandoned key is left behind.
            var keyRef = await keyStorage.GenerateKeyAsync(template.KeyAlgorithm, $"scriptsign-{Guid.NewGuid():N}", ct);

            string csrPem;
            try
            {
                // The CSR carries no subject alternative names, so the CN alone identifies the
                // signer.
                csrPem = await engine.BuildCsrAsync(keyRef, subjectDn, new List<SubjectAlternativeName>(), ct);
            }
            catch (Exception ex)
            {
                await SafeDeleteKey(keyStorage, keyRef, ct);
                return Results.Problem("Failed to build the signing request: " + ex.Message, statusCode: 500);
            }

            // ServerGeneratedKeyRef hands the key reference to enrollment, and the metadata tags
            // the request with the tool and the file name.
            var submission = new EnrollmentSubmission
            {
                CsrPem = csrPem,
                TemplateId = template.Id,
                Protocol = EnrollmentProtocol.Manual,
                RequestedBy = username,
                RequestorIpAddress = ctx.Connection.RemoteIpAddress?.ToString(),
                ServerGeneratedKeyRef = keyRef,
                Metadata = new Dictionary<string, string> { ["tool"] = "script-signing", ["fileName"] = req.FileName! },
            };

            EnrollmentOutcome outcome;
            // A license cap failure is reported as 402, which lets the client tell it apart from a
            // generic 500.
            try { outcome = await enrollment.EnrollAsync(submission, false, ct); }
            catch (LicenseCapExceededException ex)
            {
                await SafeDeleteKey(keyStorage, keyRef, ct);
                return Results.Problem(ex.Message, statusCode: StatusCodes.Status402PaymentRequired);
            }
            catch (Exception ex)
            {
                await SafeDeleteKey(keyStorage, keyRef, ct);
                return Results.Problem("Enrollment failed: " + ex.Message, statusCode: 500);
            }

            // A policy rejection returns 422 with the policy's reason and, unlike a plain Rejected
            // outcome, records no ScriptSigningRequest.
            if (outcome.Status == EnrollmentOutcome.OutcomeStatus.PolicyRejected)
            {
                await SafeDeleteKey(keyStorage, keyRef, ct);
                return Results.UnprocessableEntity(new { error = outcome.Reason ?? "The request was rejected by policy." });
            }
            // A request rejected on submission keeps no key; the status read clears its reference.
            if (outcome.Status == EnrollmentOutcome.OutcomeStatus.Rejected)
                await SafeDeleteKey(keyStorage, keyRef, ct);

            // If the stored enrollment request lacks the key reference, it is written back so that
            // ReconcileAsync can find the key after a later approval.
            var er = await enrollRepo.GetByIdAsync(outcome.RequestId, ct);
            if (er != null && er.ServerGeneratedKeyRef == null)
            {
                er.ServerGeneratedKeyRef = keyRef;
                await enrollRepo.UpdateAsync(er, ct);
            }

            // Every new request starts as PendingApproval whatever the enrollment outcome was; the
            // reconcile call below moves it to its actual state.
            var ssr = new ScriptSigningRequest
            {
                OwnerUsername = username,
                FileName = req.FileName!,
                ScriptContent = req.ScriptContent!,
                EnrollmentRequestId = outcome.RequestId,
                Status = ScriptSigningStatus.PendingApproval
            };
            await repo.AddAsync(ssr, ct);

            // Auto-approved: try to continue immediately; otherwise reconcile later on poll.
            await ReconcileAsync(ssr, repo, enrollRepo, certRepo, engine, ct);
            // The response reflects the state after reconciliation, so an auto-approved request
            // can already show canDownload as true.
            return Results.Ok(Map(ssr));
        });

        // Lists only the caller's requests and reconciles each pending one first, so polling this
        // endpoint is what advances requests that were approved later.
        group.MapGet("/", async (IScriptSigningRequestRepository repo, IEnrollmentRequestRepository enrollRepo, ICertificateRepository certRepo, ICaEngine engine, HttpContext ctx, CancellationToken ct) =>
        {
            var username = ctx.User.Identity?.Name ?? string.Empty;
            var mine = await repo.GetByOwnerAsync(username, ct);
            foreach (var r in mine.Where(r => r.Status == ScriptSigningStatus.PendingApproval))
                await ReconcileAsync(r, repo, enrollRepo, certRepo, engine, ct);
            return Results.Ok(mine.Select(Map));
        });

        group.MapGet("/{id:guid}", async (Guid id, IScriptSigningRequestRepository repo, IEnrollmentRequestRepository enrollRepo, ICertificateRepository certRepo, ICaEngine engine, HttpContext ctx, CancellationToken ct) =>
        {
            var username = ctx.User.Identity?.Name ?? string.Empty;
            var ssr = await repo.GetByIdAsync(id, ct);
            // A request owned by someone else gets 404, the same as a missing one, and the owner
            // comparison ignores case.
            if (ssr == null || !string.Equals(ssr.OwnerUsername, username, StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            await ReconcileAsync(ssr, repo, enrollRepo, certRepo, engine, ct);
            return Results.Ok(Map(ssr));
        });

        group.MapGet("/{id:guid}/download", async (Guid id, IScriptSigningRequestRepository repo, IEnrollmentRequestRepository enrollRepo, ICertificateRepository certRepo, ICaEngine engine, HttpContext ctx, CancellationToken ct) =>
        {
            var username = ctx.User.Identity?.Name ?? string.Empty;
            var ssr = await repo.GetByIdAsync(id, ct);
            if (ssr == null || !string.Equals(ssr.OwnerUsername, username, StringComparison.OrdinalIgnoreCase))
                return Results.NotFound();
            await ReconcileAsync(ssr, repo, enrollRepo, certRepo, engine, ct);
            // Returns 409 until reconciliation has produced signed content; requests that are
            // Rejected or Failed also end up here.
            if (ssr.Status != ScriptSigningStatus.Approved || string.IsNullOrEmpty(ssr.SignedScriptContent))
                return Results.Problem("The signed script is not available yet (still pending approval or signing failed).", statusCode: 409);

            // The signed text is sent as UTF-8 bytes under the original file name.
            var bytes = Encoding.UTF8.GetBytes(ssr.SignedScriptContent);
            return Results.File(bytes, "application/octet-stream", ssr.FileName);
        });
    }

    // Re-check the enrollment request and, if it was approved with the generated key
    // still available, sign the user's script with the issued cert + key.
    private static async Task ReconcileAsync(
        ScriptSigningRequest ssr,
        IScriptSigningRequestRepository repo,
        IEnrollmentRequestRepository enrollRepo,
        ICertificateRepository certRepo,
        ICaEngine engine,
        CancellationToken ct)
    {
        // Only pending requests tied to an enrollment request are processed, so Approved, Rejected
        // and Failed are terminal and repeated calls leave them untouched.
        if (ssr.Status != ScriptSigningStatus.PendingApproval || ssr.EnrollmentRequestId == null) return;

        var er = await enrollRepo.GetByIdAsync(ssr.EnrollmentRequestId.Value, ct);
        // A missing enrollment request leaves the script request pending so that a later poll can
        // retry.
        if (er == null) return;

        // Rejection or cancellation ends the request and also drops the key reference from the
        // enrollment request.
        if (er.Status == EnrollmentRequestStatus.Rejected || er.Status == EnrollmentRequestStatus.Cancelled)
        {
            ssr.Status = ScriptSigningStatus.Rejected;
            ssr.ErrorMessage = er.ReviewComment ?? "The signing request was rejected.";
            await repo.UpdateAsync(ssr, ct);
            if (er.ServerGeneratedKeyRef != null)
            {
                er.ServerGeneratedKeyRef = null;
                await enrollRepo.UpdateAsync(er, ct);
            }
            return;
        }

        if (er.Status != EnrollmentRequestStatus.Approved) return;   // still pending

        // The stored reference is used as the private key only if it looks like PEM; anything
        // else, including a reference that has already been cleared, marks the request Failed
        // instead of leaving it pending.
        var keyPem = er.ServerGeneratedKeyRef;
        if (string.IsNullOrEmpty(keyPem) || !keyPem.StartsWith("-----BEGIN", StringComparison.Ordinal))
        {
            ssr.Status = ScriptSigningStatus.Failed;
            ssr.ErrorMessage = "The signing key was not available after approval (it may have already been consumed).";
            await repo.UpdateAsync(ssr, ct);
            return;
        }

        if (string.IsNullOrEmpty(er.IssuedCertificateSerial))
        {
            ssr.Status = ScriptSigningStatus.Failed;
            ssr.ErrorMessage = "No certificate serial recorded for the approved request.";
            await repo.UpdateAsync(ssr, ct);
            return;
        }

        // The certificate is looked up by the serial recorded on the enrollment request; if it
        // cannot be found, the request fails instead of waiting.
        var issued = await certRepo.GetBySerialAsync(er.IssuedCertificateSerial, ct);
        if (issued == null)
        {
            ssr.Status = ScriptSigningStatus.Failed;
            ssr.ErrorMessage = "The issued signing certificate could not be found.";
            await repo.UpdateAsync(ssr, ct);
            return;
        }

        string chainPem = string.Empty;
        // A chain-building failure is ignored, and signing goes ahead with an empty chain.
        try { chainPem = await engine.BuildChainPemAsync(issued.CertificatePem, ct); } catch { /* best effort */ }

        // The PFX password is 24 random bytes Base64-encoded to 32 characters, and it lives only
        // for this call, which hands the PFX to the signer.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        byte[] pfx;
        try
        {
            // An empty or whitespace chain is passed as null, so the PFX holds only the
            // certificate and the key.
            pfx = engine.ExportPfx(new PfxExportRequest
            {
                CertificatePem = issued.CertificatePem,
                PrivateKeyPem = keyPem,
                ChainPem = string.IsNullOrWhiteSpace(chainPem) ? null : chainPem,
                Password = password,
                FriendlyName = ssr.FileName
            });
        }
        catch (Exception ex)
        {
            ssr.Status = ScriptSigningStatus.Failed;
            ssr.ErrorMessage = "Failed to assemble the signing PFX: " + ex.Message;
            await repo.UpdateAsync(ssr, ct);
            return;
        }

        // If signing fails, the signer's own error text is kept for the client.
        var result = PowerShellScriptSigner.Sign(ssr.ScriptContent, pfx, password, ssr.FileName, chainPem);
        if (!result.Succeeded)
        {
            ssr.Status = ScriptSigningStatus.Failed;
            ssr.ErrorMessage = result.Error;
            await repo.UpdateAsync(ssr, ct);
            return;
        }

        // Success records the signed text, the time and the issued certificate before the key
        // reference is cleared, so a failure while clearing it still leaves the request Approved.
        ssr.SignedScriptContent = result.SignedScript;
        ssr.Status = ScriptSigningStatus.Approved;
        ssr.SignedAt = DateTime.UtcNow;
        ssr.CertificateSerial = issued.SerialNumber;
        ssr.IssuedCertificateId = issued.Id;
        await repo.UpdateAsync(ssr, ct);

        // The throwaway key has been consumed; don't leave it on the enrollment request.
        er.ServerGeneratedKeyRef = null;
        await enrollRepo.UpdateAsync(er, ct);
    }

    /// <summary>
    /// Deletion errors are swallowed so that cleanup cannot replace the error response the caller
    /// is about to return.
    /// </summary>
    private static async Task SafeDeleteKey(IKeyStorageProvider keyStorage, string keyRef, CancellationToken ct)
    {
        try { await keyStorage.DeleteKeyAsync(keyRef, ct); } catch { /* best effort */ }
    }

    /// <summary>
    /// Projects a request for the client without the script content; canDownload mirrors only the
    /// status half of the download endpoint's check.
    /// </summary>
    private static object Map(ScriptSigningRequest r) => new
    {
        id = r.Id, fileName = r.FileName, status = r.Status.ToString(), certificateSerial = r.CertificateSerial, errorMessage = r.ErrorMessage, createdAt = r.CreatedAt, signedAt = r.SignedAt,
        canDownload = r.Status == ScriptSigningStatus.Approved
    };
}
