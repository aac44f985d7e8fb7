/*
 * Maps every JSON and file-download route that the management console and the self-service portal
 * call, all under the /bff prefix. MapBffEndpoints registers each route as a lambda or local
 * function. Each one takes repositories and services from dependency injection, checks the request
 * against current stored state, makes one change, writes an audit record with the actor from
 * ActorOf and the address from ClientIpOf, and returns an IResult. Operator routes sit on a group
 * that needs the teldabex:console policy, while portal and tool routes sit on a group that only
 * needs a signed-in user, and a few routes stack the teldabex:admin policy on top. Private helpers
 * at the end build text downloads, generate challenge passwords and describe per-field changes for
 * audit records.
 */
using System.Net;
using System.Security.Claims;
using Fido2NetLib;
using Syvanex.TeldaBex.Web.Infrastructure;
using Syvanex.TeldaBex.Web.Infrastructure.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Serilog.Events;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Domain;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Validation;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>Cookie-authenticated backend-for-frontend endpoints for the management UI.</summary>
public static partial class BffEndpoints
{
    /// <summary>
    /// Call this once on the built WebApplication before it starts serving. It only registers
    /// routes and starts no work itself; each handler runs per request with that request's scoped
    /// services, such as the DbContext and the repositories.
    /// </summary>
    public static void MapBffEndpoints(this WebApplication app)
    {
        // Both groups use the same /bff prefix, so a route's access rule depends on which group it
        // is mapped on, not on its path. The operator group demands the teldabex:console policy,
        // while the self-service group only needs an authenticated user. A route that calls
        // RequireAuthorization again must satisfy that policy as well as its group's.
        var bff = app.MapGroup("/bff").RequireAuthorization("teldabex:console");
        // Signed-in console users' own data: the read-only user-portal pages.
        var bffSelf = app.MapGroup("/bff").RequireAuthorization();

        // Dashboard
        bff.MapGet("/dashboard", async (
            ICertificateRepository certificates,
            IDeviceRepository devices,
            IEnrollmentRequestRepository enrollments,
            INotificationRepository notifications,
            ICaRepository cas,
            ISystemSettingsRepository settings,
            TeldaBexDbContext db,
            CancellationToken ct) =>
        {
            // One timestamp serves every count below, so they all agree on "now". The warning
            // window ends 30 days after it: an issued certificate whose NotAfter is 29 days away
            // counts as expiring, and one 31 days away does not.
            var now = DateTime.UtcNow;
            var warningWindow = now.AddDays(30);
            // Each count is a separate awaited query, run one after another on the same DbContext,
            // because EF Core does not allow concurrent operations on one context. For recent
            // issuances, Take(10) is applied before the inner joins to templates and authorities.
            // A certificate whose template or CA row cannot be joined therefore drops out, and the
            // list can hold fewer than ten entries.
            var dashboard = new TeldaBex.Core.Contracts.Dashboard.DashboardDto(
                IssuedCount: await db.Certificates.CountAsync(c => c.Status == CertificateStatus.Issued, ct),
                ExpiringCount: await db.Certificates.CountAsync(c => c.Status == CertificateStatus.Issued && c.NotAfter! <= warningWindow, ct),
                ExpiredCount: await db.Certificates.CountAsync(c => c.Status == CertificateStatus.Expired || (c.Status == CertificateStatus.Issued && c.NotAfter! < now), ct),
                RevokedCount: await db.Certificates.CountAsync(c => c.Status == CertificateStatus.Revoked, ct),
                SuspendedCount: await db.Certificates.CountAsync(c => c.Status == CertificateStatus.Suspended, ct),
                AgentCount: await db.Devices.CountAsync(d => d.Status == DeviceStatus.Active, ct),
                DisabledAgentCount: await db.Devices.CountAsync(d => d.Status == DeviceStatus.Disabled, ct),
                PendingEnrollments: await db.EnrollmentRequests.CountAsync(r => r.Status == EnrollmentRequestStatus.Pending, ct),
                UnreadAlerts: await db.Notifications.CountAsync(n => !n.IsRead, ct),
                RecentIssuances: (await db.Certificates
                    .Where(c => c.Status == CertificateStatus.Issued)
                    .OrderByDescending(c => c.IssuedAt!)
                    .ThenByDescending(c => c.CreatedAt)
                    .Take(10)
                    .Join(db.Templates, c => c.TemplateId, t => t.Id, (c, t) => new { c, t })
                    .Join(db.CertificationAuthorities, x => x.c.CaId, a => a.Id, (x, a) => new TeldaBex.Core.Contracts.Dashboard.RecentIssuanceDto(x.c.Id, x.c.CommonName, x.t.Name, x.a.DisplayName, x.c.IssuedAt!.Value))
                    .ToListAsync(ct)));
            return Results.Ok(dashboard);
        });

        // Notifications
        bff.MapGet("/alerts", async (INotificationRepository repo, int page = 1, int pageSize = 25, bool onlyUnread = false, CancellationToken ct = default) =>
            Results.Ok(await repo.ListAsync(page, pageSize, onlyUnread, ct)));
        // Answers 204 whenever MarkReadAsync returns without throwing. How an unknown notification
        // id is handled is left to the repository.
        bff.MapPost("/alerts/{id}/read", async (Guid id, INotificationRepository repo, CancellationToken ct) =>
        {
            await repo.MarkReadAsync(id, ct);
            return Results.NoContent();
        });

        // Certificates
        bff.MapGet("/certificates", async (ICertificateRepository repo,
            int page = 1, int pageSize = 25, string? q = null, string? status = null, Guid? templateId = null, Guid? caId = null,
            string? sortBy = null, string? sortDirection = null,
            DateTime? minNotAfter = null, DateTime? maxNotAfter = null, DateTime? minValidFrom = null, DateTime? maxValidFrom = null,
            CancellationToken ct = default) =>
            Results.Ok(await repo.ListAsync(new TeldaBex.Core.Contracts.Certificates.CertificateQuery(page, pageSize, q, status, templateId, caId, sortBy, sortDirection, MinNotAfter: minNotAfter, MaxNotAfter: maxNotAfter, MinValidFrom: minValidFrom, MaxValidFrom: maxValidFrom), ct)));
        // The {id:guid} constraint keeps a non-GUID segment away from this handler entirely:
        // routing answers 404 before any repository call. The same holds for every other
        // guid-constrained route in this file.
        bff.MapGet("/certificates/{id:guid}", async (Guid id, ICertificateRepository repo, CancellationToken ct) =>
            await repo.GetAsync(id, ct) is { } dto ? Results.Ok(dto) : Results.NotFound());
        // Serves the stored PEM text as a download through Content, which encodes it as UTF-8. The
        // .cer route below reads the same stored PEM, so both downloads answer 404 together when
        // no PEM is stored.
        bff.MapGet("/certificates/{id:guid}/pem", async (Guid id, ICertificateRepository repo, CancellationToken ct) =>
            await repo.GetPemAsync(id, ct) is { } pem ? Content(pem, "application/x-pem-file", "certificate.pem") : Results.NotFound());
        // The .cer download is DER, not text. The stored PEM is converted with
        // CertificateFormatting.PemToDer and sent as the application/pkix-cert media type.
        bff.MapGet("/certificates/{id:guid}/cer", async (Guid id, ICertificateRepository repo, CancellationToken ct) =>
        {
            var pem = await repo.GetPemAsync(id, ct);
            return pem is null ? Results.NotFound() : Content(CertificateFormatting.PemToDer(pem), "application/pkix-cert", "certificate.cer");
        });
        // Revoking is idempotent: an already revoked certificate gets 200 without calling the
        // service or writing an audit entry. A suspended certificate is refused with 409 and has
        // to go through the unsuspend route first, so revocation always starts from a
        // non-suspended state. The body is optional, and a missing body passes a null reason to
        // RevokeAsync.
        bff.MapPost("/certificates/{id:guid}/revoke", async (Guid id, RevokeRequest? body, ICertificateRepository repo, EnrollmentService service, HttpContext http, CancellationToken ct) =>
        {
            var cert = await repo.GetAsync(id, ct);
            if (cert is null) return Results.NotFound();
            if (cert.Status == CertificateStatus.Revoked) return Results.Ok();
            if (cert.Status == CertificateStatus.Suspended)
                return Results.Conflict(new { error = "certificate_suspended", message = "This certificate is suspended. Unsuspend it from the Certificate Details page before you can revoke it." });
            var (operatorName, operatorId) = ActorOf(http);
            await service.RevokeAsync(id, operatorName, operatorId, ClientIpOf(http), body?.Reason, ct);
            return Results.Ok();
        });
        // Mirrors revoke. Suspending a suspended certificate is a 200 no-op, and a revoked
        // certificate is refused with 409, so this route never moves a certificate out of Revoked.
        bff.MapPost("/certificates/{id:guid}/suspend", async (Guid id, SuspendRequest? body, ICertificateRepository repo, EnrollmentService service, HttpContext http, CancellationToken ct) =>
        {
            var cert = await repo.GetAsync(id, ct);
            if (cert is null) return Results.NotFound();
            if (cert.Status == CertificateStatus.Suspended) return Results.Ok();
            if (cert.Status == CertificateStatus.Revoked)
                return Results.Conflict(new { error = "certificate_revoked", message = "A revoked certificate cannot be suspended." });
            var (operatorName, operatorId) = ActorOf(http);
            await service.SuspendAsync(id, operatorName, operatorId, ClientIpOf(http), body?.Reason, ct);
            return Results.Ok();
        });
        // Nothing is signed until the validator has checked the CSR against the chosen template,
        // CA, requested SANs and key parameters. Only the SANs the validator hands back in
        // validation.Sans, not request.Sans, go into SignCsrAsync. The nulls in ValidationBackend
        // are positions this console route leaves empty.
        bff.MapPost("/certificates/sign-csr", async (SignCsrRequest request, ITemplateRepository templates, ICaRepository cas, EnrollmentService service, HttpContext http, CancellationToken ct) =>
        {
            // A fresh validator is built per request from the template and CA repositories. It
            // uses the IP, e-mail and URI normalisers from Policies, so the SANs it returns are in
            // the form those helpers produce.
            var validator = new EnrollmentRequestValidator(templates, cas, Policies.IsIpAddress, Policies.NormaliseEmail, Policies.NormaliseUri);
            var validation = await validator.ValidateCsrAsync(request.CsrPem, new EnrollmentRequestValidator.ValidationBackend(
                request.TemplateId, request.E, request.CaId, request.Sans, request.KeyAlgorithm,
                null, null, null, null, null, request.PublicKeyAlgorithm, request.PublicKeySize, request.PublicKeyQ,
                request.DnParameters), ct);
            // A validation failure becomes 400 with the validator's code and message. An issuance
            // failure also becomes 400 and adds the error's details. Only a clean result is
            // returned whole with 200.
            if (validation.Error is not null)
                return Results.BadRequest(new { error = validation.Error.Code, message = validation.Error.Message });
            var (operatorName, operatorId) = ActorOf(http);
            var result = await service.SignCsrAsync(request.TemplateId, request.CaId, request.E, validation.Sans!, request.CsrPem,
                request.KeyOperations, request.Description, operatorName, operatorId, ClientIpOf(http), ct);
            if (result.IssuanceError is not null)
                return Results.BadRequest(new { error = result.IssuanceError.Code, message = result.IssuanceError.Message, details = result.IssuanceError.Details });
            return Results.Ok(result);
        });
        // Only a Suspended certificate is changed. Any other status, Revoked included, returns 200
        // with no service call and no audit entry, so repeating the request is harmless.
        bff.MapPost("/certificates/{id:guid}/unsuspend", async (Guid id, ICertificateRepository repo, EnrollmentService service, HttpContext http, CancellationToken ct) =>
        {
            var cert = await repo.GetAsync(id, ct);
            if (cert is null) return Results.NotFound();
            if (cert.Status != CertificateStatus.Suspended)
                return Results.Ok();
            var (operatorName, operatorId) = ActorOf(http);
            await service.UnsuspendAsync(id, operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok();
        });

        // Devices
        bff.MapGet("/devices", async (IDeviceRepository repo, int page = 1, int pageSize = 25, string? status = null, CancellationToken ct = default) =>
            Results.Ok(await repo.ListAsync(page, pageSize, status, ct)));

        // Enrollment approvals & scripts
        bff.MapGet("/enrollments/pending", async (IEnrollmentRequestRepository repo, IScriptSigningRequestRepository scripts, int page = 1, int pageSize = 25, CancellationToken ct = default) =>
        {
            // The page of pending requests is loaded first. The script signing modes for exactly
            // those ids are then fetched in one batched call, not row by row. Only the items are
            // returned; the page's paging fields are not part of the response.
            var result = await repo.ListPendingAsync(page, pageSize, ct);
            var scriptModes = await scripts.GetSigningModeByIdsAsync(result.Items.Select(r => r.Id).Distinct(), ct);
            // A request with no stored script mode defaults to Embedded, so the second DTO
            // argument is false only when the stored mode is Dual. Example: ids A and B, with only
            // B stored as Dual, give true for A and false for B. The hostname falls back to the
            // requested subject, a Guid.Empty device id becomes null, a missing reason becomes an
            // empty string, and the status is sent in lower case.
            return Results.Ok(result.Items.Select(r => new PendingEnrollmentDto(
                r.Id,
                scriptModes.GetValueOrDefault(r.Id, ScriptSigningMode.Embedded) != ScriptSigningMode.Dual,
                r.TemplateName,
                r.RequestedSubject,
                r.WindowsHostname ?? r.RequestedSubject,
                r.OsFriendlyName,
                r.OsVersion,
                r.DeviceId == Guid.Empty ? null : r.DeviceId,
                r.RequestedSans,
                r.RequestReason ?? string.Empty,
                r.Status.ToLowerFast(),
                r.ApprovalRuleId,
                r.ApprovalRuleName,
                r.CreatedAt)));
        });
        // A script whose mode equals Dual, ignoring case, is answered with 404 and a
        // certificate_only body, matching the message that there is nothing to download. Any other
        // mode serves the stored base64 text as a text/plain file under the stored file name.
        bff.MapGet("/enrollments/{id:guid}/script", async (Guid id, IScriptSigningRequestRepository repo, CancellationToken ct) =>
        {
            var script = await repo.GetScriptAsync(id, ct);
            if (script is null) return Results.NotFound();
            if (string.Equals(script.Mode, ScriptSigningMode.Dual, StringComparison.OrdinalIgnoreCase))
                return Results.NotFound(new { error = "certificate_only", message = "This script is certificate-only — public key only, no signing. Nothing to download." });
            return Content(script.ScriptBase64, "text/plain", script.ScriptFileName);
        });
        // Approval happens in two steps. First the request must still be Pending, otherwise 409.
        // Then a private credential is issued from the request's template, CA, SANs and key
        // operations, with the body's optional validity, key size and key algorithm as overrides.
        // ApproveAsync runs only after that issuance succeeds, and it receives the credential's
        // OperationId. A null from ApproveAsync means the request stopped being pending between
        // the two steps, and the answer is 409. On success the PFX, its file name, password and
        // password expiry go back in the 200 body.
        bff.MapPost("/enrollments/{id:guid}/approve", async (Guid id, ApproveRequest? body, EnrollmentService service, PrivateCertificateService privateCertificates, IEnrollmentRequestRepository requests, HttpContext http, CancellationToken ct) =>
        {
            var request = await requests.GetAsync(id, ct);
            if (request is null) return Results.NotFound();
            if (request.Status != EnrollmentRequestStatus.Pending)
                return Results.Conflict(new { error = "request_not_pending", message = $"This enrollment request is already {request.Status}." });

            var (operatorName, operatorId) = ActorOf(http);
            // The SANs are joined into one comma-and-space separated string, so ["a", "b"] becomes
            // "a, b". The approval argument comes from
            // PrivateCertificateService.ApprovalForClaimedEnrollment, and the byte array argument
            // is empty. The operator name travels separately from the request record.
            var (credential, error) = await privateCertificates.IssueAsync(new IssuePrivateCertificateRequest(
                request.TemplateId, request.CaId, string.Join(", ", request.Sans), request.KeyOperations,
                PrivateCertificateService.ApprovalForClaimedEnrollment(), request.RequestReason, body?.Comment,
                body?.ValidityDays, body?.KeySize, body?.KeyAlgorithm, operatorId, Array.Empty<byte>(), ct), operatorName);
            if (error is not null)
                return Results.BadRequest(new { error = error.Code, message = error.Message, details = error.Details });

            // The ApproveResultInput carries only the OperationId of the credential just issued;
            // every other position is null.
            var result = await service.ApproveAsync(id, new TeldaBex.Core.Contracts.Enrollment.ApproveResultInput(
                null, credential!.OperationId, null, null, null, null, null, null, null, null),
                operatorName, operatorId, ClientIpOf(http), body?.Comment, ct);
            return result is not null
                ? Results.Ok(new
                {
                    status = result.Status.ToLowerFast(),
                    certificateId = result.CertificateId,
                    pfxBase64 = credential.PfxBase64,
                    pfxFileName = credential.PfxFileName,
                    password = credential.Password,
                    passwordExpiresAt = credential.PasswordExpiresAt,
                })
                : Results.Conflict(new { error = "request_not_pending", message = "This enrollment request is no longer pending." });
        });
        // The body is a non-nullable parameter, so minimal APIs require it; the comment it carries
        // goes to RejectAsync. There is no prior existence or status check here: any null from
        // RejectAsync is reported as 409 request_not_pending.
        bff.MapPost("/enrollments/{id:guid}/reject", async (Guid id, RejectRequest body, EnrollmentService service, HttpContext http, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http);
            var result = await service.RejectAsync(id, body.Comment, operatorName, operatorId, ClientIpOf(http), ct);
            return result is not null
                ? Results.Ok(new { status = result.Status.ToLowerFast() })
                : Results.Conflict(new { error = "request_not_pending", message = "This enrollment request is no longer pending." });
        });

        // Certification Authorities
        bff.MapGet("/cas", async (ICaRepository repo, CancellationToken ct) => Results.Ok(await repo.ListAsync(ct)));
        // Treats the first authority from ListAsync as the single CA, so which one is returned
        // depends on the repository's ordering. With no authorities the route answers 404.
        bff.MapGet("/ca", async (ICaRepository repo, CancellationToken ct) =>
            (await repo.ListAsync(ct)).FirstOrDefault() is { } first ? Results.Ok(first) : Results.NotFound());
        // Creates a self-signed root authority. The protection password is checked first, and a
        // failure returns 400 with the checker's message. The license is then asked whether one
        // more authority is allowed. When it is not, IsDefault is passed as true whatever the
        // request says. The license outcome is kept in the audit entry as allowAnotherCa.
        bff.MapPost("/cas/root", async (BffCaInitRequest request, ICaEngine caEngine, ICaRepository repo, ILicenseService licenseService, ISystemSettingsRepository systemSettings, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            if (!ValidateProtectionPassword(request.ProtectionPassword, out var passwordError))
                return Results.BadRequest(new { error = "invalid_password", message = passwordError });
            var allowAnotherCa = await LicenseCheck.IsAllowedAsync(licenseService, Capability.CertificationAuthorities, 1, ct);

            var hostname = new Uri(systemSettings.Current().BaseUrl).Host;
            var dns = IPAddress.TryParse(hostname, out _)
                ? Array.Empty<string>()
                : [hostname];
            // A non-blank ProtectionPassword wins; EncryptPrivateKeyPassword is used only when it
            // is blank or missing, and both are trimmed. Example: ProtectionPassword "  " with
            // EncryptPrivateKeyPassword " abc " passes "abc".
            var protectionPassword = request.ProtectionPassword?.Trim();
            // The key scheme string EcPrime256v1 and the hash Sha256 are always passed. When the
            // request omits them, validity defaults to 20 years and the path-length constraint to
            // 0.
            var createdCa = await caEngine.InitialiseAsync(new TeldaBex.Core.Contracts.Cas.CreateCaRequest(
                request.DisplayName, null, null, "EcPrime256v1", "Sha256", null,
                request.ValidityYears ?? 20, request.MaxPathLength ?? 0,
                allowAnotherCa ? request.IsDefault : true, false,
                string.IsNullOrWhiteSpace(protectionPassword) ? request.EncryptPrivateKeyPassword?.Trim() : protectionPassword, null, null, null, null,
                null,
                request.IncludeCrlLink, request.IncludeAiaLink, request.IncludeOcspLink,
                dns, ["127.0.0.1"], [], null, null), ct);
            // Mirroring and auditing run only after InitialiseAsync returns; if it throws, neither
            // happens. The audit goes through RecordSystemAsync, so no operator name or id is
            // passed, only the client address.
            await MirrorCaDefinitionAsync(caEngine, repo, createdCa, ct);
            await audit.RecordSystemAsync(AuditEvents.CaCreated, "CertificationAuthority", createdCa.Id.ToString(),
                new { subject = createdCa.SubjectDn, allowAnotherCa }, ClientIpOf(http), ct);
            return Results.Ok(createdCa);
        });
        bff.MapPost("/ca/initialise", InitialiseCaAsync);
        // Same flow as the root route, with two differences: the parent id goes into the
        // CreateCaRequest, and validity defaults to 10 years instead of 20. The audit entry adds
        // the parent CA id as reported by the created authority.
        bff.MapPost("/cas/{parentId:guid}/intermediate", async (Guid parentId, BffCaInitRequest request, ICaEngine caEngine, ICaRepository repo, ILicenseService licenseService, ISystemSettingsRepository systemSettings, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            if (!ValidateProtectionPassword(request.ProtectionPassword, out var passwordError))
                return Results.BadRequest(new { error = "invalid_password", message = passwordError });
            var allowAnotherCa = await LicenseCheck.IsAllowedAsync(licenseService, Capability.CertificationAuthorities, 1, ct);

            var hostname = new Uri(systemSettings.Current().BaseUrl).Host;
            var dns = IPAddress.TryParse(hostname, out _)
                ? Array.Empty<string>()
                : [hostname];
            var protectionPassword = request.ProtectionPassword?.Trim();
            var createdCa = await caEngine.InitialiseAsync(new TeldaBex.Core.Contracts.Cas.CreateCaRequest(
                request.DisplayName, null, parentId, "EcPrime256v1", "Sha256", null,
                request.ValidityYears ?? 10, request.MaxPathLength ?? 0,
                allowAnotherCa ? request.IsDefault : true, false,
                string.IsNullOrWhiteSpace(protectionPassword) ? request.EncryptPrivateKeyPassword?.Trim() : protectionPassword, null, null, null, null,
                null,
                request.IncludeCrlLink, request.IncludeAiaLink, request.IncludeOcspLink,
                dns, ["127.0.0.1"], [], null, null), ct);
            await MirrorCaDefinitionAsync(caEngine, repo, createdCa, ct);
            await audit.RecordSystemAsync(AuditEvents.CaCreated, "CertificationAuthority", createdCa.Id.ToString(),
                new { subject = createdCa.SubjectDn, parentCaId = createdCa.ParentCaId, allowAnotherCa }, ClientIpOf(http), ct);
            return Results.Ok(createdCa);
        });
        // The null-conditional access and the property pattern fold two cases into one 404: an
        // unknown CA and a CA with no stored certificate PEM.
        bff.MapGet("/cas/{id:guid}/pem", async (Guid id, ICaRepository repo, CancellationToken ct) =>
        {
            var ca = await repo.GetAsync(id, ct);
            return ca?.CertificatePem is { } pem ? Content(pem, "application/x-pem-file", "ca.pem") : Results.NotFound();
        });
        bff.MapGet("/cas/{id:guid}/cer", async (Guid id, ICaRepository repo, CancellationToken ct) =>
        {
            var ca = await repo.GetAsync(id, ct);
            return ca?.CertificatePem is { } pem
                ? Content(CertificateFormatting.PemToDer(pem), "application/pkix-cert", "ca.cer")
                : Results.NotFound();
        });
        // Reject while dependents (CA hierarchy / certificates / approval rules) exist, so a
        // caller can no longer dangle references; surfaced in the UI as a conflict rather
        // than a database error.
        bff.MapDelete("/cas/{id:guid}", async (Guid id, ICaRepository repo, ICertificateRepository certificates, IEnrollmentApprovalRuleRepository approvalRules, ITemplateRepository templates, ICaTrustStore trustStore, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The guards run in a fixed order and each returns before any change. The CA must be
            // Suspended (400), and must have no children, no issued certificates and no approval
            // rules (each 409). Only after all four pass are template references cleared, the row
            // deleted, the certificate removed from the trust store and the audit entry written,
            // so a failed guard leaves everything as it was.
            var ca = await repo.GetAsync(id, ct);
            if (ca is null) return Results.NotFound();
            if (ca.Status != CaLifecycleStatus.Suspended)
                return Results.BadRequest(new { error = "ca_must_be_suspended", message = "Set this Certification Authority to Suspended state before deleting it." });
            if ((await repo.ListChildrenAsync(id, ct)).Count > 0)
                return Results.Conflict(new { error = "ca_has_children", message = "Delete this CA's intermediate authorities first." });
            if (await certificates.CountIssuedByCaAsync(id, ct) > 0)
                return Results.Conflict(new { error = "ca_has_certificates", message = "Delete this CA's issued certificates first." });
            if (await approvalRules.CountByCaAsync(id, ct) > 0)
                return Results.Conflict(new { error = "ca_in_approval_rules", message = "Delete the approval rule(s) using this CA first." });
            // Template references are cleared before the row is deleted, so no template points at
            // the removed authority. The trust-store removal comes after the database delete and
            // takes no cancellation token.
            await templates.ClearCaReferencesAsync(id, ct);
            await repo.DeleteAsync(id, ct);
            await trustStore.RemoveFromTrustStoreAsync(ca.Id);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.CaDeleted, actorUsername, actorId, "CertificationAuthority", ca.Id.ToString(),
                new { subject = ca.SubjectDn, scheme = ca.KeyScheme }, ClientIpOf(http), ct);
            return Results.NoContent();
        });
        // An already-default CA gets 200 with no write and no audit. A suspended CA is refused
        // with 400. A real change answers 204 and writes a DefaultCaChanged record, so a no-op and
        // a change return different success codes.
        bff.MapPost("/cas/{id:guid}/set-default", async (Guid id, ICaRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var ca = await repo.GetAsync(id, ct);
            if (ca is null) return Results.NotFound();
            if (ca.IsDefault) return Results.Ok();
            if (ca.Status == CaLifecycleStatus.Suspended)
                return BadRequest("A suspended certification authority cannot be set as default. Activate it first.");
            await repo.SetDefaultAsync(id, ct);
            // The actor is read through HttpAuth directly here; ActorOf returns the same username
            // and operator id pair.
            await audit.RecordAsync(AuditEvents.DefaultCaChanged, HttpAuth.Username(http), HttpAuth.OperatorId(http),
                "CertificationAuthority", ca.Id.ToString(), new { subject = ca.SubjectDn }, ClientIpOf(http), ct);
            return Results.NoContent();
        });
        // These checks use a snapshot read before the lock. The CA must exist, base_url must be
        // present, and at least one of the CRL, AIA or OCSP link flags must be on, because the
        // base URL only feeds those links. The Uri constructor serves purely as a validator: a
        // relative string throws and is turned into 400.
        bff.MapPut("/cas/{id:guid}/base-url", async (Guid id, UpdateCaBaseUrlRequest request, ICaRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var ca = await repo.GetAsync(id, ct);
            if (ca is null) return Results.NotFound();
            if (request.BaseUrl is null) return BadRequest("base_url is required.");
            if (!ca.ExtensionIncludeCrlLink && !ca.ExtensionIncludeAiaLink && !ca.ExtensionIncludeOcspLink)
                return BadRequest("Base URL is only relevant when at least one of CRL / AIA / OCSP is included on this CA.");
            try { new Uri(request.BaseUrl); } catch { return BadRequest("base_url must be an absolute URL."); }

            var (operatorName, operatorId) = ActorOf(http);
            // Inside CaWriteLock the authority is read again, and every field except the base URL
            // is copied from that fresh read. Changes made by another holder of the lock after the
            // first read are therefore kept, and only the base URL moves. If the CA vanished in
            // between, the route throws.
            await using (await CaWriteLock.WaitAsync("console", ct))
            {
                var current = await repo.GetAsync(id, ct) ?? throw new InvalidOperationException("Certification authority not found.");
                await repo.UpdateAsync(id, new TeldaBex.Core.Contracts.Cas.UpdateCaMetadataInput(
                    current.ExtensionCdpDns, current.ExtensionCdpIps, current.ExtensionAiaDns, current.ExtensionAiaIps,
                    current.OcspDns, current.OcspIps, request.BaseUrl,
                    current.CustomCrlPath, current.CustomAiaPath, current.CustomOcspPath,
                    current.ValidityYears, current.MaxPathLength, current.KeyUsageFlags,
                    current.ExtensionIncludeCrlLink, current.ExtensionIncludeAiaLink, current.ExtensionIncludeOcspLink), ct);
            }
            // The audit's previous value comes from the read taken before the lock, which is the
            // value the caller saw when the request arrived.
            await audit.RecordAsync(AuditEvents.CaSettingsUpdated, operatorName, operatorId,
                "CertificationAuthority", ca.Id.ToString(), new { changed = "baseUrl", previous = ca.ExtensionBaseUrl, updated = request.BaseUrl }, ClientIpOf(http), ct);
            return Results.NoContent();
        }).RequireAuthorization();
        bff.MapGet("/ca/pem", GetDefaultCaPemAsync);
        bff.MapGet("/ca/cer", GetDefaultCaCerAsync);
        // This route acts on the first listed CA and is a 200 no-op when there is none. Its guards
        // are the suspended state (400) and child authorities (409). After them it deletes the row
        // and writes the audit entry directly, answering 200 rather than the 204 of the id-based
        // delete.
        bff.MapDelete("/ca", async (TeldaBex.Core.Abstractions.ICaRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var ca = (await repo.ListAsync(ct)).FirstOrDefault();
            if (ca is null)
                return Results.Ok();
            if (ca.Status != CaLifecycleStatus.Suspended)
                return Results.BadRequest(new { error = "ca_must_be_suspended", message = "Set this Certification Authority to Suspended state before deleting it." });
            if ((await repo.ListChildrenAsync(ca.Id, ct)).Count > 0)
                return Results.Conflict(new { error = "ca_has_children", message = "Delete this CA's intermediate authorities first." });
            await repo.DeleteAsync(ca.Id, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.CaDeleted, actorUsername, actorId, "CertificationAuthority", ca.Id.ToString(),
                new { subject = ca.SubjectDn, scheme = ca.KeyScheme }, ClientIpOf(http), ct);
            return Results.Ok();
        });

        // Audit log
        bff.MapGet("/audit", async (IAuditRepository repo, int page = 1, int pageSize = 50, string? q = null, string? actor = null, CancellationToken ct = default) =>
            Results.Ok(await repo.ListAsync(page, pageSize, q, actor, ct)));

        // Console domain membership snapshot for the Console Settings page.
        bff.MapGet("/server/domain-membership", (IDomainMembership membership) => Results.Ok(membership.Snapshot()));

        // Templates
        bff.MapGet("/templates", async (ITemplateRepository repo, CancellationToken ct) => Results.Ok(await repo.ListAsync(ct)));
        bff.MapGet("/templates/active", async (ITemplateRepository repo, CancellationToken ct) => Results.Ok(await repo.ListActiveAsync(ct)));
        // Policy validation sees the raw request together with the current domain membership
        // snapshot. Any error string becomes 400 and nothing is stored. The record is stored only
        // after defaults have been filled in for blank mode and version fields.
        bff.MapPost("/templates", async (CreateTemplateRequest request, ITemplateRepository repo, IAuditRepository audit, IDomainMembership membership, HttpContext http, CancellationToken ct) =>
        {
            var policyError = await TemplatePolicyValidation.ValidateAsync(
                request.SubjectDnPattern, request.SanRules, request.ValidityYears, request.KeyAlgorithmFlags, request.KeySizeFlags, request.CertificatePartition, request.IsForUsers,
                request.CryptographyApiCngAllowed, request.CryptographyApiLegacyAllowed, request.ExpiredCsrKeyWithExpiredPublicKey, request.ExpiredCsrKeyWithoutExpiredPublicKey, request.ExpiredCsrKeyWhitelistAlgorithmOids,
                request.SubjectDnMode, request.SubjectDnSyntax, request.DnPatternParserVersion, request.DnParamsSchemaVersion,
                request.SanSource, request.SanRuleMultiEntries, request.SanParams, request.ExtensionSchemaVersion,
                request.KeyAlgorithmListRev, request.KeyAlgorithmListResolvedSize, request.KeyAlgorithmListResolvedQ,
                request.ValidityMaxHours, request.CrlPublishHours, request.IssuanceFloorHours, request.KeyTypeMinOverrides,
                request.EstEndpointIds, request.ScepEndpointIds, membership.Snapshot(), ct);
            if (policyError is not null)
                return BadRequest(policyError);
            // Blank strings are replaced with defaults and non-blank strings are trimmed.
            // SubjectDnMode falls back to Literal, SubjectDnSyntax to Rfc4514, the DN pattern
            // parser field to "3", and the DN params schema, extension schema and key algorithm
            // list revision fields to "1". Example: SubjectDnSyntax "  " is stored as Rfc4514, and
            // " x " as "x". The validation above saw the untrimmed values.
            var template = await repo.CreateAsync(request with
            {
                SubjectDnMode = string.IsNullOrWhiteSpace(request.SubjectDnMode) ? TeldaBex.Core.Domain.SubjectDnModes.Literal : request.SubjectDnMode!.Trim(),
                SubjectDnSyntax = string.IsNullOrWhiteSpace(request.SubjectDnSyntax) ? TeldaBex.Core.Domain.DnSyntaxes.Rfc4514 : request.SubjectDnSyntax!.Trim(),
                DnPatternParserVersion = string.IsNullOrWhiteSpace(request.DnPatternParserVersion) ? "3" : request.DnPatternParserVersion!.Trim(),
                DnParamsSchemaVersion = string.IsNullOrWhiteSpace(request.DnParamsSchemaVersion) ? "1" : request.DnParamsSchemaVersion!.Trim(),
                SanSource = request.SanSource,
                SanRuleMultiEntries = request.SanRuleMultiEntries,
                SanParams = request.SanParams,
                ExtensionSchemaVersion = string.IsNullOrWhiteSpace(request.ExtensionSchemaVersion) ? "1" : request.ExtensionSchemaVersion!.Trim(),
                KeyAlgorithmListRev = string.IsNullOrWhiteSpace(request.KeyAlgorithmListRev) ? "1" : request.KeyAlgorithmListRev!.Trim(),
                KeyAlgorithmListResolvedSize = request.KeyAlgorithmListResolvedSize,
                KeyAlgorithmListResolvedQ = request.KeyAlgorithmListResolvedQ,
                ValidityMaxHours = request.ValidityMaxHours,
                CrlPublishHours = request.CrlPublishHours,
                IssuanceFloorHours = request.IssuanceFloorHours,
                KeyTypeMinOverrides = request.KeyTypeMinOverrides,
            }, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.TemplateCreated, actorUsername, actorId, "CertificateTemplate", template.Id.ToString(),
                new { name = template.Name, productCode = template.ProductCode, isActive = template.IsActive }, ClientIpOf(http), ct);
            return Results.Ok(template);
        });
        // The policy check runs before the existence check, so an invalid body for an unknown id
        // answers 400, not 404. The previous record is kept so the audit entry can report each
        // field that changed.
        bff.MapPut("/templates/{id:guid}", async (Guid id, UpdateTemplateRequest request, ITemplateRepository repo, IAuditRepository audit, IDomainMembership membership, HttpContext http, CancellationToken ct) =>
        {
            var policyError = await TemplatePolicyValidation.ValidateAsync(
                request.SubjectDnPattern, request.SanRules, request.ValidityYears, request.KeyAlgorithmFlags, request.KeySizeFlags, request.CertificatePartition, request.IsForUsers,
                request.CryptographyApiCngAllowed, request.CryptographyApiLegacyAllowed, request.ExpiredCsrKeyWithExpiredPublicKey, request.ExpiredCsrKeyWithoutExpiredPublicKey, request.ExpiredCsrKeyWhitelistAlgorithmOids,
                request.SubjectDnMode, request.SubjectDnSyntax, request.DnPatternParserVersion, request.DnParamsSchemaVersion,
                request.SanSource, request.SanRuleMultiEntries, request.SanParams, request.ExtensionSchemaVersion,
                request.KeyAlgorithmListRev, request.KeyAlgorithmListResolvedSize, request.KeyAlgorithmListResolvedQ,
                request.ValidityMaxHours, request.CrlPublishHours, request.IssuanceFloorHours, request.KeyTypeMinOverrides,
                request.EstEndpointIds, request.ScepEndpointIds, membership.Snapshot(), ct);
            if (policyError is not null)
                return BadRequest(policyError);
            var previous = await repo.GetAsync(id, ct);
            if (previous is null) return Results.NotFound();
            // Defaulting works exactly as on create. A blank mode or version in an update
            // therefore resets to the default instead of keeping the stored value.
            var template = await repo.UpdateAsync(id, request with
            {
                SubjectDnMode = string.IsNullOrWhiteSpace(request.SubjectDnMode) ? TeldaBex.Core.Domain.SubjectDnModes.Literal : request.SubjectDnMode!.Trim(),
                SubjectDnSyntax = string.IsNullOrWhiteSpace(request.SubjectDnSyntax) ? TeldaBex.Core.Domain.DnSyntaxes.Rfc4514 : request.SubjectDnSyntax!.Trim(),
                DnPatternParserVersion = string.IsNullOrWhiteSpace(request.DnPatternParserVersion) ? "3" : request.DnPatternParserVersion!.Trim(),
                DnParamsSchemaVersion = string.IsNullOrWhiteSpace(request.DnParamsSchemaVersion) ? "1" : request.DnParamsSchemaVersion!.Trim(),
                SanSource = request.SanSource,
                SanRuleMultiEntries = request.SanRuleMultiEntries,
                SanParams = request.SanParams,
                ExtensionSchemaVersion = string.IsNullOrWhiteSpace(request.ExtensionSchemaVersion) ? "1" : request.ExtensionSchemaVersion!.Trim(),
                KeyAlgorithmListRev = string.IsNullOrWhiteSpace(request.KeyAlgorithmListRev) ? "1" : request.KeyAlgorithmListRev!.Trim(),
                KeyAlgorithmListResolvedSize = request.KeyAlgorithmListResolvedSize,
                KeyAlgorithmListResolvedQ = request.KeyAlgorithmListResolvedQ,
                ValidityMaxHours = request.ValidityMaxHours,
                CrlPublishHours = request.CrlPublishHours,
                IssuanceFloorHours = request.IssuanceFloorHours,
                KeyTypeMinOverrides = request.KeyTypeMinOverrides,
            }, ct);
            var (actorUsername, actorId) = ActorOf(http);
            // Each entry under changed is null when FieldChange finds the old and new values
            // equal, so only fields that moved carry a previous/current pair. The name, product
            // code and active flag are always written at the top level.
            await audit.RecordAsync(AuditEvents.TemplateUpdated, actorUsername, actorId, "CertificateTemplate", template.Id.ToString(),
                new
                {
                    name = template.Name,
                    productCode = template.ProductCode,
                    isActive = template.IsActive,
                    changed = new
                    {
                        name = FieldChange(previous.Name, template.Name),
                        productCode = FieldChange(previous.ProductCode, template.ProductCode),
                        activeDirectoryDomainId = FieldChange(previous.ActiveDirectoryDomainId, template.ActiveDirectoryDomainId),
                        isActive = FieldChange(previous.IsActive, template.IsActive),
                        subjectDnPattern = FieldChange(previous.SubjectDnPattern, template.SubjectDnPattern),
                        sanRules = FieldChange(previous.SanRules, template.SanRules),
                        keyAlgorithmFlags = FieldChange(previous.KeyAlgorithmFlags, template.KeyAlgorithmFlags),
                        keySizeFlags = FieldChange(previous.KeySizeFlags, template.KeySizeFlags),
                        validityYears = FieldChange(previous.ValidityYears, template.ValidityYears),
                        certificatePartition = FieldChange(previous.CertificatePartition, template.CertificatePartition),
                        isForUsers = FieldChange(previous.IsForUsers, template.IsForUsers),
                        subjectDnMode = FieldChange(previous.SubjectDnMode, template.SubjectDnMode),
                        subjectDnSyntax = FieldChange(previous.SubjectDnSyntax, template.SubjectDnSyntax),
                        dnPatternParserVersion = FieldChange(previous.DnPatternParserVersion, template.DnPatternParserVersion),
                        dnParamsSchemaVersion = FieldChange(previous.DnParamsSchemaVersion, template.DnParamsSchemaVersion),
                        sanSource = FieldChange(previous.SanSource, template.SanSource),
                        sanRuleMultiEntries = FieldChange(previous.SanRuleMultiEntries, template.SanRuleMultiEntries),
                        sanParams = FieldChange(previous.SanParams, template.SanParams),
                        extensionSchemaVersion = FieldChange(previous.ExtensionSchemaVersion, template.ExtensionSchemaVersion),
                        keyAlgorithmListRev = FieldChange(previous.KeyAlgorithmListRev, template.KeyAlgorithmListRev),
                        validityMaxHours = FieldChange(previous.ValidityMaxHours, template.ValidityMaxHours),
                        crlPublishHours = FieldChange(previous.CrlPublishHours, template.CrlPublishHours),
                        issuanceFloorHours = FieldChange(previous.IssuanceFloorHours, template.IssuanceFloorHours),
                        estEndpointIds = FieldChange(previous.EstEndpointIds, template.EstEndpointIds),
                        scepEndpointIds = FieldChange(previous.ScepEndpointIds, template.ScepEndpointIds),
                    },
                }, ClientIpOf(http), ct);
            return Results.Ok(template);
        });
        // Refused with 409 while any certificate still uses the template. The template is read
        // first so the audit entry can name it after deletion.
        bff.MapDelete("/templates/{id:guid}", async (Guid id, ITemplateRepository repo, ICertificateRepository certificates, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var deleted = await repo.GetAsync(id, ct);
            if (deleted is null) return Results.NotFound();
            if (await certificates.IsTemplateInUseAsync(id, ct))
                return Results.Conflict(new { error = "template_in_use", message = "This template has issued certificates and cannot be deleted." });
            await repo.DeleteAsync(id, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.TemplateDeleted, actorUsername, actorId, "CertificateTemplate", deleted.Id.ToString(),
                new { name = deleted.Name, productCode = deleted.ProductCode }, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // Enrollment approval rules
        bff.MapGet("/approval-rules", async (IEnrollmentApprovalRuleRepository repo, CancellationToken ct) => Results.Ok(await repo.ListAsync(ct)));
        bff.MapGet("/approval-rules/{id:guid}", async (Guid id, IEnrollmentApprovalRuleRepository repo, CancellationToken ct) =>
            await repo.GetAsync(id, ct) is { } rule ? Results.Ok(rule) : Results.NotFound());
        // The validator gets no rule id on create. The license is then asked whether one more
        // auto-approval rule is allowed. When it is not, the create still goes ahead, but IsActive
        // is forced to true.
        bff.MapPost("/approval-rules", async (CreateApprovalRuleRequest request, IEnrollmentApprovalRuleRepository repo, ITemplateRepository templates, ICaRepository cas, ILicenseService licenseService, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var error = await ApprovalRuleValidator.ValidateAsync(request.Source, request.TargetCaId, request.ApprovalCondition, request.Name, templates, cas, ct: ct);
            if (error is not null) return BadRequest(error);
            var allowMultiple = await LicenseCheck.IsAllowedAsync(licenseService, Capability.AutoApprovalRules, 1, ct);
            var rule = await repo.CreateAsync(request with { IsActive = allowMultiple ? request.IsActive : true }, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ApprovalRuleCreated, actorUsername, actorId, "ApprovalRule", rule.Id.ToString(),
                new { name = rule.Name, source = rule.Source, action = rule.Action, priority = rule.Priority }, ClientIpOf(http), ct);
            return Results.Ok(rule);
        });
        // Unlike template update, existence is checked before validation here, so an unknown id
        // answers 404 whatever the body holds. The rule id is passed to the validator.
        bff.MapPut("/approval-rules/{id:guid}", async (Guid id, UpdateApprovalRuleRequest request, IEnrollmentApprovalRuleRepository repo, ITemplateRepository templates, ICaRepository cas, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var previous = await repo.GetAsync(id, ct);
            if (previous is null) return Results.NotFound();
            var error = await ApprovalRuleValidator.ValidateAsync(request.Source, request.TargetCaId, request.ApprovalCondition, request.Name, templates, cas, id, ct);
            if (error is not null) return BadRequest(error);
            var rule = await repo.UpdateAsync(id, request, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ApprovalRuleUpdated, actorUsername, actorId, "ApprovalRule", rule.Id.ToString(),
                new { name = rule.Name, source = rule.Source, action = rule.Action, priority = rule.Priority }, ClientIpOf(http), ct);
            return Results.Ok(rule);
        });
        // The rule is read before deletion so its name, source and action can still be written to
        // the audit entry.
        bff.MapDelete("/approval-rules/{id:guid}", async (Guid id, IEnrollmentApprovalRuleRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var deleted = await repo.GetAsync(id, ct);
            if (deleted is null) return Results.NotFound();
            await repo.DeleteAsync(id, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ApprovalRuleDeleted, actorUsername, actorId, "ApprovalRule", deleted.Id.ToString(),
                new { name = deleted.Name, source = deleted.Source, action = deleted.Action }, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // Admin agents
        bff.MapGet("/agents", async (IDeviceRepository deviceRepo, ICertificateRepository certRepo, int page = 1, int pageSize = 25, string? status = null, Guid? groupId = null, bool unassigned = false, string? installedProduct = null, string? tags = null, string? policyState = null, CancellationToken ct = default) =>
        {
            // tags=a,,b yields ["a","b"] because empty entries are dropped, and with no tags
            // parameter the list is null. installedProduct and policyState are trimmed, and a
            // blank result becomes null, so "  " means no filter.
            var tagList = tags?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            var result = await deviceRepo.ListAsync(page, pageSize, status, groupId, unassigned, installedProduct?.Trim() is { Length: > 0 } ip ? ip : null, tagList, policyState?.Trim() is { Length: > 0 } ps ? ps : null, ct);
            // Health is loaded in one batch for the ids on this page only. It is returned as a
            // separate map next to the paging fields, not merged into each item.
            var deviceIds = result.Items.Select(d => d.Id).Distinct();
            var health = await certRepo.GetAgentHealthAsync(deviceIds, ct);
            return Results.Ok(new { items = result.Items, total = result.Total, page = result.Page, pageSize = result.PageSize, health });
        });

        // Lightweight per-device summary driving the tab counter badges —
        // deliberately not tied to the paginated list query, so badge counts
        // are identical no matter which grouping the list is rendering.
        bff.MapGet("/agents/summary", async (IDeviceRepository deviceRepo, CancellationToken ct) =>
            Results.Ok(await deviceRepo.ListBadgeSummaryAsync(ct)));

        // Per-device detail card — fully populated with no second round trip from the UI.
        bff.MapGet("/agents/{id:guid}", async (Guid id, IDeviceRepository deviceRepo, ICertificateRepository certRepo, CancellationToken ct) =>
        {
            // The single device's health comes from the same batch call given one id. When the
            // batch has no entry for it, health is null in the response.
            var detail = await deviceRepo.GetDetailAsync(id, ct);
            if (detail is null) return Results.NotFound();
            var health = await certRepo.GetAgentHealthAsync([id], ct);
            return Results.Ok(new { item = detail, health = health.GetValueOrDefault(id) });
        });
        // Manual disable until further notice.
        bff.MapPost("/agents/{id:guid}/disable", async (Guid id, IDeviceRepository deviceRepo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // A false from DisableAsync is reported as 404. After a successful disable,
            // revoked-credential reconciliation runs with no HTTP client, no logger and
            // CancellationToken.None, so a client disconnect cannot cancel it partway. The audit
            // entry is written after it.
            var (operatorName, operatorId) = ActorOf(http);
            var ok = await deviceRepo.DisableAsync(id, operatorName, ct);
            if (!ok) return Results.NotFound();
            await AgentEnrollmentSettings.ReconcileRevokedCredentialsAsync(
                    deviceRepo, httpClient: null, logger: null, CancellationToken.None);
            await audit.RecordAsync(AuditEvents.DeviceDisabled, operatorName, operatorId, "Device", id.ToString(), null, ClientIpOf(http), ct);
            return Results.NoContent();
        });
        // Undoes a manual disable. A device blocked by a revoked or suspended
        // credential cannot be re-enabled this way and returns a conflict.
        bff.MapPost("/agents/{id:guid}/enable", async (Guid id, IDeviceRepository deviceRepo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Every false from EnableAsync is reported as 409 revocation_blocked. This route
            // writes no audit entry.
            var (operatorName, operatorId) = ActorOf(http);
            return await deviceRepo.EnableAsync(id, operatorName, ct)
                ? Results.NoContent()
                : Results.Conflict(new { error = "revocation_blocked", message = "This Agent cannot be re-enabled while one of its credentials is revoked or suspended — resolve that certificate first." });
        });
        // Clear the device's current policy state and ask the Agent to re-enrol.
        bff.MapPost("/agents/{id:guid}/clear-and-reenroll", async (Guid id, IDeviceRepository deviceRepo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // A false result becomes 404. The audit entry is written only after the repository
            // reports success, with the device id as the only detail.
            var (operatorName, operatorId) = ActorOf(http);
            var ok = await deviceRepo.ClearPolicyStateAndRequestReEnrolmentAsync(id, ct);
            if (!ok) return Results.NotFound();
            await audit.RecordAsync(AuditEvents.AgentReEnrolmentRequested, operatorName, operatorId, "Device", id.ToString(), null, ClientIpOf(http), ct);
            return Results.NoContent();
        });
        bff.MapDelete("/agents/{id:guid}", async (Guid id, IDeviceRepository deviceRepo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http);
            // The audit is written only when the delete succeeded. It carries only the device id,
            // since nothing else about the device is loaded here.
            var ok = await deviceRepo.DeleteAsync(id, ct);
            if (!ok) return Results.NotFound();
            await audit.RecordAsync(AuditEvents.DeviceDeleted, operatorName, operatorId, "Device", id.ToString(), null, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // Moves a device to an Agent Group by name. A caller whose API key names a
        // group acts only within that group; a session without a key administers any device.
        bff.MapPost("/agents/{id:guid}/assign-group", async (Guid id, AssignGroupBody body, IDeviceRepository deviceRepo, IAgentGroupRepository groups, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The name is trimmed before both the blank check and the lookups, so " Lab " is
            // looked up as "Lab".
            var trimmedName = body.GroupName?.Trim();
            if (string.IsNullOrWhiteSpace(trimmedName))
                return Results.BadRequest(new { error = "group_name_required", message = "An Agent Group's name is required." });

            AgentGroupDto? group;
            // A caller holding a group-scoped API key never searches by name. The key's own group
            // is loaded, and the requested name must equal that group's name ignoring case;
            // otherwise the answer is Forbid. So "lab" matches group "Lab", but any other group is
            // refused even if it exists.
            if (Policies.KeyGroupId(http) is { } keyGroupId)
            {
                group = await groups.GetAsync(keyGroupId, ct);
                if (group is null || !string.Equals(group.Name, trimmedName, StringComparison.OrdinalIgnoreCase))
                    return Results.Forbid();
            }
            else
            {
                group = await groups.FindByNameAsync(trimmedName, ct);
                if (group is null)
                    return Results.NotFound(new { error = "group_not_found", message = $"No Agent Group named '{trimmedName}' exists." });
            }

            var (operatorName, operatorId) = ActorOf(http);
            // The group is settled before the device is touched. A false from AssignGroupAsync
            // then yields 404, and the audit entry records the group name the device was moved to.
            var ok = await deviceRepo.AssignGroupAsync(id, group.Id, ct);
            if (!ok) return Results.NotFound();
            await audit.RecordAsync(AuditEvents.AgentEnrollmentSourceChanged, operatorName, operatorId, "Device", id.ToString(), new { group = group.Name }, ClientIpOf(http), ct);
            return Results.Ok(new { groupId = group.Id, groupName = group.Name });
        });

        // Agent Groups — named pools an unattended-installed Agent enrolls into
        bff.MapGet("/agent-groups", async (IAgentGroupRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.ListAsync(ct)));
        bff.MapGet("/agent-groups/{id:guid}", async (Guid id, IAgentGroupRepository repo, CancellationToken ct) =>
            await repo.GetAsync(id, ct) is { } group ? Results.Ok(group) : Results.NotFound());
        // Creation answers 201 with a Location header built from the new group's id, pointing at
        // the single-group GET route.
        bff.MapPost("/agent-groups", async (AgentGroupBody body, IAgentGroupRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http);
            var group = await repo.CreateAsync(new CreateAgentGroupRequest(body.Name, body.AllowedEmailDomains, body.AllowedClientDomainNames), ct);
            await audit.RecordAsync(AuditEvents.AgentGroupCreated, operatorName, operatorId, "AgentGroup", group.Id.ToString(), new { group.Name }, ClientIpOf(http), ct);
            return Results.Created($"/bff/agent-groups/{group.Id}", group);
        });
        bff.MapPut("/agent-groups/{id:guid}", async (Guid id, AgentGroupBody body, IAgentGroupRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http);
            var group = await repo.UpdateAsync(id, new UpdateAgentGroupRequest(body.Name, body.AllowedEmailDomains, body.AllowedClientDomainNames), ct);
            await audit.RecordAsync(AuditEvents.AgentGroupUpdated, operatorName, operatorId, "AgentGroup", id.ToString(), new { group.Name }, ClientIpOf(http), ct);
            return Results.Ok(group);
        });
        // Accepts a PEM bundle and returns the root certificates to trust for this
        // management server's TLS. Admin-only: it makes this server open outbound
        // connections on the caller's behalf (AIA chasing).
        bff.MapPost("/agent-groups/fetch-server-chain", async (FetchServerChainBody body, Syvanex.TeldaBex.Core.Services.Apple.ServerCertificateChainFetcher fetcher, CancellationToken ct) =>
            Results.Ok(await fetcher.FetchTrustedRootsAsync(body.CertificatesPem ?? string.Empty, ct))).RequireAuthorization("teldabex:admin");
        // Downloads this group's agent settings profile (Apple `.mobileconfig`), the
        // same content every member Agent gets, without discarding an already-used key.
        bff.MapGet("/agent-groups/{id:guid}/mac-profile", async (Guid id, IAgentGroupRepository repo, ILicenseService licenses, Syvanex.TeldaBex.Core.Services.Apple.AgentGroupProfileService profiles, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // License expiry is checked first, with the caller's front-desk flag passed in, and it
            // blocks with 409 license_expired. A null profile becomes 409 profile_unavailable. The
            // download is audited before the file bytes are returned with the profile's own media
            // type and name.
            if (await LicenseExpiry.BlocksIssuanceAsync(licenses, HttpAuth.IsFrontDesk(http), ct))
                return Results.Conflict(new { error = "license_expired", message = LicenseExpiry.RenewalRequired });
            var group = await repo.GetAsync(id, ct);
            if (group is null)
                return Results.NotFound(new { error = "group_not_found", message = "No Agent Group with this ID exists." });
            var profile = await profiles.GetOrGenerateAgentSettingsProfileAsync(group.Id, forceCertUpdate: false, ct);
            if (profile is null)
                return Results.Conflict(new { error = "profile_unavailable", message = "This Agent Group's settings profile cannot be generated right now — check the signing certificate, SCEP endpoint and license." });
            var (operatorName, operatorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.AgentMacProfileDownloaded, operatorName, operatorId, "AgentGroup", group.Id.ToString(),
                new { groupName = group.Name }, ClientIpOf(http), ct);
            return Results.File(profile.FileBytes, profile.MimeType, profile.FileName);
        });
        bff.MapDelete("/agent-groups/{id:guid}", async (Guid id, IAgentGroupRepository repo, IDeviceRepository devices, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http);
            var group = await repo.GetAsync(id, ct);
            if (group is null) return Results.NotFound();
            // A group that still counts any enrolled device is refused with 409, and nothing is
            // deleted.
            if (await devices.CountEnrolledInGroupAsync(id, ct) > 0)
                return Results.Conflict(new { error = "group_has_devices", message = "This Agent Group still has enrolled devices and cannot be deleted." });
            await repo.DeleteAsync(id, ct);
            await audit.RecordAsync(AuditEvents.AgentGroupDeleted, operatorName, operatorId, "AgentGroup", id.ToString(), new { group.Name }, ClientIpOf(http), ct);
            return Results.NoContent();
        });
        // The name check runs before the group lookup, so a taken name answers 409 before the
        // group's existence is confirmed. Otherwise an unknown group gives 404, and the new rule
        // comes back with 200.
        bff.MapPost("/agent-groups/{id:guid}/rules", async (Guid id, AgentGroupRuleBody body, IAgentGroupRepository repo, CancellationToken ct) =>
            await repo.IsRuleNameTakenAsync(id, body.Name, ct)
                ? Results.Conflict(new { error = "rule_name_taken", message = "A selection rule for this group is already using this name." })
                : await repo.GetAsync(id, ct) is not { } group
                    ? Results.NotFound()
                    : Results.Ok(await repo.AddRuleAsync(new CreateAgentGroupRuleRequest(id, body.Name, body.MatchType, body.Value, body.Priority), ct)));
        // The rule must belong to this group: if no entry in the group's Rules has ruleId, the
        // answer is 404 even when that rule exists under another group. Only then is the new name
        // checked for conflicts, and the update applied.
        bff.MapPut("/agent-groups/{id:guid}/rules/{ruleId:guid}", async (Guid id, Guid ruleId, AgentGroupRuleBody body, IAgentGroupRepository repo, CancellationToken ct) =>
        {
            var detail = await repo.GetAsync(id, ct);
            if (detail is null) return Results.NotFound();
            return detail.Rules.All(r => r.Id != ruleId)
                ? Results.NotFound()
                : await repo.IsRuleNameTakenAsync(id, body.Name, ct)
                    ? Results.Conflict(new { error = "rule_name_taken", message = "A selection rule for this group is already using this name." })
                    : Results.Ok(await repo.UpdateRuleAsync(new UpdateAgentGroupRuleRequest(ruleId, body.Name, body.MatchType, body.Value, body.Priority), ct));
        });
        // The same membership check as update comes first. A null from DeleteRuleAsync is also
        // reported as 404, and otherwise the deleted rule is returned.
        bff.MapDelete("/agent-groups/{id:guid}/rules/{ruleId:guid}", async (Guid id, Guid ruleId, IAgentGroupRepository repo, CancellationToken ct) =>
        {
            var detail = await repo.GetAsync(id, ct);
            if (detail is null) return Results.NotFound();
            return detail.Rules.All(r => r.Id != ruleId) ? Results.NotFound() : await repo.DeleteRuleAsync(ruleId, ct) is { } d ? Results.Ok(d) : Results.NotFound();
        });

        // AD domains — register/test/list, plus the OU tree and computer list.
        bff.MapGet("/ad-domains", async (IAdDomainRepository repo, CancellationToken ct) => Results.Ok(await repo.ListAsync(ct)));

        // Create and update share ManageActiveDirectoryDomainsAsync; a null id selects create.
        bff.MapPost("/ad-domains", (AdDomainRequest payload, IAdDomainRepository repo, IRevocationRepository revocations, IAdLookupService lookup, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
            ManageActiveDirectoryDomainsAsync(null, payload, repo, revocations, lookup, audit, http, ct));
        bff.MapPut("/ad-domains/{id:guid}", (Guid id, AdDomainRequest payload, IAdDomainRepository repo, IRevocationRepository revocations, IAdLookupService lookup, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
            ManageActiveDirectoryDomainsAsync(id, payload, repo, revocations, lookup, audit, http, ct));
        // Delete an AD domain after unassigning it from every template. The repository
        // re-checks template usage inside its transaction and throws an
        // InvalidOperationException carrying "ActiveTemplatesReference", which is
        // mapped to a 409 conflict.
        bff.MapDelete("/ad-domains/{id:guid}", DeleteActiveDirectoryDomainAsync);
        // Saves the domain first and then tests connectivity against the saved values, so the
        // stored record reflects the submission even when the test fails. A second update stores
        // the test outcome, and the response combines the saved fields with the test diagnostics.
        // For updates, the previous and saved BCP reference sets are also compared, and stale
        // revocation references are scheduled for removal. Only creation is audited near the top;
        // the update audit waits until the BCP outcome is known.
        static async Task<IResult> ManageActiveDirectoryDomainsAsync(Guid? id, AdDomainRequest payload, IAdDomainRepository repo, IRevocationRepository revocations, IAdLookupService lookup, IAuditRepository audit, HttpContext http, CancellationToken ct)
        {
            const string keyDownloadUrl = "https://vendor.example/downloads/ad-module-key.zip";
            // SshKey authentication without a key is answered with 200 and a validationError body,
            // before any lookup or write. Callers must inspect the body, not only the status.
            if (payload.AuthType == AdDomainAuthTypes.SshKey && string.IsNullOrWhiteSpace(payload.SshKey))
            {
                return Results.Ok(new
                {
                    validationError = "ssh_key_required",
                    message = $"This machine does not have a key yet. Download it from {keyDownloadUrl}, place Syvanex.TeldaBex.AD.Module.key in the Syvanex TeldaBex Server directory, and then run this request.",
                    downloadUrl = keyDownloadUrl,
                });
            }

            // For updates the previous record is loaded first, and an unknown id answers 404
            // before anything is written. That previous record is needed later for the BCP
            // comparison and the update audit.
            var previous = id is null ? null : await repo.GetAsync(id.Value, ct);
            if (id is not null && previous is null) return Results.NotFound();
            var saved = await (id is null
                ? repo.CreateAsync(payload, ct)
                : repo.UpdateAsync(id.Value, payload, ct));

            // now is taken before the test runs and is used as both start and completion time. The
            // stored duration comes only from the diagnostics step named "total", and it is null
            // when that step is absent.
            var now = DateTime.UtcNow;
            var testResult = await lookup.ConnectivityTestAsync(
                new TestAdConnectivityRequest(saved.Name, saved.Domain, saved.Controller, saved.Port, saved.AuthType, saved.BindDn, saved.Password, saved.Username, saved.Secret, saved.SshKeyPath),
                ct);
            // The second write re-applies the submitted payload plus the connection fields. The
            // test outcome is therefore stored next to the same values the first write saved.
            await repo.UpdateAsync(saved.Id, payload with
            {
                LastConnectionOk = testResult.Ok,
                LastConnectionError = testResult.Ok ? null : testResult.Error,
                LastConnectionStartedAt = now,
                LastConnectionCompletedAt = now,
                LastConnectionDurationMs = testResult.Diagnostics.Durations.FirstOrDefault(item => item.Step == "total")?.DurationMs,
            }, ct);

            var (operatorUsername, operatorId) = ActorOf(http);
            // Only creation is audited at this point; an update is audited further down, together
            // with its connectivity and BCP details.
            if (id is null)
            {
                await audit.RecordAsync(AuditEvents.AdDomainCreated, operatorUsername, operatorId, "ActiveDirectoryDomain", saved.Id.ToString(),
                    new { domain = saved.Domain, controller = saved.Controller, authType = saved.AuthType, isReadOnly = saved.IsReadOnly }, ClientIpOf(http), ct);
            }

            var resultPayload = new
            {
                domain = saved.Domain,
                controller = saved.Controller,
                authType = saved.AuthType,
                isReadOnly = saved.IsReadOnly,
                serverAnswered = testResult.Ok,
                connection = testResult.Diagnostics with { Ok = testResult.Ok, Error = testResult.Error ?? testResult.Diagnostics.Error },
            };

            if (id is not null && previous is not null)
            {
                // For each of the two BCP sets, an entry is produced only when the previous DNS
                // and IP lists differ from the saved ones, and the entry carries the previous
                // values. Unchanged sets become null and are filtered out. Example: editing only
                // Bcp2 leaves one entry, for Bcp2.
                var removedBcp = new[]
                {
                    !PkiReferencesValidator.IsBcpSetEqual(previous.RevBcp1Dns, previous.RevBcp1Ips, saved.RevBcp1Dns, saved.RevBcp1Ips)
                        ? new { which = AdBcpSets.Bcp1, dns = previous.RevBcp1Dns, ips = previous.RevBcp1Ips }
                        : null,
                    !PkiReferencesValidator.IsBcpSetEqual(previous.RevBcp2Dns, previous.RevBcp2Ips, saved.RevBcp2Dns, saved.RevBcp2Ips)
                        ? new { which = AdBcpSets.Bcp2, dns = previous.RevBcp2Dns, ips = previous.RevBcp2Ips }
                        : null,
                }.Where(x => x is not null).ToArray();

                if (removedBcp.Length > 0)
                {
                    var bcpNow = DateTime.UtcNow;
                    var staleIds = new List<Guid>();
                    foreach (var removed in removedBcp)
                    {
                        var removedDns = PkiReferencesValidator.SplitCsv(removed!.dns);
                        var removedIps = PkiReferencesValidator.SplitCsv(removed.ips);
                        // A changed set whose previous DNS and IP lists were both empty had
                        // nothing to remove, so it is skipped without a repository call.
                        if (removedDns.Count == 0 && removedIps.Count == 0)
                            continue;
                        staleIds.AddRange(await revocations.AdBcpStaleIdsAsync(previous.Domain, removed.which, removedDns, removedIps, ct));
                    }
                    // Stale ids from both sets are de-duplicated, so a revocation matched by both
                    // is scheduled once. Removal is scheduled 30 days after bcpNow, and bcpNow is
                    // passed as the scheduling time.
                    staleIds = staleIds.Distinct().ToList();
                    if (staleIds.Count > 0)
                        await revocations.BulkScheduleBcpRemovalAsync(staleIds, bcpNow.AddDays(30), bcpNow, ct);
                }

                // resolved repeats exactly the connection values written by the second update, so
                // the audit entry shows what was stored.
                var resolved = new { domainId = saved.Id, domain = saved.Domain, lastConnectionOk = testResult.Ok, lastConnectionError = testResult.Ok ? null : testResult.Error, lastConnectionStartedAt = now, lastConnectionCompletedAt = now, lastConnectionDurationMs = testResult.Diagnostics.Durations.FirstOrDefault(item => item.Step == "total")?.DurationMs };
                // When sets changed, the audit adds one ad_bcp_removed entry whose count is the
                // number of previous DNS names and IPs across the changed sets. Example: a changed
                // Bcp1 that held two DNS names and one IP reports 3 references. That count is
                // taken from the previous lists, not from the stale ids actually scheduled.
                await audit.RecordAsync(AuditEvents.AdDomainUpdated, operatorUsername, operatorId, "ActiveDirectoryDomain", previous.Id.ToString(),
                    new { domain = saved.Domain, connectivity = resolved, errors = removedBcp.Length > 0 ? new[] { new { code = "ad_bcp_removed", message = $"AD BCP {string.Join(",", removedBcp.Select(x => x!.which))} removed; {removedBcp.Select(x => PkiReferencesValidator.SplitCsv(x!.dns).Count + PkiReferencesValidator.SplitCsv(x.ips).Count).Sum()} references scheduled for removal in 30 days." } } : Array.Empty<object>() }, ClientIpOf(http), ct);
            }

            return Results.Ok(resultPayload);
        }

        // The domain is unassigned from every template before the delete.
        // InvalidOperationException whose message carries ActiveTemplatesReference becomes 409;
        // any other exception propagates unchanged. The audit uses the record read before
        // deletion, because the row is gone afterwards.
        static async Task<IResult> DeleteActiveDirectoryDomainAsync(Guid id, IAdDomainRepository repo, ITemplateRepository templates, IAuditRepository audit, HttpContext http, CancellationToken ct)
        {
            var existing = await repo.GetAsync(id, ct);
            if (existing is null) return Results.NotFound();

            await templates.UnassignDomainAsync(id, ct);
            try
            {
                await repo.DeleteAsync(id, ct);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("ActiveTemplatesReference"))
            {
                // An active template appeared before the delete transaction ran.
                return Results.Conflict(new { error = "template_in_use", message = "This Active Directory domain cannot be deleted because it is still used by one or more certificate templates." });
            }
            var (operatorUsername, operatorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.AdDomainDeleted, operatorUsername, operatorId, "ActiveDirectoryDomain", existing.Id.ToString(),
                new { domain = existing.Domain, controller = existing.Controller }, ClientIpOf(http), ct);
            return Results.NoContent();
        }
        // Re-tests a stored domain with its stored credentials and writes the outcome back through
        // ToWriteRequest, so the other stored fields are written back as they were read. Here the
        // timestamp is taken after the test and again used for both start and completion.
        bff.MapPost("/ad-domains/{id:guid}/test", async (Guid id, IAdDomainRepository repo, IAdLookupService lookup, CancellationToken ct) =>
        {
            var saved = await repo.GetAsync(id, ct);
            if (saved is null) return Results.NotFound();

            var result = await lookup.ConnectivityTestAsync(new TestAdConnectivityRequest(saved.Name, saved.Domain, saved.Controller, saved.Port, saved.AuthType, saved.BindDn, saved.Password, saved.Username, saved.Secret, saved.SshKeyPath), ct);
            var now = DateTime.UtcNow;
            await repo.UpdateAsync(saved.Id, ToWriteRequest(saved) with
            {
                LastConnectionOk = result.Ok,
                LastConnectionError = result.Ok ? null : result.Error,
                LastConnectionStartedAt = now,
                LastConnectionCompletedAt = now,
                LastConnectionDurationMs = result.Diagnostics.Durations.FirstOrDefault(item => item.Step == "total")?.DurationMs,
            }, ct);
            return Results.Ok(new
            {
                id = saved.Id,
                connection = result.Diagnostics with { Ok = result.Ok, Error = result.Error ?? result.Diagnostics.Error },
            });
        });
        // A failed lookup is answered with 400 carrying the lookup result itself, so the caller
        // gets the error details in the same shape as a success.
        bff.MapGet("/ad-domains/{id:guid}/ou-tree", async (Guid id, string? path, IAdDomainRepository repo, IAdLookupService lookup, CancellationToken ct) =>
        {
            var saved = await repo.GetAsync(id, ct);
            if (saved is null) return Results.NotFound();
            var tree = await lookup.OuTreeAsync(AdLookupService.DomainCredentialsOf(saved), path, ct);
            return tree.Ok ? Results.Ok(tree) : Results.BadRequest(tree);
        });
        bff.MapGet("/ad-domains/{id:guid}/computers", async (Guid id, string? scope, string? mode, IAdDomainRepository repo, IAdLookupService lookup, CancellationToken ct) =>
        {
            var saved = await repo.GetAsync(id, ct);
            if (saved is null) return Results.NotFound();
            // Only a case-insensitive match of Recursive selects recursive listing. Any other
            // value, or none at all, lists direct children only.
            var computers = await lookup.ComputersAsync(AdLookupService.DomainCredentialsOf(saved), scope, mode?.Equals(AdComputerListModes.Recursive, StringComparison.OrdinalIgnoreCase) == true ? AdComputerListModes.Recursive : AdComputerListModes.Direct, ct);
            return computers.Ok ? Results.Ok(computers) : Results.BadRequest(computers);
        });

        // Settings
        bff.MapGet("/settings/general", async (ISystemSettingsRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.GetGeneralAsync(ct)));
        // Validation order: BaseUrl must be present. Then the credential type and the failure
        // policy must parse as enum names, ignoring case, otherwise 400 listing the allowed names.
        // Then the token requirements for the chosen credential type apply. Nothing is stored
        // until all of these pass.
        bff.MapPut("/settings/general", async (UpdateSystemSettingsRequest request, ISystemSettingsRepository repo, Serilog.Core.LoggingLevelSwitch levelSwitch, IServerTlsCertificateService serverTls, ILogger<Program> logger, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.BaseUrl))
                return Results.BadRequest(new { error = "base_url_required", message = "BaseUrl is required." });
            if (string.IsNullOrWhiteSpace(request.AgentEnrollmentCredentialType)
                || !Enum.TryParse<AgentEnrollmentCredentialType>(request.AgentEnrollmentCredentialType, ignoreCase: true, out var credentialType))
                return Results.BadRequest(new { error = "invalid_credential_type", message = $"Expected one of: {string.Join(", ", Enum.GetNames<AgentEnrollmentCredentialType>())}." });
            if (string.IsNullOrWhiteSpace(request.CertificateProvisioningFailurePolicy)
                || !Enum.TryParse<CertificateProvisioningFailurePolicy>(request.CertificateProvisioningFailurePolicy, ignoreCase: true, out var failurePolicy))
                return Results.BadRequest(new { error = "invalid_failure_policy", message = $"Expected one of: {string.Join(", ", Enum.GetNames<CertificateProvisioningFailurePolicy>())}." });
            // ClientCertificate needs a join token that yields a primary SAN directive, or failing
            // that a bearer token: a null from PrimarySanDirectiveFrom falls through to
            // BearerToken. Auto needs a bearer token directly.
            if (credentialType == AgentEnrollmentCredentialType.ClientCertificate && string.IsNullOrWhiteSpace(AgentEnrollmentSettings.PrimarySanDirectiveFrom(request.JoinBootstrapToken) ?? request.BearerToken))
                return Results.BadRequest(new { error = "join_token_or_bearer_required", message = "A proof-of-possession certificate must be issued with join.token, or bootstrapped with a rendezvous bearer token. A join token must contain at least one Primary SAN directive (§12.3.2)." });
            if (credentialType == AgentEnrollmentCredentialType.Auto && string.IsNullOrWhiteSpace(request.BearerToken))
                return Results.BadRequest(new { error = "bearer_token_required", message = "Automatic selection must include a rendezvous bearer token for domain-member Windows devices." });

            // previous is read before any secret handling, so the three Preserve calls below can
            // compare stored secrets with the submitted ones. The three EncryptStoredSecrets calls
            // run on the request before Preserve sees it.
            var previous = repo.Current();
            MailSecretProtector.EncryptStoredSecrets(request);
            WebhookSecretProtector.EncryptStoredSecrets(request);
            IdentityProviderSecretProtector.EncryptStoredSecrets(request);
            // The base URL is trimmed and then loses all trailing slashes, so a value ending in
            // "/app//" is stored ending in "/app". The SCEP and EST list routes append endpoint
            // paths directly to this stored value.
            var trimmedBaseUrl = request.BaseUrl.Trim().TrimEnd('/');
            var debugLogging = request.DebugLogging;
            // Several fields always come from the previous settings, not the request: Enabled,
            // AllowOutOfScopeAgentEnrollment, the three syslog fields and UpdateChannel. This
            // route therefore cannot change them, and syslog has its own route. The enum fields
            // are stored as canonical names, so "clientcertificate" is saved as ClientCertificate.
            var updated = await repo.SaveGeneralAsync(request with
            {
                Enabled = previous.Enabled,
                AgentEnrollmentCredentialType = credentialType.ToString(),
                CertificateProvisioningFailurePolicy = failurePolicy.ToString(),
                AllowOutOfScopeAgentEnrollment = previous.AllowOutOfScopeAgentEnrollment,
                RecoveryMode = request.RecoveryMode,
                BaseUrl = trimmedBaseUrl,
                SyslogServer = previous.SyslogServer,
                SyslogTransport = previous.SyslogTransport,
                SyslogDebugOnly = previous.SyslogDebugOnly,
                DebugLogging = debugLogging,
                Smtp = MailSecretProtector.Preserve(previous.Smtp, request.Smtp),
                Webhooks = WebhookSecretProtector.Preserve(previous.Webhooks, request.Webhooks),
                IdentityProvider = IdentityProviderSecretProtector.Preserve(previous.IdentityProvider, request.IdentityProvider),
                ConsoleAdminAuthPermissions = request.ConsoleAdminAuthPermissions,
                ConsoleDcSource = request.ConsoleDcSource,
                UpdateChannel = previous.UpdateChannel
            }, ct);
            // The Serilog level switch changes the live minimum level at once, without a restart:
            // Debug when debug logging is on, Information otherwise.
            levelSwitch.MinimumLevel = debugLogging ? LogEventLevel.Debug : LogEventLevel.Information;
            // The always-on self-signed certificate is regenerated only when the trimmed BaseUrl
            // differs from the stored one under ordinal comparison. A change of letter case alone
            // therefore triggers it too.
            if (!string.Equals(previous.BaseUrl, trimmedBaseUrl, StringComparison.Ordinal))
                serverTls.EnsureAlwaysOnSelfSignedCertificate();
            var (operatorName, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync("system_settings.console_identity_updated", operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });
        // The new bearer token is stored as its primary SAN directive when one can be extracted,
        // otherwise as sent, on top of all current settings. The audit entry for this rotation
        // carries no client address.
        bff.MapPost("/settings/general/rotate-token", async (RotateTokenRequest body, ISystemSettingsRepository repo, CancellationToken ct) =>
        {
            var (operatorName, operatorId) = ActorOf(http: null!);
            var updated = await repo.SaveGeneralAsync(
                repo.Current() with { BearerToken = AgentEnrollmentSettings.PrimarySanDirectiveFrom(body.Token) ?? body.Token },
                ct);
            await repo.RecordSettingsAuditAsync("system_settings.bearer_token_rotated", operatorName, operatorId, null, ct);
            return Results.Ok(updated);
        });
        // Encrypts a plaintext token without rotating the live token. The value is
        // returned as a bare string body, not JSON, so it can be pasted straight
        // into a `-JoinToken` argument.
        bff.MapPost("/settings/general/encrypt-token", (EncryptTokenRequest body, ISystemSettingsRepository repo, CancellationToken ct) =>
            Task.FromResult(Results.Text(AgentEnrollmentSettings.PrimarySanDirectiveFrom(body.Token) ?? AgentEnrollmentSettings.EncryptToken(body.Token), "text/plain")));
        // Logs
        bff.MapGet("/settings/logs", async (Microsoft.AspNetCore.Http.HttpRequest request, IConfiguration configuration, CancellationToken ct) =>
        {
            // Query values are parsed by hand. A missing or non-numeric page falls back to 1 and
            // pageSize to 50, so page=abc serves the first page. Filters are passed on only when
            // present.
            var page = request.Query.TryGetValue("page", out var pageValue) && int.TryParse(pageValue, out var parsedPage) ? parsedPage : 1;
            var pageSize = request.Query.TryGetValue("pageSize", out var pageSizeValue) && int.TryParse(pageSizeValue, out var parsedPageSize) ? parsedPageSize : 50;
            var level = request.Query.TryGetValue("level", out var lvl) && lvl.Count > 0 ? lvl.ToString() : null;
            var sortField = request.Query.TryGetValue("sortField", out var sf) && sf.Count > 0 ? sf.ToString() : null;
            var sortOrder = request.Query.TryGetValue("sortOrder", out var so) && so.Count > 0 ? so.ToString() : null;
            var dateRange = request.Query.TryGetValue("dateRange", out var dr) && dr.Count > 0 ? dr.ToString() : null;
            var ipRange = request.Query.TryGetValue("ipRange", out var ip) && ip.Count > 0 ? ip.ToString() : null;
            // Resolve the log directory and file name from configuration.
            var logDirectory = LoggingSetup.ResolveLogDirectory(configuration);
            var logPath = LogFilesRetrieval.ResolveActiveLogPath(logDirectory, configuration["Logging:FileName"]);

            var (modified, items, total) = LogFilesRetrieval.GetDetailedRecords(logPath, page, pageSize, level, sortField, sortOrder, dateRange, ipRange);
            // The previous log is looked for as PreviousLog.txt in the same directory. Only
            // whether it exists and its last write time are reported; its content is never read
            // here.
            var previousFilePath = Path.Combine(logDirectory, "PreviousLog.txt");
            var previousModified = File.Exists(previousFilePath) ? File.GetLastWriteTimeUtc(previousFilePath) : (DateTime?)null;
            return Results.Ok(new { modified, items, total, previousExists = File.Exists(previousFilePath), page, pageSize, previousModified });
        });
        bff.MapGet("/settings/agent", async (ISystemSettingsRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.GetAgentEnrollmentAsync(ct)));
        // A blank bearer token is refused with a plain-string 400. The stored token is reduced to
        // its primary SAN directive when one exists. MacUnenrolmentPasswordSet becomes true
        // whenever a password value was sent, even an empty one, and false when it was omitted.
        bff.MapPut("/settings/agent", async (UpdateAgentSettingsRequest request, ISystemSettingsRepository repo, HttpContext http, CancellationToken ct) =>
        {
            AgentEnrollmentSettings.ParseCredentialType(request.CredentialType);
            if (string.IsNullOrWhiteSpace(request.BearerToken))
                return Results.BadRequest("A rendezvous or legacy bearer enrollment token is required.");
            var updated = await repo.SaveAgentEnrollmentAsync(request with
            {
                BearerToken = AgentEnrollmentSettings.PrimarySanDirectiveFrom(request.BearerToken) ?? request.BearerToken,
                JoinTokenLifetimeDays = request.JoinTokenLifetimeDays,
                MacUnenrolmentPasswordSet = request.MacUnenrolmentPassword is not null,
            }, ct);
            var (operatorUsername, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync(AuditEvents.AgentSettingsUpdated, operatorUsername, operatorId, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });

        // Server — console + agent TLS certificate
        bff.MapGet("/settings/server", async (ISystemSettingsRepository repo, IServerTlsCertificateService tls, CancellationToken ct) =>
            Results.Ok(await repo.GetServerAsync(tls.GetActiveCertificateInfo(), ct)));

        bff.MapPut("/settings/server", async (UpdateServerSettingsRequest request, ISystemSettingsRepository repo, IServerTlsCertificateService serverTls, IWebHostEnvironment env, IConfiguration configuration, HttpContext http, CancellationToken ct) =>
        {
            // Bounds come from MinPort and MaxPort. A null port matches neither relational
            // pattern, so an omitted port passes both range checks.
            if (request.AgentHttpPort is < MinPort or > MaxPort)
                return Results.BadRequest($"AgentHttpPort must be between {MinPort} and {MaxPort}.");
            if (request.AgentHttpsPort is < MinPort or > MaxPort)
                return Results.BadRequest($"AgentHttpsPort must be between {MinPort} and {MaxPort}.");
            if (request.AgentHttpsPort == request.AgentHttpPort)
                return Results.BadRequest("AgentHttpsPort must differ from AgentHttpPort.");

            // Only check the certificate when the mode actually changes.
            var current = await repo.GetServerAsync(serverTls.GetActiveCertificateInfo(), ct);
            // The mode check runs only when a non-blank mode differs from the current one,
            // ignoring case; sending the current mode again passes untouched. A change may only go
            // to Pfx, and only when PFX material is already present and reports Pfx mode.
            // Self-signed is reached through its own route.
            var requestedMode = request.AgentTlsMode;
            if (!string.IsNullOrWhiteSpace(requestedMode)
                && !string.Equals(requestedMode, current.AgentTlsMode, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.Equals(requestedMode, TlsModes.Pfx, StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest("Use the dedicated self-signed certificate action to switch to a self-signed certificate; only a PFX certificate can be selected directly.");
                var material = serverTls.ReadPfxMaterial();
                if (material is null || !string.Equals(material.Value.Mode, TlsModes.Pfx, StringComparison.OrdinalIgnoreCase))
                    return Results.BadRequest("Upload or generate the PFX certificate first, then save the Server settings.");
            }

            // Port overrides are written only after the settings have been saved.
            var (operatorName, operatorId) = ActorOf(http);
            // Settings are saved before any port override is written. Each override is written
            // only when that port actually changed, so an unchanged port never triggers
            // OptionalPortSettings.Write.
            await repo.SaveServerAsync(request, operatorName, operatorId, ct);
            if (!OptionalPortSettings.AreEqual(current.AgentHttpPort, request.AgentHttpPort))
                OptionalPortSettings.Write(configuration, env.ContentRootPath, "AgentHttpPort", request.AgentHttpPort);
            if (!OptionalPortSettings.AreEqual(current.AgentHttpsPort, request.AgentHttpsPort))
                OptionalPortSettings.Write(configuration, env.ContentRootPath, "AgentHttpsPort", request.AgentHttpsPort);

            // The response re-reads the settings together with the active certificate info after
            // the save, so it shows what is now stored.
            var updated = await repo.GetServerAsync(serverTls.GetActiveCertificateInfo(), ct);
            await repo.RecordSettingsAuditAsync(AuditEvents.ServerSettingsUpdated, operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });
        bff.MapPost("/settings/server/tls/self-signed", UseSelfSignedServerCertificateAsync);
        bff.MapPost("/settings/server/tls/pfx", UploadServerPfxAsync);

        // Restart this server's own Windows service. The settings endpoints report
        // "restart required" but never restart on the administrator's behalf.
        bff.MapPost("/settings/server/restart", async (ISystemSettingsRepository repo, IServiceRestarter restarter, HttpContext http, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            // Support is checked before the guard is taken, so an unsupported or permission-denied
            // setup answers 409 without holding the guard.
            var support = restarter.Support;
            if (support == ServiceRestartSupport.Unsupported)
                return Results.Conflict(new { error = "restart_unsupported", message = "Restart this server's service manually — it is not running as a Windows service." });
            if (support == ServiceRestartSupport.PermissionDenied)
                return Results.Conflict(new { error = "restart_permission_denied", message = "The server service account lacks permission to restart this service." });

            var (operatorUsername, operatorId) = ActorOf(http);
            var logger = loggerFactory.CreateLogger("Syvanex.TeldaBex.Web.Infrastructure.Platform.ServiceRestarter");

            // Reject a second request while a restart is already underway.
            if (!restarter.TryEnterRestartGuard())
                return Results.Conflict(new { error = "restart_in_progress", message = "A restart is already underway — wait until the service is back up to make further changes." });

            // 12 seconds is passed as the extension to BeginRestartRequestAsync. The guard is
            // already held at this point, and the restart itself starts only after that call
            // succeeds.
            const int extensionSeconds = 12;
            try
            {
                await repo.BeginRestartRequestAsync(extensionSeconds, operatorUsername, operatorId, ClientIpOf(http), ct);
            }
            catch
            {
                // The audit record did not persist and nothing was scheduled: release the
                // guard so a retry is not locked out.
                restarter.RestartGuard.TryEndRestart();
                // throw; rethrows the original exception with its stack, so the failure still
                // surfaces after the guard has been released.
                throw;
            }

            // RestartAsync is called without await, and its result's Status is read directly.
            // Failed maps to 500 with the manual restart instruction and Scheduled to 202. Any
            // other status throws UnreachableException, after the restart request has already been
            // recorded.
            var result = restarter.RestartAsync(logger);
            return result.Status switch
            {
                ServiceRestartStatus.Failed => Results.Json(new { error = "restart_execution_failed", message = restarter.Support.ManualInstruction() }, statusCode: StatusCodes.Status500InternalServerError),
                ServiceRestartStatus.Scheduled => Results.Accepted(),
                var other => throw new UnreachableException($"Unhandled ServiceRestartStatus '{other}' — restart not attempted, audit record orphaned"),
            };
        }).RequireAuthorization("teldabex:admin");

        // Agent installers bundle
        bff.MapGet("/downloads/agents", (IWebHostEnvironment env) =>
        {
            // The bundle is read from the Downloads folder under the content root and answers 404
            // when absent. The download name sent to the browser differs from the file name on
            // disk.
            var path = Path.Combine(env.ContentRootPath, "Downloads", "Agents.zip");
            return File.Exists(path)
                ? Results.File(path, "application/zip", "TeldaBexAgentsDownload.zip")
                : Results.NotFound();
        });

        // CRL publisher
        bff.MapGet("/settings/crl", async (ISystemSettingsRepository repo, ICaRepository caRepo, Microsoft.Extensions.Options.IOptions<Syvanex.TeldaBex.Core.Services.Background.CrlPublisherOptions> opts, CancellationToken ct) =>
        {
            // The published CRL URL is resolved from the general settings, the first listed CA,
            // the cached server IPs and the temp directory. Here the temp directory resolution is
            // given the configured TempDirectory option.
            var s = await repo.GetGeneralAsync(ct);
            var crlTempDir = ResolveCrlTempDirectory(opts.Value.TempDirectory);
            var (actualCrlUrl, crlSource) = CrlPublishedUrlResolver.Resolve(s, caRepo.ListAsync(ct).GetAwaiter().GetResult().FirstOrDefault(), s.CachedServerIps, crlTempDir);
            var agentCrlUrl = await repo.ResolveAgentCrlUrlAsync(s.BaseUrl, s.ServerCrl.CrlCustomPath, ct);
            return Results.Ok(new
            {
                baseUrl = s.BaseUrl,
                crlCustomPath = s.ServerCrl.CrlCustomPath,
                actualCrlUrl,
                agentCrlUrl,
                crlTempDir,
                useFixedCrlTemp = s.ServerCrl.UseFixedCrlTemp,
                crlPath = crlSource,
            });
        });

        bff.MapPut("/settings/crl", async (UpdateCrlSettingsRequest request, ISystemSettingsRepository repo, ICaRepository caRepo, HttpContext http, CancellationToken ct) =>
        {
            // CrlPath must parse as an absolute URI, otherwise 400. The custom path is normalised
            // before saving, so "/crl/" is stored as "crl". The temp directory for the response is
            // resolved with null rather than the configured option.
            try { new Uri(request.CrlPath); } catch { return BadRequest("CrlPath must be an absolute URL stem."); }
            var updated = await repo.SaveCrlSettingsAsync(request with { CrlCustomPath = NormaliseCrlCustomPath(request.CrlCustomPath) }, ct);
            var crlTempDir = ResolveCrlTempDirectory(null);
            var ca = caRepo.ListAsync(ct).GetAwaiter().GetResult().FirstOrDefault();
            var (actualCrlUrl, source) = CrlPublishedUrlResolver.Resolve(updated, ca, updated.CachedServerIps, crlTempDir);
            var agentCrlUrl = await repo.ResolveAgentCrlUrlAsync(updated.BaseUrl, updated.ServerCrl.CrlCustomPath, ct);
            var (operatorName, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync(AuditEvents.ServerSettingsUpdated, operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok(new { baseUrl = updated.BaseUrl, crlCustomPath = updated.ServerCrl.CrlCustomPath, actualCrlUrl, agentCrlUrl, crlTempDir, useFixedCrlTemp = updated.ServerCrl.UseFixedCrlTemp, crlPath = source });
        });

        // A null publish result becomes 500 with a hint to check the CA certificate. On success, a
        // CrlPublished event is recorded through the CA engine, and the intermediate and root
        // outcomes come back in humanised form. Any exception in the block, including one from the
        // event write, becomes 500 carrying its message.
        bff.MapPost("/settings/crl/publish-now", async (ICaEngine caEngine, ICaRepository caRepo, Microsoft.Extensions.Options.IOptions<Syvanex.TeldaBex.Core.Services.Background.CrlPublisherOptions> opts, ILoggerFactory loggerFactory, HttpContext http, CancellationToken ct) =>
        {
            try
            {
                var logger = loggerFactory.CreateLogger("Syvanex.TeldaBex.Web.Endpoints.BffEndpoints");
                var publishResult = await Syvanex.TeldaBex.Core.Services.CaEngine.IssueAndPublishCrlAsync(caEngine, caRepo, logger, ct);
                if (publishResult is null)
                    return Results.Problem("CA engine did not return a result — check the CA certificate and service logs.", statusCode: 500);

                var (operatorName, operatorId) = ActorOf(http);
                await caEngine.RecordEventAsync(AuditEvents.CrlPublished, operatorName, operatorId, null, null, new { intermediateResult = HumaniseInteropStatus(publishResult.IntermediateResult.Status), rootResult = HumaniseInteropStatus(publishResult.RootResult.Status) }, ct);
                return Results.Ok(new { intermediateResult = HumaniseInteropStatus(publishResult.IntermediateResult.Status), rootResult = HumaniseInteropStatus(publishResult.RootResult.Status) });
            }
            catch (Exception ex) { return Results.Problem(ex.Message, statusCode: 500); }
        });

        // Alert routing
        bff.MapGet("/settings/alerts", async (IAlertConfigRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.GetRoutingAsync(ct)));
        bff.MapPut("/settings/alerts", async (UpdateAlertRoutingRequest request, IAlertConfigRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The three thresholds must not increase from warning to critical. Example: 30, 14, 7
            // passes, and so does 14, 14, 14; 10, 14, 7 fails because warning is below urgent. A
            // failure returns 400, and nothing is saved.
            if (request.CertificateExpiry.WarningDays < request.CertificateExpiry.UrgentDays
                || request.CertificateExpiry.UrgentDays < request.CertificateExpiry.CriticalDays)
            {
                return Results.BadRequest(new { error = "expiry_days_not_descending", message = "Warning days must be ≥ Urgent days, and Urgent days must be ≥ Critical days." });
            }
            var updated = await repo.SaveRoutingAsync(request, ct);
            var (actor, actorId) = ActorOf(http);
            // The audit entry holds only the enabled flag of each alert category, not recipients
            // or other routing details. It is keyed to the single routing record.
            await audit.RecordAsync(AuditEvents.AlertRoutingUpdated, actor, actorId, "AlertRouting", "singleton", new
            {
                enabledCategories = new
                {
                    certificateExpiry = request.CertificateExpiry.Enabled,
                    certificateRenewed = request.CertificateRenewed.Enabled,
                    authRejected = request.SuspiciousAuthAttempts.AuthRejected.Enabled,
                    clientCertificateRejected = request.SuspiciousAuthAttempts.ClientCertificateRejected.Enabled,
                    scriptsWaitingApproval = request.ScriptsWaitingApproval.Enabled,
                    caBackupWarnings = request.CaBackupWarnings.Enabled,
                    revocationActions = request.RevocationActions.Enabled,
                    systemWarnings = request.SystemWarnings.Enabled,
                    agentCertificateIssued = request.AgentCertificateIssued.Enabled,
                    agentCertificateRevoked = request.AgentCertificateRevoked.Enabled,
                },
            }, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });

        // Mail
        bff.MapGet("/settings/mail", async (ISystemSettingsRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.GetMailAsync(ct)));
        bff.MapPut("/settings/mail", async (UpdateMailSettingsRequest request, ISystemSettingsRepository repo, IFieldEncryptor encryptor, HttpContext http, CancellationToken ct) =>
        {
            // Password precedence: a non-blank submitted password is trimmed and encrypted;
            // otherwise the stored encrypted password is kept; otherwise there is none. The
            // EncryptedPassword sent by the client is replaced in every branch, and the plaintext
            // Password is cleared before saving. Example: a blank Password with a stored secret
            // keeps the stored secret.
            var current = repo.Current();
            var password = request.EncryptedPassword;
            if (!string.IsNullOrWhiteSpace(request.Password))
                password = encryptor.Encrypt(request.Password.Trim());
            else if (!string.IsNullOrWhiteSpace(current.Smtp.EncryptedPassword))
                password = current.Smtp.EncryptedPassword;
            else
                password = null;
            var updated = await repo.SaveMailAsync(request with { EncryptedPassword = password, Password = null }, ct);
            var (operatorName, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync(AuditEvents.MailSettingsUpdated, operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });
        bff.MapPost("/settings/mail/test", async (MailTestRequest request, ISystemSettingsRepository repo, TeldaBex.Core.Services.Notifications.IEmailSenderFactory emailFactory, CancellationToken ct) =>
        {
            try
            {
                // A blank recipient sends to all configured alert recipients joined with ", ",
                // while a given recipient replaces them. The sender is built from the submitted
                // server, port, credentials and security mode, not from stored settings, so
                // unsaved values can be tried. Any exception becomes 400 mail_send_failed with its
                // message.
                var includeRecipients = string.IsNullOrWhiteSpace(request.Recipient);
                var recipients = includeRecipients
                    ? string.Join(", ", repo.Current().Smtp.AlertRecipients)
                    : request.Recipient!;
                var sender = emailFactory.Build(new C.Smtp(true, request.Server, request.Port, request.Username ?? string.Empty, request.Password, SecurityMode: request.SecurityMode));
                await sender.SendAsync(
                    recipients,
                    "[TeldaBex] Mail configuration test",
                    "TeldaBex mail settings are working. This message was sent by the Console Settings page.",
                    ct);
                return Results.Ok(new { ok = true, message = "Mail configuration test completed." });
            }
            catch (Exception e)
            {
                return Results.BadRequest(new { error = "mail_send_failed", message = e.Message });
            }
        });

        // Security
        bff.MapGet("/settings/security", async (ISystemSettingsRepository repo, IConfiguration configuration, HttpContext http, CancellationToken ct) =>
            Results.Ok(await repo.GetSecurityAsync(ct, HttpAuth.IsDocker(http), configuration)));
        bff.MapPut("/settings/security", async (UpdateSecuritySettingsRequest request, ISystemSettingsRepository repo, TeldaBex.Core.Services.ISecuritySettingsProvider provider, IManagementIpAllowlistProvider allowlist, Syvanex.TeldaBex.Web.Infrastructure.Auth.ConsoleSessionValidator consoleValidator, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // LoadAsync refreshes the provider before the comparison, so the list of changed names
            // is computed against stored values, not a stale cache.
            await provider.LoadAsync(ct);
            var current = provider.Current();
            // Audit only the categories that changed, plus the global IP allow-list.
            var changed = new List<string>();
            if (current.RequireMfaForAdmin != request.RequireMfaForAdmin) changed.Add(nameof(SecuritySettings.RequireMfaForAdmin));
            if (current.LdapUseSSL != request.LdapUseSSL) changed.Add(nameof(SecuritySettings.LdapUseSSL));
            if (current.AllowDirtyLdapCredentials != request.AllowDirtyLdapCredentials) changed.Add(nameof(SecuritySettings.AllowDirtyLdapCredentials));
            if (current.LoginIpHeader != request.LoginIpHeader) changed.Add(nameof(SecuritySettings.LoginIpHeader));
            if (current.LoginAttemptLimitPerIp != request.LoginAttemptLimitPerIp) changed.Add(nameof(SecuritySettings.LoginAttemptLimitPerIp));
            if (current.GlobalIpLimitPerMinute != request.GlobalIpLimitPerMinute) changed.Add(nameof(SecuritySettings.GlobalIpLimitPerMinute));
            if (current.MinimumSecondsBetweenIpRequests != request.MinimumSecondsBetweenIpRequests) changed.Add(nameof(SecuritySettings.MinimumSecondsBetweenIpRequests));
            // The five console password rules are reported together as one ConsolePasswordPolicy
            // entry when any of them differs.
            if (current.ConsolePasswordMinLength != request.ConsolePasswordMinLength
                || current.ConsolePasswordRequireUpper != request.ConsolePasswordRequireUpper
                || current.ConsolePasswordRequireLower != request.ConsolePasswordRequireLower
                || current.ConsolePasswordRequireDigit != request.ConsolePasswordRequireDigit
                || current.ConsolePasswordRequireSpecial != request.ConsolePasswordRequireSpecial)
                changed.Add("ConsolePasswordPolicy");

            // Both caches are invalidated right after the save. The audit lists the changed names
            // plus the whole global IP allow-list, which is logged on every save whether it
            // changed or not.
            var updated = await repo.SaveSecurityAsync(request, ct);
            // Invalidate the cached settings so the rest of the process stops reading
            // the superseded values.
            provider.Invalidate();
            allowlist.Invalidate();
            var (operatorName, operatorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.SecuritySettingsUpdated, operatorName, operatorId, "SystemSettings", "singleton", new
            {
                GlobalIpAllowlist = updated.AccessControl.GlobalIpAllowlist,
                changed,
            }, ClientIpOf(http), ct);
            // The response is decided after saving. If the console session validator no longer
            // allows issuance for this request under the new settings, the caller gets 400, even
            // though the settings are already stored.
            return consoleValidator.AllowsIssuance(http, updated)
                ? Results.Ok(updated)
                : Results.BadRequest(new { error = "support_not_supported", message = "Management IP allow-list updated. Use the local development user or disable the console allow-list before changing this development tier." });
        });

        // Forwarded headers (forced hostname / client IP resolution)
        bff.MapGet("/settings/forwarded-headers", async (ISystemSettingsRepository repo, IConfiguration configuration, CancellationToken ct) =>
            Results.Ok(await repo.GetForwardedHeadersAsync(ct, configuration)));
        bff.MapPut("/settings/forwarded-headers", async (UpdateForwardedHeadersRequest request, ISystemSettingsRepository repo, IForwardedHeadersProvider provider, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The save comes first, then the provider's cache is invalidated so forwarded-header
            // handling reads the new trust settings. The audit entry lists the submitted values.
            var updated = await repo.SaveForwardedHeadersAsync(request, ct);
            provider.Invalidate();
            var (operatorName, operatorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ForwardedHeadersSettingsUpdated, operatorName, operatorId, "SystemSettings", "singleton", new
            {
                request.TrustForwardedHeaders,
                request.TrustedProxyIps,
                request.TrustedProxyPrefixes,
                request.TrustForwardedPort,
                request.PreserveClientPortInFor,
            }, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });

        // Blocked IPs — failed-login-attempt blocking.
        bff.MapGet("/settings/security/blocked-ips", async (IBlockedIpRepository repo, bool? activeOnly, CancellationToken ct) =>
            Results.Ok(await repo.ListAsync(activeOnly, ct)));
        bff.MapPost("/settings/security/blocked-ips", async (BlockIpRequest request, IBlockedIpRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The address is trimmed before storage. BlockedUntilUtc is now plus DurationMinutes,
            // so 90 blocks until 90 minutes after the request. Guid.Empty is passed as the id, and
            // the record the repository returns is the one audited and answered.
            if (string.IsNullOrWhiteSpace(request.IpAddress))
                return Results.BadRequest("ipAddress is required.");

            var (operatorName, operatorId) = ActorOf(http);
            var now = DateTime.UtcNow;
            var created = await repo.CreateAsync(new BlockedIp(
                Guid.Empty,
                request.IpAddress.Trim(),
                now,
                now.AddMinutes(request.DurationMinutes),
                request.Reason?.Trim(),
                operatorId), ct);
            await audit.RecordAsync(AuditEvents.BlockedIpCreated, operatorName, operatorId, "BlockedIp", created.Id.ToString(), new
            {
                created.IpAddress,
                created.BlockedUntilUtc,
                durationMinutes = request.DurationMinutes,
                reason = created.Reason,
            }, ClientIpOf(http), ct);
            return Results.Ok(created);
        });
        bff.MapDelete("/settings/security/blocked-ips/{id:guid}", async (Guid id, IBlockedIpRepository repo, ILoginBlockService blockService, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var existing = await repo.GetAsync(id, ct);
            if (existing is null)
                return Results.NotFound();
            // last is true when no other active block exists for the same address. Only then is
            // the failed-login count reset after the delete, so removing one of two overlapping
            // blocks keeps the counter. It is computed before the delete, and the record being
            // removed is excluded by id.
            var last = !await repo.HasAnyOtherActiveAsync(existing.IpAddress, id, ct);

            var (operatorName, operatorId) = ActorOf(http);
            await repo.DeleteAsync(id, ct);
            if (last)
                await blockService.ResetCountForAsync(existing.IpAddress, ct);
            await audit.RecordAsync(AuditEvents.BlockedIpUnblocked, operatorName, operatorId, "BlockedIp", id.ToString(), new
            {
                existing.IpAddress,
                existing.BlockedUntilUtc,
                existing.Reason,
            }, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // Webhooks
        bff.MapGet("/settings/webhooks", async (ISystemSettingsRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.GetWebhookAsync(ct)));
        bff.MapPut("/settings/webhooks", async (UpdateWebhookSettingsRequest request, ISystemSettingsRepository repo, IFieldEncryptor encryptor, HttpContext http, CancellationToken ct) =>
        {
            var updated = await repo.SaveWebhookAsync(WebhookSecretProtector.Preserve(repo.Current().Webhooks, request), ct);
            var (operatorName, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync(AuditEvents.WebhookSettingsUpdated, operatorName, operatorId, ClientIpOf(http), ct);
            return Results.Ok(updated);
        });
        bff.MapPost("/settings/webhooks/test", async (WebhookTestRequest request, ISystemSettingsRepository repo, IFieldEncryptor encryptor, Syvanex.TeldaBex.Core.Services.Notifications.IWebhookSender webhook, CancellationToken ct) =>
        {
            try
            {
                // The test starts from the stored webhook settings and lays over them the
                // submitted enabled flag, URL, secret and bearer token. The two secrets are
                // resolved against the stored ones by ResolveSubmittedSecret. Nothing is saved,
                // and any exception becomes 400 webhook_failed.
                var settings = repo.Current().Webhooks with
                {
                    Enabled = request.Enabled,
                    Url = request.Url,
                    Secret = WebhookSecretProtector.ResolveSubmittedSecret(request.Secret, repo.Current().Webhooks.Secret, encryptor),
                    BearerToken = WebhookSecretProtector.ResolveSubmittedSecret(request.BearerToken, repo.Current().Webhooks.BearerToken, encryptor),
                };
                await webhook.SendTestAsync(settings, ct);
                return Results.Ok(new { ok = true, message = "Webhook test completed successfully." });
            }
            catch (Exception e)
            {
                return Results.BadRequest(new { error = "webhook_failed", message = e.Message });
            }
        });

        // Syslog
        bff.MapGet("/settings/syslog", async (ISystemSettingsRepository repo, ISyslogForwarder syslog, CancellationToken ct) =>
        {
            var settings = await repo.GetSyslogAsync(syslog, ct);
            return Results.Ok(new { settings, diagnostics = syslog.Diagnostics() });
        });
        bff.MapPut("/settings/syslog", async (UpdateSyslogSettingsRequest request, ISystemSettingsRepository repo, ISyslogForwarder syslog, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // Two audit records are written: the settings audit naming the operator, and a system
            // record with the server, transport and debug-only flag. Diagnostics are read after
            // the save.
            var updated = await repo.SaveSyslogAsync(request, ct);
            var (operatorName, operatorId) = ActorOf(http);
            await repo.RecordSettingsAuditAsync(AuditEvents.SyslogSettingsUpdated, operatorName, operatorId, ClientIpOf(http), ct);
            await audit.RecordSystemAsync(AuditEvents.SyslogSettingsUpdated, new
            {
                server = updated.Server,
                transport = updated.Transport,
                debugOnly = updated.DebugOnly,
            }, ClientIpOf(http), ct);
            return Results.Ok(new { settings = updated, diagnostics = syslog.Diagnostics() });
        });
        bff.MapPost("/settings/syslog/test", async (ISyslogForwarder syslog, CancellationToken ct) =>
            Results.Ok(new { diagnostics = await syslog.TestAsync(ct) }));

        // SCEP endpoints
        bff.MapGet("/scep-endpoints", async (IScepEndpointRepository repo, ISystemSettingsRepository settings, CancellationToken ct) =>
        {
            // FullUrl is a plain concatenation of the stored BaseUrl and the endpoint path. The
            // general settings route stores BaseUrl without trailing slashes, so a path starting
            // with "/" joins with exactly one slash.
            var baseUrl = settings.Current().BaseUrl;
            var endpoints = await repo.ListAsync(ct);
            return Results.Ok(endpoints.Select(e => e with { FullUrl = $"{baseUrl}{e.Url}" }));
        });
        bff.MapGet("/scep-endpoints/{id:guid}", async (Guid id, IScepEndpointRepository repo, ISystemSettingsRepository settings, CancellationToken ct) =>
        {
            var baseUrl = settings.Current().BaseUrl;
            return await repo.GetAsync(id, ct) is { } ep
                ? Results.Ok(ep with { FullUrl = $"{baseUrl}{ep.Url}" })
                : Results.NotFound();
        });
        bff.MapPost("/scep-endpoints", async (CreateScepEndpointRequest request, ILicenseService licenseService, IScepEndpointRepository repo, ITemplateRepository templates, ICaRepository cas, IAdDomainRepository ads, IAuditRepository audit, IFieldEncryptor encryptor, ISystemSettingsRepository settings, ISecuritySettingsProvider securityProvider, HttpContext http, CancellationToken ct) =>
        {
            // Checks run in order: URL format (400), then the license capability with quantity 0
            // and the SCEP count check (each 409), then the CA. With no CA id, the default active
            // CA is chosen, and CaId can stay null when there is none. An explicit id must exist
            // and be Active or Trusted.
            if (!LicenseResourceHelpers.ValidateUrl(request.Url, out var urlError)) return Results.BadRequest(new { error = urlError });
            if (!await LicenseCheck.IsAllowedAsync(licenseService, Capability.ScepEndpoint, 0, ct))
                return Results.Conflict(new { error = "license_blocked", message = "SCEP endpoint creation is blocked by your license." });
            if (await LicenseResourceHelpers.ScepCountForKeyChecksAsync(licenseService, repo, ct) is { } scepError)
                return Results.Conflict(new { error = scepError.code, message = scepError.message });
            Guid? caId = request.CaId;
            if (caId is null)
            {
                var activeCa = await LicenseResourceHelpers.DefaultActiveCaAsync(cas, ct);
                caId = activeCa?.Id;
            }
            else
            {
                var ca = await cas.GetAsync(caId.Value, ct);
                if (ca is null) return Results.BadRequest(new { error = "ca_not_found" });
                if (ca.Status != CaLifecycleStatus.Active && ca.Status != CaLifecycleStatus.Trusted)
                    return Results.BadRequest(new { error = "ca_inactive" });
            }
            var adDomain = request.ActiveDirectoryDomainId is not null ? await ads.GetAsync(request.ActiveDirectoryDomainId.Value, ct) : null;

            // When no challenge password is supplied, a 16-character one is generated; either way
            // only the encrypted form is passed to the repository. A null template list is stored
            // as empty. The creation snapshot is captured only after the audit entry is written.
            var setting = await repo.CreateAsync(request with
            {
                CaId = caId,
                ServerChallengePassword = encryptor.Encrypt(request.ServerChallengePassword ?? GeneratePassword()),
                LinkedTemplateIds = request.LinkedTemplateIds ?? [],
            }, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ScepEndpointCreated, actorUsername, actorId, "ScepEndpoint", setting.Id.ToString(),
                new { name = setting.Name, url = setting.Url, authMethod = setting.AuthMethod, templateCount = setting.LinkedTemplateIds.Count }, ClientIpOf(http), ct);
            // Capture config-shaped values once, at creation.
            await repo.SaveSnapshotAsync(setting.Id, await ScepSnapshotReader.ScepCaptureAsync(setting, settings, securityProvider, ads, ct), ct);
            return Results.Ok(setting);
        });
        bff.MapPut("/scep-endpoints/{id:guid}", async (Guid id, UpdateScepEndpointRequest request, IScepEndpointRepository repo, ITemplateRepository templates, ICaRepository cas, IAdDomainRepository ads, IAuditRepository audit, IFieldEncryptor encryptor, ISystemSettingsRepository settings, ISecuritySettingsProvider securityProvider, HttpContext http, CancellationToken ct) =>
        {
            if (!LicenseResourceHelpers.ValidateUrl(request.Url, out var urlError))
                return Results.BadRequest(new { error = urlError });
            // An explicit CA id must exist and be Active or Trusted. Without one, the endpoint's
            // current CA is kept, and this branch is also where an unknown endpoint first answers
            // 404.
            Guid? existingCaId = null;
            if (request.CaId is not null)
            {
                var ca = await cas.GetAsync(request.CaId.Value, ct);
                if (ca is null) return Results.BadRequest(new { error = "ca_not_found" });
                if (ca.Status != CaLifecycleStatus.Active && ca.Status != CaLifecycleStatus.Trusted)
                    return Results.BadRequest(new { error = "ca_inactive" });
            }
            else
            {
                var current = await repo.GetAsync(id, ct);
                if (current is null) return Results.NotFound();
                existingCaId = current.CaId;
            }
            var adDomain = request.ActiveDirectoryDomainId is not null ? await ads.GetAsync(request.ActiveDirectoryDomainId.Value, ct) : null;
            var (actorUsername, actorId) = ActorOf(http);

            // The endpoint is read again to decide what is frozen. While templates reference it,
            // its name and linked template list keep their stored values, and any change the
            // request makes to them is ignored. The other fields still update.
            var stored = await repo.GetAsync(id, ct);
            if (stored is null) return Results.NotFound();
            var referenced = await repo.AreTemplatesReferencedAsync(id, ct);
            var updateRequest = request with
            {
                Name = referenced ? stored.Name : request.Name,
                LinkedTemplateIds = referenced ? stored.LinkedTemplateIds : request.LinkedTemplateIds ?? [],
                CaId = request.CaId ?? existingCaId,
            };

            var updated = await repo.UpdateAsync(id, updateRequest, ct);
            if (updated is null)
                return Results.NotFound();
            await audit.RecordAsync(AuditEvents.ScepEndpointUpdated, actorUsername, actorId, "ScepEndpoint", updated.Id.ToString(),
                new { name = updated.Name, url = updated.Url, isActive = updated.IsActive, templateCount = updated.LinkedTemplateIds.Count }, ClientIpOf(http), ct);
            // NULL-safe — no first creation snapshot yet (upgrade window) is a skip, not an error.
            if ((await repo.GetSnapshotAsync(id, ct))?.ConfigSnapshot is { Length: > 0 } existing)
            {
                // The existing snapshot goes through SnapshotConfig.Transform with a callback over
                // the stored JSON. A non-null second result is saved, and a null one leaves the
                // snapshot untouched.
                var fresh = await ScepSnapshotReader.ScepCaptureAsync(updated, settings, securityProvider, ads, ct);
                var (_, changed) = SnapshotConfig.Transform(existing,
                    n => { var doc = System.Text.Json.Nodes.JsonNode.Parse(n)!.AsObject(); fresh["Id"] = doc["Id"]!.DeepClone(); return doc.ToJsonString(); });
                if (changed is not null)
                    await repo.SaveSnapshotAsync(id, changed, ct);
            }
            return Results.Ok(updated);
        });
        bff.MapDelete("/scep-endpoints/{id:guid}", async (Guid id, IScepEndpointRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            // The reference check runs before the existence check, so an endpoint still in use
            // answers 409 without being loaded.
            if (await repo.AreTemplatesReferencedAsync(id, ct))
                return Results.Conflict(new { error = "endpoint_in_use", message = "This SCEP endpoint cannot be deleted because it is still used by one or more certificate templates." });
            var deleted = await repo.GetAsync(id, ct);
            if (deleted is null) return Results.NotFound();
            await repo.DeleteAsync(id, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.ScepEndpointDeleted, actorUsername, actorId, "ScepEndpoint", deleted.Id.ToString(),
                new { name = deleted.Name, url = deleted.Url }, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // EST endpoints
        bff.MapGet("/est-endpoints", async (IEstEndpointRepository repo, ISystemSettingsRepository settings, CancellationToken ct) =>
        {
            var baseUrl = settings.Current().BaseUrl;
            var endpoints = await repo.ListAsync(ct);
            return Results.Ok(endpoints.Select(e => e with { FullUrl = $"{baseUrl}{e.Url}" }));
        });
        bff.MapGet("/est-endpoints/{id:guid}", async (Guid id, IEstEndpointRepository repo, ISystemSettingsRepository settings, CancellationToken ct) =>
        {
            var baseUrl = settings.Current().BaseUrl;
            return await repo.GetAsync(id, ct) is { } ep
                ? Results.Ok(ep with { FullUrl = $"{baseUrl}{ep.Url}" })
                : Results.NotFound();
        });
        bff.MapPost("/est-endpoints", async (CreateEstEndpointRequest request, ILicenseService licenseService, IEstEndpointRepository repo, ITemplateRepository templates, ICaRepository cas, IAuditRepository audit, ISystemSettingsRepository settings, HttpContext http, CancellationToken ct) =>
        {
            // Maps the feature names "est" and "post_auth" to their license capabilities and
            // answers false for any other name. quantity defaults to 0.
            async Task<bool> capabilityAllowed(string feature, long quantity = 0) => feature switch
            {
                "est" => await LicenseCheck.IsAllowedAsync(licenseService, Capability.Est, quantity, ct),
                "post_auth" => await LicenseCheck.IsAllowedAsync(licenseService, Capability.PostAuthEnrolment, quantity, ct),
                _ => false,
            };
            Task<int> runningCount() => repo.CountRunningAsync(ct);
            // Counts the listed endpoints whose AuthMethod is CertificateAuth. The count is handed
            // to the license check as the figure used for key checks.
            Func<Task<int>> est_count_key_checks = async () =>
            {
                var certAuthCount = 0;
                var all = await repo.ListAsync(ct);
                foreach (var ep in all)
                    if (ep.AuthMethod == EstAuthMethods.CertificateAuth)
                        certAuthCount++;
                return certAuthCount;
            };

            // The helpers are passed as delegates, so each count is queried only if
            // CheckCreationAsync calls it, and resolveCertId always yields null. A returned error
            // becomes 409 with its code, or license_error when the code is null.
            var (error, _, certId) = await EstLicenseEnforcement.CheckCreationAsync(
                fagmt: licenseService, isFrontDesk: false,
                request: new() { Url = request.Url, AuthMethod = request.AuthMethod },
                runningCountAsync: runningCount,
                countForKeyChecksAsync: est_count_key_checks,
                capabilityAllowedAsync: capabilityAllowed,
                resolveCertId: _ => null,
                ct);
            if (error is not null)
            {
                var code = error.Code ?? "license_error";
                return Results.Conflict(new { error = code, message = error.Message });
            }

            LicenseResourceHelpers.ValidateEst(request.Url, out _, out _);
            Guid? caId = request.CaId;
            if (caId is null)
            {
                var activeCa = await LicenseResourceHelpers.DefaultActiveCaAsync(cas, ct);
                caId = activeCa?.Id;
            }
            else
            {
                var ca = await cas.GetAsync(caId.Value, ct);
                if (ca is null) return Results.BadRequest(new { error = "ca_not_found" });
                if (ca.Status != CaLifecycleStatus.Active && ca.Status != CaLifecycleStatus.Trusted)
                    return Results.BadRequest(new { error = "ca_inactive" });
            }

            // A request maximum of zero or less becomes null, so 0 is stored as null and 5 as 5.
            // The same rule applies to the user and the device limit.
            var userMax = request.PostAuthenticationUserMaximumRequests > 0 ? request.PostAuthenticationUserMaximumRequests : (int?)null;
            var deviceMax = request.PostAuthenticationDeviceMaximumRequests > 0 ? request.PostAuthenticationDeviceMaximumRequests : (int?)null;
            // A new endpoint starts with a running count of 0 and no last invocation time or
            // address. Guid.Empty is passed as the id, and CreateAsync returns the stored endpoint
            // that is audited and answered.
            var ep = new EstEndpoint(Guid.Empty, request.Name, request.Url, request.AuthMethod, request.IsActive, 0, request.RevocationEnabled,
                request.PostAuthenticationEnabled, userMax, deviceMax, request.AuthenticatedUserTemplateId, request.AuthenticatedDeviceTemplateId,
                null, null,
                request.LinkedTemplateIds ?? [], caId, request.HasSharedSecret, false,
                request.ServerLogin, request.ServerPassword, request.ValidateCertificateChain);
            var created = await repo.CreateAsync(ep, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.EstEndpointCreated, actorUsername, actorId, "EstEndpoint", created.Id.ToString(),
                new { name = created.Name, url = created.Url, authMethod = created.AuthMethod, templateCount = created.LinkedTemplateIds.Count }, ClientIpOf(http), ct);
            // Capture config-shaped values once, at creation.
            await repo.SaveSnapshotAsync(created.Id, EstSnapshotReader.EstCapture(created, settings), ct);
            return Results.Ok(created);
        });
        bff.MapPut("/est-endpoints/{id:guid}", async (Guid id, UpdateEstEndpointRequest request, IEstEndpointRepository repo, ITemplateRepository templates, ICaRepository cas, IAuditRepository audit, ISystemSettingsRepository settings, HttpContext http, CancellationToken ct) =>
        {
            // current may be null. In that case the CA comes only from the request, the running
            // count is 0, the last invocation is null, and a null from UpdateAsync answers 404.
            // Otherwise the running count and last invocation are carried over, so an edit does
            // not reset them.
            var current = await repo.GetAsync(id, ct);

            LicenseResourceHelpers.ValidateEst(request.Url, out _, out _);
            Guid? caId = request.CaId ?? current?.CaId;
            if (request.CaId is not null)
            {
                var ca = await cas.GetAsync(request.CaId.Value, ct);
                if (ca is null) return Results.BadRequest(new { error = "ca_not_found" });
                if (ca.Status != CaLifecycleStatus.Active && ca.Status != CaLifecycleStatus.Trusted)
                    return Results.BadRequest(new { error = "ca_inactive" });
            }

            var userMax = request.PostAuthenticationUserMaximumRequests > 0 ? request.PostAuthenticationUserMaximumRequests : (int?)null;
            var deviceMax = request.PostAuthenticationDeviceMaximumRequests > 0 ? request.PostAuthenticationDeviceMaximumRequests : (int?)null;
            var ep = new EstEndpoint(id, request.Name, request.Url, request.AuthMethod, request.IsActive, current?.RunningRequestCount ?? 0, request.RevocationEnabled,
                request.PostAuthenticationEnabled, userMax, deviceMax, request.AuthenticatedUserTemplateId, request.AuthenticatedDeviceTemplateId,
                current?.LastInvocationUtc, current?.LastInvocationIp,
                request.LinkedTemplateIds ?? [], caId, request.HasSharedSecret, false,
                request.ServerLogin, request.ServerPassword, request.ValidateCertificateChain);
            // Templates and CA are referenced by id, not captured here.
            var updated = await repo.UpdateAsync(ep, ct);
            if (updated is null)
                return Results.NotFound();
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.EstEndpointUpdated, actorUsername, actorId, "EstEndpoint", updated.Id.ToString(),
                new { name = updated.Name, url = updated.Url, isActive = updated.IsActive, templateCount = updated.LinkedTemplateIds.Count }, ClientIpOf(http), ct);
            // NULL-safe — no first creation snapshot yet (upgrade window) is a skip, not an error.
            if ((await repo.GetSnapshotAsync(id, ct))?.ConfigSnapshot is { Length: > 0 } existing)
            {
                // The same snapshot refresh as the SCEP update: it is skipped when there is no
                // non-empty stored snapshot, and saved only when the transform returns a changed
                // document.
                var fresh = EstSnapshotReader.EstCapture(updated, settings);
                var (_, changed) = SnapshotConfig.Transform(existing,
                    n => { var doc = System.Text.Json.Nodes.JsonNode.Parse(n)!.AsObject(); fresh["Id"] = doc["Id"]!.DeepClone(); return doc.ToJsonString(); });
                if (changed is not null)
                    await repo.SaveSnapshotAsync(id, changed, ct);
            }
            return Results.Ok(updated);
        });
        bff.MapDelete("/est-endpoints/{id:guid}", async (Guid id, IEstEndpointRepository repo, IAuditRepository audit, HttpContext http, CancellationToken ct) =>
        {
            var deleted = await repo.GetAsync(id, ct);
            if (deleted is null) return Results.NotFound();
            await repo.DeleteAsync(id, ct);
            var (actorUsername, actorId) = ActorOf(http);
            await audit.RecordAsync(AuditEvents.EstEndpointDeleted, actorUsername, actorId, "EstEndpoint", deleted.Id.ToString(),
                new { name = deleted.Name, url = deleted.Url }, ClientIpOf(http), ct);
            return Results.NoContent();
        });

        // API Keys
        bff.MapGet("/api-keys", async (TeldaBex.Core.Abstractions.IApiKeyRepository repo, CancellationToken ct) =>
            Results.Ok(await repo.ListAsync(ct)));
        // The name is required, and an expiry, when given, must be later than the current UTC
        // time. The license is asked about the existing key count. A caller filtered to one key
        // group may only create keys scoped to that same group, while a request with no group
        // passes this check.
        bff.MapPost("/api-keys", async (CreateBffApiKeyRequest request, TeldaBex.Core.Abstractions.IApiKeyRepository repo, TeldaBex.Core.Abstractions.ILicenseService licenseService, HttpContext http, CancellationToken ct) =>
        {
            if (string.IsNullOrWhiteSpace(request.Name))
                return Results.BadRequest("Name is required.");
            if (request.ExpiresUtc is not null && request.ExpiresUtc.Value <= DateTime.UtcNow)
                return Results.BadRequest("Expiry must be a future date and time.");
            var existing = await repo.ListAsync(ct);
            if (!await LicenseCheck.IsAllowedAsync(licenseService, Capability.ApiKeys, existing.Count, ct))
                return Results.Conflict(new { error = "license_blocked", message = "API key creation is blocked by your license." });
            if (request.GroupId is { } scopedGroupId && Policies.FilterByKeyGroup(http) is { } keyGroupId && scopedGroupId != keyGroupId)
                return Results.Forbid();
            // The stored ApiKey holds the prefix and hash, not the raw key. The raw key appears
            // only in this response, inside the registration code made of prefix plus raw key.
            var generated = CryptoKeys.GenerateApiKey();
            var key = new ApiKey(
                Guid.Empty,
                request.Name.Trim(),
                generated.Prefix,
                generated.KeyHash,
                true,
                request.Role,
                Policies.DefaultGroupId,
                DateTime.UtcNow,
                null,
                null,
                request.GroupId,
                request.ExpiresUtc
            );
            await repo.CreateAsync(key, ct);
            return Results.Ok(new
            {
                message = $"Store this API Key. It won't be displayed again. TeldaBex Registration Code: {key.Prefix}{generated.RawKey}",
                teldaBexRegistrationCode = $"{key.Prefix}{generated.RawKey}",
                apiKey = key
            });
        });
        // Deletion deactivates the key and answers 204 once DeactivateAsync returns.
        bff.MapDelete("/api-keys/{id:guid}", async (Guid id, TeldaBex.Core.Abstractions.IApiKeyRepository repo, CancellationToken ct) =>
        {
            await repo.DeactivateAsync(id, ct);
            return Results.NoContent();
        });

        // ─── Portal endpoints ───
        // Scoped to the signed-in console user's own principals.
        bffSelf.MapGet("/my-certificates", async (ICertificateRepository certificates, IEnrollmentRequestRepository enrollments, HttpContext http, CancellationToken ct) =>
        {
            // Both lists are filtered by the username and groups taken from the signed-in
            // principal's claims, never from query input.
            var (username, _, groups) = PortalPrincipalId.FromClaims(http.User);
            return Results.Ok(new { certificates = await certificates.ListForUserAsync(username, groups, ct), enrollments = await enrollments.ListForUserAsync(username, groups, ct) });
        });

        bffSelf.MapGet("/my-enrollments", async (IEnrollmentRequestRepository enrollments, HttpContext http, CancellationToken ct) =>
        {
            var (username, _, groups) = PortalPrincipalId.FromClaims(http.User);
            return Results.Ok(await enrollments.ListForUserAsync(username, groups, ct));
        });

        bffSelf.MapPost("/my-certificates/csr", async (MyCsrRequest request, ICertificateRepository certificates, IEnrollmentRequestRepository enrollments, ISystemSettingsRepository settings, HttpContext http, CancellationToken ct) =>
        {
            // The certificate is always owned by the authenticated session itself.
            var (operatorUsername, operatorId, portalOwnerSid, portalOwnerDn, portalAlias) = PortalPrincipalId.FromClaimsWithAlias(http.User);
            // The exponent must be odd and between 3 and 65537: 3 and 65537 pass, while 1, 4 and
            // 65539 fail. Validity must be a whole number of years from 1 to 5.
            if (request.E is <= 1 or > 65537 || (request.E & 1) == 0)
                return Results.BadRequest(new { error = "invalid_exponent", message = "RSA public exponent must be a positive odd integer greater than 1." });
            if (request.ValidityYears is not (1 or 2 or 3 or 4 or 5))
                return Results.BadRequest(new { error = "invalid_validity", message = "Validity must be 1, 2, 3, 4 or 5 years." });

            // On success the certificate is read again by id, together with its PEM. der is the
            // base64 of that PEM converted to DER, and it is null when no PEM is stored.
            var imported = await PortalCsrService.CreateAsync(request, portalOwnerSid, portalOwnerDn, portalAlias, operatorUsername, certificates, enrollments, settings, ct);
            if (imported.Error is not null)
                return Results.BadRequest(new { error = imported.Error.Code, message = imported.Error.Message, details = imported.Error.Details });

            var created = await certificates.GetAsync(imported.Certificate!.Id, ct);
            var pem = await certificates.GetPemAsync(imported.Certificate.Id, ct);
            return Results.Ok(new
            {
                requestId = imported.RequestId,
                certificate = created,
                pem,
                der = pem is null ? null : Convert.ToBase64String(CertificateFormatting.PemToDer(pem)),
            });
        });

        // Portal enrollment, account-scoped.
        bffSelf.MapGet("/portal/templates", async (ITemplateRepository templates, CancellationToken ct) =>
            Results.Ok(await templates.ListActiveAsync(ct)));

        bffSelf.MapPost("/portal/enroll", async (PortalEnrollRequest request, ITemplateRepository templates, IEnrollmentRequestRepository requests, IAuditRepository audit, ICaEngine caEngine, TeldaBexDbContext db, HttpContext http, CancellationToken ct) =>
        {
            var (userSid, userDn, groups) = PortalPrincipalId.FromClaims(http.User);
            var (operatorUsername, operatorId) = ActorOf(http);
            return await PortalBffService.EnrolAsync(request, userSid, userDn, groups, operatorUsername, operatorId, templates, requests, audit, caEngine, db, ClientIpOf(http), ct);
        });

        // Converts a PEM certificate (and, when uploaded, its matching private key)
        // to a .pfx. Local-only — no revocation lookup, no upstream fetch.
        bffSelf.MapPost("/tools/convert", async (HttpRequest httpRequest, TeldaBex.Core.Services.CertificateConversionService converter, Microsoft.Extensions.Logging.ILogger<Program> logger, CancellationToken ct) =>
        {
            // A multipart form is required. The cert file must be present and non-empty, the key
            // file is optional, and each may be at most ToolFormLimits.MaxFileSize bytes, or the
            // request gets 400.
            if (!httpRequest.HasFormContentType)
                return Results.Problem("Expected a multipart form.", statusCode: 400);
            var form = await httpRequest.ReadFormAsync(ct);
            var cert = form.Files.GetFile("cert");
            if (cert is null || cert.Length == 0)
                return Results.Problem("No certificate file was received.", statusCode: 400);
            var key = form.Files.GetFile("key");

            if (cert.Length > ToolFormLimits.MaxFileSize
                || (key is not null && key.Length > ToolFormLimits.MaxFileSize))
                return Results.Problem("Upload exceeds the 1 MB limit.", statusCode: 400);

            try
            {
                // The file contents are read on thread-pool tasks that are handed to the converter
                // unawaited, so the converter awaits them itself. A missing key is passed as an
                // already completed task holding null.
                var result = await converter.ConvertToPfxAsync(
                    Task.Run(() => ReadAllText(cert), ct),
                    key is null ? Task.FromResult<string?>(null) : Task.Run(() => ReadAllText(key), ct),
                    ct);
                return Results.File(result.PfxBytes, "application/x-pkcs12", result.FileName);
            }
            catch (CertificateConversionException ex)
            {
                // Only CertificateConversionException becomes 400, with its reason as the problem
                // title and a warning log. Other exceptions propagate.
                logger.LogWarning(ex, "Certificate conversion rejected for reason {Reason}", ex.Reason);
                return Results.Problem(ex.Message, statusCode: 400, title: ex.Reason);
            }
        }).DisableAntiforgery();

        // Tools → CSR (pre-registered CSRs)
        bffSelf.MapGet("/tools/csr", async (IPortalCsrRepository repo, HttpContext http, CancellationToken ct) =>
        {
            // The list is scoped to the caller's own username.
            var (operatorUsername, _) = ActorOf(http);
            return Results.Ok(await repo.ListAsync(operatorUsername, ct));
        });
        bffSelf.MapPost("/tools/csr", async (CreatePortalCsrRequest request, IPortalCsrRepository repo, IFieldEncryptor encryptor, HttpContext http, CancellationToken ct) =>
        {
            var (operatorUsername, _) = ActorOf(http);
            // The CSR is trimmed before the blank check. Both O and OU must be found, and the
            // CSR's certificate type must equal the login's certificate type, ignoring case; each
            // failure returns 400.
            var csr = request.Csr.Trim();
            if (string.IsNullOrWhiteSpace(csr))
                return Results.BadRequest(new { error = "csr_required", message = "Paste a CSR to add" });
            var identifier = PortalOwnershipService.CsrIdentifier(csr, out var o, out var ou);
            if (o is null || ou is null)
                return Results.BadRequest(new { error = "csr_unparseable", message = "No valid O and OU could be determined from this CSR" });
            // The CSR's certificate type must match this login's own certificate type.
            var certificateType = PortalOwnershipService.CertificateTypeOf(csr);
            if (certificateType is null)
                return Results.BadRequest(new { error = "csr_type_unknown", message = "Unable to determine a certificate type from this CSR" });
            if (!string.Equals(certificateType, http.User.GetCertificateType(), StringComparison.OrdinalIgnoreCase))
                return Results.BadRequest(new { error = "csr_type_mismatch", message = $"This CSR is for {certificateType}, but your login certificate type is {http.User.GetCertificateType()}" });
            var issuedAt = DateTime.UtcNow;
            // NotAfter is the current UTC time cut to whole seconds, plus ValidityYears. For
            // example 12:30:45.678 with ValidityYears 2 becomes 12:30:45 on the same day two years
            // later. AddYears moves 29 February to 28 February when the target year is not a leap
            // year.
            var notAfter = new DateTime(issuedAt.Year, issuedAt.Month, issuedAt.Day, issuedAt.Hour, issuedAt.Minute, issuedAt.Second, DateTimeKind.Utc).AddYears(request.ValidityYears);
            // The private key is trimmed and encrypted before storage, while the password is
            // stored as submitted. The owner is the caller's username.
            var created = await repo.CreateAsync(new PortalCsrHolding(Guid.Empty, operatorUsername, csr, encryptor.Encrypt(request.PrivateKey.Trim()), request.ValidityYears, notAfter, o, ou, identifier, false, null, null, request.Password, DateTime.UtcNow), ct);
            return Results.Ok(new { holding = created, message = "CSR added" });
        });
        bffSelf.MapDelete("/tools/csr/{id:guid}", async (Guid id, IPortalCsrRepository repo, HttpContext http, CancellationToken ct) =>
        {
            var (operatorUsername, _) = ActorOf(http);
            // Deletion is scoped by the caller's username as well as the id, and answers 204 once
            // DeleteAsync returns.
            await repo.DeleteAsync(id, operatorUsername, ct);
            return Results.NoContent();
        });
        bffSelf.MapPost("/tools/csr/{id:guid}/complete", async (Guid id, CompleteCsrRequest request, IPortalCsrRepository repo, IFieldEncryptor encryptor, ICaEngine caEngine, HttpContext http, CancellationToken ct) =>
        {
            // The chain comes from the default CA or, when there is none, the first listed CA;
            // with neither, the route throws. Each chain certificate's SHA-1 thumbprint in
            // lowercase hex is compared with request.CaThumbprint, ignoring case.
            var cert = Convert.FromBase64String(request.Base64Cert);
            var ca = await caEngine.GetDefaultAsync(ct) ?? (await caEngine.ListAsync(ct)).FirstOrDefault()
                ?? throw new InvalidOperationException("No Certification Authority is available to source the CA chain from");
            var chain = await caEngine.GetCaChainAsync(ca.Id, ct);
            var matchingCa = chain
                .Select(p => (Thumbprint: Convert.ToHexStringLower(CertificateFormatting.ComputeSha1Thumbprint(Convert.FromBase64String(p.DerBase64))), Ca: Convert.ToBase64String(Convert.FromBase64String(p.DerBase64))))
                .FirstOrDefault(c => string.Equals(c.Thumbprint, request.CaThumbprint, StringComparison.OrdinalIgnoreCase));
            // With no match, FirstOrDefault yields the default tuple, whose Ca is null; that is
            // how a missing CA certificate is detected.
            if (matchingCa.Ca is null)
                throw new InvalidOperationException("Unable to find the CA Certificate for this holding");
            // The PFX is built from the uploaded certificate, the decrypted submitted private key
            // and the matched CA certificate, with an empty string as the password. The holding is
            // then completed under the caller's username.
            var pfx = new CertificateService().BuildPfxBundleBase64(cert, encryptor.Decrypt(request.PrivateKey), matchingCa.Ca, null, string.Empty);
            var (operatorUsername, _) = ActorOf(http);
            var updated = await repo.CompleteAsync(id, cert, pfx, operatorUsername, ct);
            return Results.Ok(new { holding = updated, message = "Certificate completed" });
        });

        // Tools → Create PFX without CSR
        bffSelf.MapPost("/tools/pfx", (BuildPfxRequest request, ICaEngine caEngine, HttpContext http) =>
        {
            // Only a principal whose protection category is exactly CA_Class_PFX may build a PFX;
            // the string comparison is case-sensitive.
            if (http.User.GetProtectionCategory() != "CA_Class_PFX")
                return Results.Forbid();
            var ca = caEngine.GetDefaultAsync().GetAwaiter().GetResult();
            // The default CA's certificate must decode from base64, otherwise the answer is 500.
            // The PFX is protected with the password from the request.
            if (ca is null || !Convert.TryFromBase64String(ca.CertificateDerBase64, out var caDer))
                return Results.Problem("No CA certificate is available for the PFX chain", statusCode: 500);
            var pfx = new CertificateService().BuildPfxBundleBase64(
                Convert.FromBase64String(request.CertificatePrivateKey.Base64Cert),
                request.CertificatePrivateKey.PrivateKey,
                Convert.ToBase64String(caDer),
                null,
                request.Password);
            return Results.Ok(new { success = true, authType = "pfx", status = 200, pfxBase64 = pfx });
        });
    }

    /// <summary>
    /// Turns text into a file download by encoding it as UTF-8, with the given media type and file
    /// name.
    /// </summary>
    private static IResult Content(string content, string mediaType, string fileName) =>
        Results.File(System.Text.Encoding.UTF8.GetBytes(content), mediaType, fileName);

    // Strips leading/trailing slashes and double quotes from a custom CRL path.
    private static string? NormaliseCrlCustomPath(string? value) =>
        string.IsNullOrWhiteSpace(value) ? value : value.Trim('/', '\"');

    /// <summary>
    /// Builds a 16-character password from 16 random bytes, mapping each byte to one of the 34
    /// characters by remainder. For example, byte 40 gives index 6, "G", and byte 200 gives index
    /// 30, "6".
    /// </summary>
    private static string GeneratePassword() => new([.. System.Security.Cryptography.RandomNumberGenerator.GetBytes(16).Select(b =>
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789";
        return chars[b % chars.Length];
    })]);

    /// <summary>
    /// Every audited route takes the username and operator id as one pair through this helper.
    /// </summary>
    private static (string operatorName, Guid operatorId) ActorOf(HttpContext http) => (HttpAuth.Username(http), HttpAuth.OperatorId(http));
    /// <summary>
    /// Uses the connection's remote address as text, and is null when the connection has none.
    /// </summary>
    private static string? ClientIpOf(HttpContext http) => http.Connection.RemoteIpAddress?.ToString();

    /// <summary>The old and new value of one audited field, or null when it did not change.</summary>
    private static object? FieldChange<T>(T? previousValue, T? currentValue)
    {
        // Uses T's default equality, which also treats two nulls as equal. For types without value
        // equality, two distinct instances with the same content count as changed. Example: "A"
        // and "A" give null, while "A" and "B" give an object with previous "A" and current "B".
        if (EqualityComparer<T?>.Default.Equals(previousValue, currentValue))
            return null;

        return new { previous = previousValue, current = currentValue };
    }
}
