/*
 * Drives certificate requests and issued certificates through their state changes: approving or
 * rejecting a pending request, and revoking, holding or releasing an issued certificate. Approval
 * first runs a final gate in IssueFromRequestAsync (a live directory re-check, the subject lock
 * and the choice of CA) before the CA engine issues. It then finalises any server-generated key,
 * records the approval, audits and starts deployment. Every new certificate revokes older Active
 * ones of the same template for the same device or account, reusing RevokeAsync. State changes are
 * saved before audit entries and before best-effort follow-up on directory objects or deployment
 * targets, whose failures are logged, not thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Ad;
using Syvanex.TeldaBex.Core.Services.Deployment;
using Syvanex.TeldaBex.Core.Services.Scep;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Orchestrates the full lifecycle of a certificate enrollment request:
/// receipt → validation → approval rule check → auto-approve or queue for manual review.
/// </summary>
public sealed class EnrollmentService
{
    private readonly ICaEngine _ca;
    private readonly ITemplateRepository _templates;
    private readonly IEnrollmentRequestRepository _requests;
    private readonly ICertificateRepository _certs;
    private readonly IDeviceRepository _devices;
    private readonly IAuditRepository _audit;
    private readonly IRevocationRepository _revocation;
    private readonly ILogger<EnrollmentService> _logger;
    /// <summary>
    /// Null means directory-linked templates can never be issued: IssueFromRequestAsync turns the
    /// missing resolver into a marked refusal.
    /// </summary>
    private readonly AdLinkedIdentityResolver? _adIdentity;
    private readonly ILicenseService _license;
    private readonly ILicenseUsageService _licenseUsage;
    /// <summary>
    /// Null skips post-approval deployment entirely; see TriggerDeploymentAsync.
    /// </summary>
    private readonly IDeploymentService? _deployment;
    /// <summary>
    /// Null makes both the rejection clean-up and the post-issuance key finalisation do nothing,
    /// leaving ServerGeneratedKeyRef as it was.
    /// </summary>
    private readonly IKeyStorageProvider? _keyStorage;
    private readonly IEnrollmentApprovalRuleRepository _approvalRules;
    /// <summary>
    /// Null skips the directory-object update that follows revoke, hold and release.
    /// </summary>
    private readonly ScepAdProvisioningService? _adProvisioning;

    // Data Protection lives in Core (it's just the IDataProtectionProvider abstraction — no IIS
    // dependency), so the host only has to register it. Null in the existing unit tests that build
    // this service directly — Private Cert PFX generation then fails loudly rather than silently.
    private readonly IDataProtectionProvider? _dp;
    /// <summary>
    /// A new protector is built on every read. Only a protector with this same purpose string can
    /// unprotect the stored PFX ciphertext, so changing the string makes existing
    /// EncryptedPfxBase64 values unreadable.
    /// </summary>
    private IDataProtector? PrivateCertPfxProtector =>
        _dp?.CreateProtector("Syvanex.TeldaBex.PrivateCerts.Pfx");

    /// <summary>
    /// <see cref="IDeploymentService"/> is optional on this constructor (so
    /// the many existing callers/tests that don't have it compile unchanged). In the real DI-wired
    /// host it is registered and therefore always injected — making it optional is purely so the
    /// existing <c>new EnrollmentService(...)</c> unit tests don't break.
    /// </summary>
    public EnrollmentService(
        ICaEngine ca,
        ITemplateRepository templates,
        IEnrollmentRequestRepository requests,
        ICertificateRepository certs,
        IDeviceRepository devices,
        IAuditRepository audit,
        IRevocationRepository revocation,
        ILogger<EnrollmentService> logger,
        ILicenseService license,
        ILicenseUsageService licenseUsage,
        IEnrollmentApprovalRuleRepository approvalRules,
        AdLinkedIdentityResolver? adIdentity = null,
        IDeploymentService? deployment = null,
        IKeyStorageProvider? keyStorage = null,
        IDataProtectionProvider? dp = null,
        ScepAdProvisioningService? adProvisioning = null)
    {
        _ca = ca;
        _templates = templates;
        _requests = requests;
        _certs = certs;
        _devices = devices;
        _audit = audit;
        _revocation = revocation;
        _logger = logger;
        _license = license;
        _licenseUsage = licenseUsage;
        _approvalRules = approvalRules;
        _adIdentity = adIdentity;
        _deployment = deployment;
        _keyStorage = keyStorage;
        _dp = dp;
        _adProvisioning = adProvisioning;
    }

    // ── Enrollment ────────────────────────────────────────────────────────────

    /// <summary>
    /// Exception <c>Data</c> key marking an issuance that was refused at the time of issuance —
    /// because the directory object a certificate is linked to could not be confirmed, or because
    /// the request does not satisfy the template's subject lock.
    /// <para>
    /// Storing it as structured <c>Data</c> on the exception, rather than as text in the message,
    /// keeps that judgement out of the language the message is written in.
    /// </para>
    /// </summary>
    public const string AdLinkedIdentityRefusalKey = "TeldaBex.AdLinkedIdentityRefusal";

    /// <summary>
    /// True if this exception records an issuance refused at the issuance-time re-check.
    /// </summary>
    public static bool IsAdLinkedIdentityRefusal(CaOperationException ex)
        => ex.Data[AdLinkedIdentityRefusalKey] is true;

    /// <summary>
    /// Takes one submission from any protocol through template and CSR policy, the directory
    /// identity of AD-linked templates and the approval routing, and either issues at once, queues
    /// the request for review, or rejects it. Routing: <paramref name="autoIssue"/> issues without
    /// consulting approval (the caller has already authorised the request, e.g. an endpoint that
    /// pins its CA); a template that requires approval queues every request for manual review;
    /// otherwise the first enabled approval rule that matches decides, and a request no rule
    /// matches is issued. An issuance first checks the licence's certificate cap.
    /// </summary>
    /// <exception cref="EnrollmentValidationException">The template is missing or inactive.</exception>
    /// <exception cref="CsrValidationException">The CSR does not meet the template's policy.</exception>
    /// <exception cref="LicenseCapExceededException">Issuing would exceed the licensed certificate count.</exception>
    /// <exception cref="CaOperationException">The CA failed to issue; the request stays Pending.</exception>
    public async Task<EnrollmentOutcome> EnrollAsync(
        EnrollmentSubmission submission,
        bool autoIssue = false,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(submission);

        var template = await _templates.GetByIdAsync(submission.TemplateId, ct)
            ?? throw new EnrollmentValidationException($"Template '{submission.TemplateId}' not found.");
        if (!template.IsActive)
            throw new EnrollmentValidationException($"Template '{template.Name}' is not active.");

        var metadata = submission.Metadata ?? [];
        var request = new EnrollmentRequest
        {
            TemplateId               = template.Id,
            OverrideCaId             = submission.OverrideCaId,
            CsrPem                   = submission.CsrPem,
            DeviceId                 = submission.DeviceId,
            MetadataJson             = metadata.Count > 0 ? JsonSerializer.Serialize(metadata) : null,
            Protocol                 = submission.Protocol,
            Status                   = EnrollmentRequestStatus.Pending,
            RequestedBy              = submission.RequestedBy,
            ApiKeyId                 = submission.ApiKeyId,
            RequestorIpAddress       = submission.RequestorIpAddress,
            ServerGeneratedKeyRef    = submission.ServerGeneratedKeyRef,
            AdSecurityIdentifier     = submission.AdSecurityIdentifier,
            AdUserPrincipalName      = submission.AdUserPrincipalName,
            PreserveRequestedSubject = submission.PreserveRequestedSubject,
            AuthenticatedUserSid     = submission.AuthenticatedUserSid,
            AuthenticatedUserAccount = submission.AuthenticatedUserAccount,
        };

        // A CSR that cannot be read or whose signature fails is the client's fault (parsing needs
        // nothing from the server): it is kept as a rejected request and reported as invalid
        // content. A readable CSR that breaks the template's policy throws CsrValidationException
        // before anything is stored.
        ParsedCsr csr;
        try
        {
            csr = _ca.ParseCsr(submission.CsrPem);
        }
        catch (CaOperationException ex)
        {
            await _requests.SaveAsync(request, ct);
            await RejectAtSubmissionAsync(request, "system:csr-validation", ex.Message, ct);
            return new EnrollmentOutcome
            {
                RequestId = request.Id,
                Status = EnrollmentOutcome.OutcomeStatus.Rejected,
                Reason = ex.Message,
                IsRequestContentInvalid = true,
            };
        }
        _ca.ValidateCsrAgainstTemplate(csr, template);

        // An AD-linked template speaks for a directory account: find and check it now, so the
        // request carries the SID that the issuance-time re-check looks up again.
        CaOperationException? identityRefusal = null;
        if (AdLinkedIdentityResolver.IsAdLinked(template) && _adIdentity is not null)
        {
            try
            {
                var identity = await _adIdentity.ResolveAsync(template, submission, ct);
                request.AdSecurityIdentifier = identity.Sid;
                request.AdUserPrincipalName = identity.UserPrincipalName;
            }
            catch (EnrollmentValidationException ex)
            {
                identityRefusal = new CaOperationException(
                    $"Template '{template.Name}' is linked to Active Directory and this request cannot be " +
                    $"issued: {ex.Message}", ex)
                {
                    Data = { [AdLinkedIdentityRefusalKey] = true },
                };
            }
        }

        if (identityRefusal is not null)
        {
            await _requests.SaveAsync(request, ct);
            return await RejectAdLinkedIssuanceRefusalAsync(request, submission.RequestedBy, identityRefusal, ct);
        }

        // Routing decision.
        EnrollmentApprovalRule? decidingRule = null;
        bool issueNow;
        string decidedBy;
        if (autoIssue)
        {
            issueNow = true;
            decidedBy = "system:auto-issue";
        }
        else if (template.RequiresApproval)
        {
            issueNow = false;
            decidedBy = "manual review";
        }
        else
        {
            var rules = await _approvalRules.GetEnabledAsync(ct);
            decidingRule = rules
                .OrderBy(r => r.Priority)
                .FirstOrDefault(r => ApprovalRuleMatches(r, request, csr.SubjectDn));
            issueNow = decidingRule is null || decidingRule.Action == ApprovalRuleAction.AutoApprove;
            decidedBy = decidingRule is null ? "system:auto-enroll" : $"system:rule:{decidingRule.Name}";
        }

        // Nothing is stored for a request the licence refuses.
        if (issueNow)
            await EnsureCertificateCapAsync(ct);

        await _requests.SaveAsync(request, ct);

        if (decidingRule is not null)
        {
            await _approvalRules.AddRunAsync(new EnrollmentApprovalRuleRun
            {
                RuleId              = decidingRule.Id,
                EnrollmentRequestId = request.Id,
                ActionTaken         = decidingRule.Action,
                Notes               = $"{(issueNow ? "Auto-approved" : "Auto-rejected")} by rule '{decidingRule.Name}' at submission.",
            }, ct);
        }

        if (!issueNow && decidingRule is not null)
        {
            var reason = $"Auto-rejected by rule '{decidingRule.Name}'.";
            await RejectAtSubmissionAsync(request, decidedBy, reason, ct);
            return new EnrollmentOutcome
            {
                RequestId = request.Id,
                Status = EnrollmentOutcome.OutcomeStatus.Rejected,
                Reason = reason,
            };
        }

        if (!issueNow)
        {
            await _audit.AddAsync(new AuditLogEntry
            {
                EventType = "Certificate.EnrollmentSubmitted",
                ActorIdentity = submission.RequestedBy ?? "system",
                ActorIpAddress = submission.RequestorIpAddress,
                ResourceId = request.Id,
                ResourceType = "EnrollmentRequest",
                Description = $"Enrollment request ({submission.Protocol}) for template '{template.Name}' queued for approval."
            }, ct);
            return new EnrollmentOutcome
            {
                RequestId = request.Id,
                Status = EnrollmentOutcome.OutcomeStatus.PendingApproval,
                Reason = $"Template '{template.Name}' requires approval.",
            };
        }

        // Issue as ApproveAsync does. A matching rule's CA only fills an empty override.
        if (decidingRule?.IssuingCaId is { } ruleCaId && request.OverrideCaId is null)
            request.OverrideCaId = ruleCaId;

        CertificateIssuanceResult result;
        try
        {
            result = await IssueFromRequestAsync(request, template, metadata, ct);
        }
        catch (CaOperationException ex) when (IsAdLinkedIdentityRefusal(ex))
        {
            return await RejectAdLinkedIssuanceRefusalAsync(request, submission.RequestedBy, ex, ct);
        }

        var hadServerGeneratedKey = !string.IsNullOrEmpty(request.ServerGeneratedKeyRef);
        await FinalizeServerGeneratedKeyAsync(request, result, ct);

        request.Status = EnrollmentRequestStatus.Approved;
        request.ReviewedAt = DateTime.UtcNow;
        request.ReviewedBy = decidedBy;
        request.IssuedCertificateSerial = result.SerialNumber;
        await _requests.UpdateAsync(request, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.Issued",
            ActorIdentity = submission.RequestedBy ?? "system",
            ActorIpAddress = submission.RequestorIpAddress,
            ResourceId = result.Certificate.Id,
            ResourceType = "IssuedCertificate",
            Description = $"Certificate {result.SerialNumber} issued from template '{template.Name}' ({submission.Protocol}, {decidedBy})." +
                          (hadServerGeneratedKey ? " (server-generated key)" : "")
        }, ct);

        await TriggerDeploymentAsync(result.Certificate.Id, ct);

        return new EnrollmentOutcome
        {
            RequestId = request.Id,
            Status = EnrollmentOutcome.OutcomeStatus.Issued,
            Certificate = result,
        };
    }

    // ── Manual approval ───────────────────────────────────────────────────────

    public async Task<CertificateIssuanceResult> ApproveAsync(
        Guid requestId,
        string approvedBy,
        string? comment = null,
        Guid? ruleIssuingCaId = default,
        Guid? adminOverrideCaId = null,
        CancellationToken ct = default)
    {
        // Nothing on the request is changed until it has been found and confirmed Pending.
        var request = await _requests.GetByIdAsync(requestId, ct)
            ?? throw new CaOperationException($"Enrollment request {requestId} not found.");

        // Only Pending requests can be approved, so a second approval of the same request throws
        // here instead of issuing a second certificate.
        if (request.Status != EnrollmentRequestStatus.Pending)
            throw new CaOperationException($"Request {requestId} is not in Pending status (current: {request.Status}).");

        // Layered CA override resolution (most-to-least specific):
        //   - admin-picked action handler (passed in adminOverrideCaId) wins
        //   - else the matching approval rule's own OverrideCaId
        //   - else whatever the requester asked for is already on the request (carried over from
        //     submission) — we don't touch it
        if (adminOverrideCaId.HasValue)
        {
            // Example: an admin picks CA A while the request already carries CA B from submission,
            // so the request now targets A. With no admin pick, a rule's CA C only fills an empty
            // OverrideCaId, so B would stay.
            request.OverrideCaId = adminOverrideCaId;
        }
        else if (ruleIssuingCaId.HasValue && request.OverrideCaId is null)
        {
            request.OverrideCaId = ruleIssuingCaId;
        }

        var template = await _templates.GetByIdAsync(request.TemplateId, ct)
            ?? throw new CaOperationException($"Template '{request.TemplateId}' not found.");

        await EnsureCertificateCapAsync(ct);

        // A null MetadataJson and the JSON literal null both give an empty dictionary; malformed
        // JSON throws from the serializer before anything is issued.
        var metadata = request.MetadataJson is not null
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(request.MetadataJson) ?? []
            : [];

        // When the final gate refuses, this throws a CaOperationException carrying
        // AdLinkedIdentityRefusalKey. The request then stays Pending, because its status is only
        // written below.
        var result = await IssueFromRequestAsync(request, template, metadata, ct);

        // Captured before finalisation, which rewrites ServerGeneratedKeyRef (to null for private
        // certificates, to PEM text otherwise, unless the export fails), so the audit text still reflects how the
        // key was made.
        var hadServerGeneratedKey = !string.IsNullOrEmpty(request.ServerGeneratedKeyRef);
        // Changes this makes to the request are only persisted by the UpdateAsync below, so
        // finalisation must run first.
        await FinalizeServerGeneratedKeyAsync(request, result, ct);

        request.Status = EnrollmentRequestStatus.Approved;
        request.ReviewedAt = DateTime.UtcNow;
        request.ReviewedBy = approvedBy;
        request.ReviewComment = comment;
        request.IssuedCertificateSerial = result.SerialNumber;
        await _requests.UpdateAsync(request, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.EnrollmentApproved",
            ActorIdentity = approvedBy,
            ResourceId = request.Id,
            ResourceType = "EnrollmentRequest",
            Description = $"Enrollment request approved by '{approvedBy}'. Certificate serial: {result.SerialNumber}." +
                          (hadServerGeneratedKey ? " (server-generated key)" : "")
        }, ct);

        // Runs after the approval is saved and audited; deployment errors are logged inside and
        // never undo the approval.
        await TriggerDeploymentAsync(result.Certificate.Id, ct);

        return result;
    }

    // ── Rejection ─────────────────────────────────────────────────────────────

    public async Task RejectAsync(
        Guid requestId,
        string rejectedBy,
        string? comment = null,
        CancellationToken ct = default)
    {
        var request = await _requests.GetByIdAsync(requestId, ct)
            ?? throw new CaOperationException($"Enrollment request {requestId} not found.");

        // This is the same Pending gate as approval, so an approved request cannot later be
        // rejected.
        if (request.Status != EnrollmentRequestStatus.Pending)
            throw new CaOperationException($"Request {requestId} is not in Pending status.");

        // If the server generated the key, clean up the ephemeral key now — it was never used
        // and leaving it would accumulate stale keys in whatever storage provider is configured.
        if (!string.IsNullOrEmpty(request.ServerGeneratedKeyRef) && _keyStorage is not null)
        {
            // A value that already begins with a PEM header is key text rather than a storage
            // reference, so there is nothing in storage to delete; the field is still cleared
            // below.
            if (!request.ServerGeneratedKeyRef.StartsWith("-----BEGIN", StringComparison.Ordinal))
            {
                // A failed delete is only logged and the rejection continues, so a storage failure
                // cannot keep a request in Pending.
                try { await _keyStorage.DeleteKeyAsync(request.ServerGeneratedKeyRef, ct); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete server-generated key '{KeyRef}' on rejection of request {RequestId}.",
                        request.ServerGeneratedKeyRef, requestId);
                }
            }
            // Cleared whether or not the delete succeeded; the request is saved with the Rejected
            // status below.
            request.ServerGeneratedKeyRef = null;
        }

        await RejectAtSubmissionAsync(request, rejectedBy, comment, ct);
    }

    // ── Revocation ────────────────────────────────────────────────────────────

    public async Task RevokeAsync(
        string serialHex,
        RevocationReason reason,
        string actor,
        string? comment = null,
        CancellationToken ct = default)
    {
        var cert = await _certs.GetBySerialAsync(serialHex, ct)
            ?? throw new CaOperationException($"Certificate with serial {serialHex} not found.");

        // Only an already Revoked certificate is refused, so a Suspended certificate can be
        // revoked directly.
        if (cert.Status == CertificateStatus.Revoked)
            throw new CaOperationException($"Certificate {serialHex} is already revoked.");

        // One timestamp is shared by the certificate and its revocation record so the two agree
        // exactly.
        var now = DateTime.UtcNow;
        cert.Status = CertificateStatus.Revoked;
        cert.RevokedAt = now;
        cert.RevocationReason = reason;
        cert.RevocationComment = comment;
        // The certificate row is saved before the history record and the audit entry are written.
        await _certs.UpdateAsync(cert, ct);

        await _revocation.AddRevocationRecordAsync(new RevocationRecord
        {
            IssuedCertificateId = cert.Id,
            Reason = reason,
            Comment = comment,
            TriggeredBy = "Manual",
            ActorIdentity = actor,
            RevokedAt = now,
            IsSuspension = false
        }, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.Revoked",
            ActorIdentity = actor,
            ResourceId = cert.Id,
            ResourceType = "IssuedCertificate",
            Description = $"Certificate {serialHex} revoked by '{actor}'. Reason: {reason}. {comment}"
        }, ct);

        // Runs last and as best effort: the revocation is already saved, and any directory failure
        // is only logged.
        await ApplyProvisionedObjectLifecycleAsync(cert, "revocation", ct);
    }

    /// <summary>
    /// Brings the certificate's AD object in line with its (now changed) state — best effort, because
    /// the condition itself must already be committed as Active/Suspended/Revoked regardless. If it
    /// cannot be done now it stays queued and the background reaper does it.
    /// </summary>
    private async Task ApplyProvisionedObjectLifecycleAsync(IssuedCertificate cert, string trigger, CancellationToken ct)
    {
        // Nothing to do when no provisioning service is wired or the certificate never had a
        // directory object.
        if (_adProvisioning is null || cert.AdProvisionedObjectDn is null) return;

        try
        {
            // False means the update was not applied now; the trigger text is used only in the log
            // messages.
            var applied = await _adProvisioning.TryApplyLifecycleNowAsync(cert, ct);
            if (!applied)
            {
                _logger.LogWarning(
                    "Could not update the AD object for certificate {Serial} on {Trigger}; it stays queued for the background reaper, which retries and alerts if it keeps failing.",
                    cert.SerialNumber, trigger);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed so callers such as RevokeAsync and the supersede sweep
            // never see an already committed state change reported as failed.
            _logger.LogWarning(ex,
                "Updating the AD object for certificate {Serial} on {Trigger} threw; leaving it to the reaper.",
                cert.SerialNumber, trigger);
        }
    }

    // ── Hold / Unhold ─────────────────────────────────────────────────────────

    public async Task SuspendAsync(string serialHex, string actor, string? comment = null,
        CancellationToken ct = default)
    {
        var cert = await _certs.GetBySerialAsync(serialHex, ct)
            ?? throw new CaOperationException($"Certificate {serialHex} not found.");

        // Only Active certificates can be placed on hold; holding a Suspended or Revoked one
        // throws.
        if (cert.Status != CertificateStatus.Active)
            throw new CaOperationException(
                $"Certificate {serialHex} is not active (status: {cert.Status}).");

        var now = DateTime.UtcNow;
        // A hold reuses the revocation fields with reason CertificateHold; UnsuspendAsync clears
        // them again.
        cert.Status = CertificateStatus.Suspended;
        cert.RevokedAt = now;
        cert.RevocationReason = RevocationReason.CertificateHold;
        cert.RevocationComment = comment;
        await _certs.UpdateAsync(cert, ct);

        // IsSuspension true marks this as the open hold record that UnsuspendAsync later closes by
        // setting HoldLiftedAt.
        await _revocation.AddRevocationRecordAsync(new RevocationRecord
        {
            IssuedCertificateId = cert.Id,
            Reason = RevocationReason.CertificateHold,
            Comment = comment,
            TriggeredBy = "Manual",
            ActorIdentity = actor,
            RevokedAt = now,
            IsSuspension = true
        }, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.Suspended",
            ActorIdentity = actor,
            ResourceId = cert.Id,
            ResourceType = "IssuedCertificate",
            Description = $"Certificate {serialHex} placed on hold by '{actor}'. {comment}"
        }, ct);

        await ApplyProvisionedObjectLifecycleAsync(cert, "suspension", ct);
    }

    public async Task UnsuspendAsync(string serialHex, string actor, CancellationToken ct = default)
    {
        var cert = await _certs.GetBySerialAsync(serialHex, ct)
            ?? throw new CaOperationException($"Certificate {serialHex} not found.");

        // Only a Suspended certificate can be released, so a revoked one can never return to
        // Active here.
        if (cert.Status != CertificateStatus.Suspended)
            throw new CaOperationException($"Certificate {serialHex} is not suspended.");

        var now = DateTime.UtcNow;
        cert.Status = CertificateStatus.Active;
        // Clearing these three fields undoes exactly what SuspendAsync set.
        cert.RevokedAt = null;
        cert.RevocationReason = null;
        cert.RevocationComment = null;
        await _certs.UpdateAsync(cert, ct);

        // Update the open suspension record with a lift timestamp
        var history = await _revocation.GetHistoryForCertAsync(cert.Id, ct);
        // Closes only the newest open hold record. If several are open, the older ones keep a null
        // HoldLiftedAt, and if none is found the release still completes.
        var openSuspension = history
            .Where(r => r.IsSuspension && r.HoldLiftedAt is null)
            .OrderByDescending(r => r.RevokedAt)
            .FirstOrDefault();
        if (openSuspension is not null)
        {
            openSuspension.HoldLiftedAt = now;
            await _revocation.UpdateRevocationRecordAsync(openSuspension, ct);
        }

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.Unsuspended",
            ActorIdentity = actor,
            ResourceId = cert.Id,
            ResourceType = "IssuedCertificate",
            Description = $"Certificate {serialHex} hold lifted by '{actor}'."
        }, ct);

        await ApplyProvisionedObjectLifecycleAsync(cert, "the hold being lifted", ct);
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    /// <summary>
    /// Refuses an issuance once the licensed certificate count (active plus suspended) has
    /// reached the licence's cap: with MaxCertificates 10 and 10 counted, the next one is refused.
    /// </summary>
    private async Task EnsureCertificateCapAsync(CancellationToken ct)
    {
        var constraints = _license.GetConstraints();
        if (await _licenseUsage.CountLicensedCertificatesAsync(ct) >= constraints.MaxCertificates)
        {
            throw new LicenseCapExceededException(
                $"This installation allows {constraints.MaxCertificates} licensed certificates " +
                $"({constraints.Tier} edition). Upgrade your license or revoke unused certificates to continue.");
        }
    }

    /// <summary>Marks a request Rejected and audits it: a rejection at submission, and the last step of RejectAsync.</summary>
    private async Task RejectAtSubmissionAsync(
        EnrollmentRequest request, string decidedBy, string? reason, CancellationToken ct)
    {
        request.Status = EnrollmentRequestStatus.Rejected;
        request.ReviewedAt = DateTime.UtcNow;
        request.ReviewedBy = decidedBy;
        request.ReviewComment = reason;
        await _requests.UpdateAsync(request, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Certificate.EnrollmentRejected",
            ActorIdentity = decidedBy,
            ResourceId = request.Id,
            ResourceType = "EnrollmentRequest",
            Description = $"Enrollment request rejected by '{decidedBy}'. Reason: {reason}"
        }, ct);
    }

    /// <summary>
    /// Finalises a server-generated key after a successful CA issuance.
    /// For ME certificates: exports the private key as PEM, stores it in
    /// <see cref="EnrollmentRequest.ServerGeneratedKeyRef"/>, then deletes the ephemeral key.
    /// For PC certificates: exports the private key → PFX and encrypts it via Data Protection,
    /// storing the ciphertext in <see cref="IssuedCertificate.EncryptedPfxBase64"/>, then deletes.
    /// </summary>
    private async Task FinalizeServerGeneratedKeyAsync(
        EnrollmentRequest request,
        CertificateIssuanceResult result,
        CancellationToken ct)
    {
        // Runs only when the request carried a server-generated key reference and key storage is
        // configured; otherwise the reference is left untouched.
        if (string.IsNullOrEmpty(request.ServerGeneratedKeyRef) || _keyStorage is null)
            return;

        var keyRef = request.ServerGeneratedKeyRef;
        string? exportedKeyPem = null;

        try
        {
            // The export must happen before the delete at the end, because the key is gone
            // afterwards. A failed export is logged and leaves both the stored key and the
            // reference on the request in place, so the key is not deleted.
            exportedKeyPem = await _keyStorage.ExportPrivateKeyPemAsync(keyRef, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to export server-generated private key for request {RequestId}. The key ref was '{KeyRef}'.",
                request.Id, keyRef);
            return;
        }

        // Private certificates keep the key only inside the protected PFX on the certificate;
        // every other protocol keeps the PEM on the request.
        if (request.Protocol == EnrollmentProtocol.PrivateCert)
        {
            if (exportedKeyPem is not null)
            {
                try
                {
                    // Throwing inside the try sends a missing Data Protection provider to the
                    // error log below instead of failing the approval.
                    if (PrivateCertPfxProtector is null)
                        throw new InvalidOperationException(
                            "IDataProtectionProvider was not supplied to EnrollmentService — cannot build a Private Cert PFX.");

                    // Split cert chain PEM: the issuing cert is the first block, the rest is chain.
                    var fullChain = result.ChainPem;
                    // Everything up to and including the first END CERTIFICATE marker is dropped,
                    // and the rest becomes the chain. Example: a ChainPem of three PEM blocks
                    // yields the second and third blocks, trimmed, while a single block yields an
                    // empty chain. The certificate itself is taken from
                    // result.Certificate.CertificatePem instead.
                    var firstEnd = fullChain.IndexOf("-----END CERTIFICATE-----", StringComparison.Ordinal);
                    string chainPem;
                    if (firstEnd >= 0)
                    {
                        var afterFirst = firstEnd + "-----END CERTIFICATE-----".Length;
                        chainPem = fullChain[afterFirst..].Trim();
                    }
                    else
                    {
                        // Single cert — no chain to append.
                        chainPem = string.Empty;
                    }

                    // The CA engine builds the PFX from the issued certificate, the remaining
                    // chain and the exported private key.
                    var pfxBytes = _ca.ExportPfx(new PfxExportRequest
                    {
                        CertificatePem = result.Certificate.CertificatePem,
                        ChainPem = chainPem,
                        PrivateKeyPem = exportedKeyPem,
                    });

                    // The PFX bytes are Base64-encoded first because this Protect overload takes
                    // and returns a string.
                    result.Certificate.EncryptedPfxBase64 = PrivateCertPfxProtector.Protect(
                        Convert.ToBase64String(pfxBytes));

                    // The certificate is saved here because ApproveAsync only saves the request,
                    // not the certificate.
                    await _certs.UpdateAsync(result.Certificate, ct);
                }
                catch (Exception ex)
                {
                    // Any failure in building, protecting or saving is only logged; the
                    // certificate stays issued without EncryptedPfxBase64.
                    _logger.LogError(ex,
                        "Failed to build/persist the PFX for private certificate " +
                        "(request {RequestId}, certificate {CertId}). The certificate was issued " +
                        "but cannot be pushed to a deployment target until this is resolved.",
                        request.Id, result.Certificate.Id);
                }
            }

            // Plaintext PEM not stored on the request — only the ciphertext PFX matters for PC.
            request.ServerGeneratedKeyRef = null;
        }
        else
        {
            // ME: store plaintext PEM so the client can export an encrypted blob on GET.
            request.ServerGeneratedKeyRef = exportedKeyPem;
        }

        try
        {
            // The delete runs in both branches once the key has been read; a failure is logged and
            // left for manual cleanup.
            await _keyStorage.DeleteKeyAsync(keyRef, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to delete server-generated key '{KeyRef}' after issuance. Manual cleanup may be required.",
                keyRef);
        }
    }

    /// <summary>
    /// Records a certificate issuance refused at the Active Directory re-check and returns the
    /// rejected outcome.
    /// </summary>
    private async Task<EnrollmentOutcome> RejectAdLinkedIssuanceRefusalAsync(
        EnrollmentRequest request,
        string? requestedBy,
        CaOperationException ex,
        CancellationToken ct)
    {
        request.Status = EnrollmentRequestStatus.Rejected;
        request.ReviewedAt = DateTime.UtcNow;
        request.ReviewedBy = "system:ad-identity-recheck";
        request.ReviewComment = ex.Message;
        await _requests.UpdateAsync(request, ct);

        await _audit.AddAsync(new AuditLogEntry
        {
            EventType = "Enrollment.IssuanceRefused",
            ActorIdentity = requestedBy ?? "system",
            ResourceId = request.Id,
            ResourceType = "EnrollmentRequest",
            Description = "Certificate issuance refused at the Active Directory re-check: " + ex.Message
        }, ct);

        _logger.LogInformation(
            "Enrollment request {Id} rejected at issuance-time Active Directory re-check: {Reason}",
            request.Id, ex.Message);

        return new EnrollmentOutcome
        {
            RequestId = request.Id,
            Status = EnrollmentOutcome.OutcomeStatus.Rejected,
            Reason = ex.Message,
        };
    }

    // ── Issuance — the final authorisation before a certificate exists ────────

    private async Task<CertificateIssuanceResult> IssueFromRequestAsync(
        EnrollmentRequest request,
        CertificateTemplate template,
        Dictionary<string, string> metadata,
        CancellationToken ct)
    {
        // An AD-linked template is only issued for an agent request that carries a directory SID;
        // anything else has no authenticated directory identity behind it.
        if (AdLinkedIdentityResolver.IsAdLinked(template))
        {
            // Refused before any directory lookup: only an Agent request carrying a directory SID
            // can be issued from a directory-linked template, and this refusal carries
            // AdLinkedIdentityRefusalKey.
            if (request.Protocol != EnrollmentProtocol.Agent
                || string.IsNullOrWhiteSpace(request.AdSecurityIdentifier))
            {
                throw new CaOperationException(
                    $"Template '{template.Name}' is linked to Active Directory; this request carries no " +
                    "authenticated directory identity and cannot be issued. Reject it and request the " +
                    "certificate through a Syvanex TeldaBex agent.")
                {
                    Data = { [AdLinkedIdentityRefusalKey] = true },
                };
            }
        }

        // Stays null for templates that are not directory-linked; in that case the request's own
        // SID and UPN are used and PreserveRequestedSubject may apply.
        AdLinkedIdentity? adIdentity = null;

        // Re-check the directory object live, then prove the CSR names that object before the
        // certificate goes to the CA.
        if (AdLinkedIdentityResolver.IsAdLinked(template))
        {
            try
            {
                // Thrown inside the try so that a server without a resolver is reported through
                // the same marked refusal as a failed lookup.
                if (_adIdentity is null)
                {
                    throw new EnrollmentValidationException(
                        $"Template '{template.Name}' is linked to Active Directory, but this server is not configured to verify Active Directory identities.");
                }

                // A request with an authenticated user SID is checked against a user object;
                // without one it is treated as a computer.
                var targetClass = string.IsNullOrWhiteSpace(request.AuthenticatedUserSid)
                    ? AdDirectoryObjectClass.Computer
                    : AdDirectoryObjectClass.User;

                // The live directory check and the CSR name check both report refusals as
                // EnrollmentValidationException, which the catch below wraps with the marker and
                // keeps as the inner exception. Any other exception type passes through unmarked.
                adIdentity = await _adIdentity.EnsureStillValidAsync(template, request.AdSecurityIdentifier, targetClass, ct);

                // The CSR is parsed and its names compared with the directory object and the
                // device before it reaches the CA.
                AdLinkedNameCheck.Validate(_ca.ParseCsr(request.CsrPem), adIdentity, request.DeviceId);
            }
            catch (EnrollmentValidationException ex)
            {
                // Without the marker on the thrown exception, a refusal that should be retried at the
                // next sync is recorded exactly like one that should not be.
                throw new CaOperationException(
                    $"Template '{template.Name}' is linked to Active Directory and this request cannot be " +
                    $"issued: {ex.Message}", ex)
                {
                    Data = { [AdLinkedIdentityRefusalKey] = true },
                };
            }
        }

        // ── A template can lock its certificates to the requesting account, by subject ALONE ──────
        //
        // The lock applies when the request metadata asks for it, or when a self-service request
        // uses a template configured with `SelfServiceSubjectMode.LockedToUser`.
        var metadataSaysSelfService =
            metadata.TryGetValue("selfService", out var selfService) && selfService == "true";

        // Example: metadata selfServiceSubjectMode=LockedToUser locks the subject on any template.
        // By contrast, selfService=true locks it only when the template's own mode is
        // LockedToUser, and leaves it unlocked on any other template.
        var subjectIsLocked =
            (metadata.TryGetValue(SelfServiceSubjectLock.MetadataModeKey, out var metadataSubjectMode)
             && metadataSubjectMode == nameof(SelfServiceSubjectMode.LockedToUser))
            || (metadataSaysSelfService && template.SelfServiceSubjectMode == SelfServiceSubjectMode.LockedToUser);

        if (subjectIsLocked)
        {
            try
            {
                // Compares the parsed CSR with the requesting account and an optional locked email
                // from metadata; a missing RequestedBy is passed as an empty string. Refusals get
                // the same AdLinkedIdentityRefusalKey marker as directory refusals.
                SelfServiceSubjectLock.Validate(
                    _ca.ParseCsr(request.CsrPem),
                    request.RequestedBy ?? string.Empty,
                    metadata.GetValueOrDefault(SelfServiceSubjectLock.MetadataEmailKey));
            }
            catch (EnrollmentValidationException ex)
            {
                // Refused at the CA's final gate — nothing else is coming to stop it, so the certificate must not be issued.
                throw new CaOperationException(
                    $"Template '{template.Name}' locks certificates to the requesting account and this request " +
                    $"cannot be issued: {ex.Message}", ex)
                {
                    Data = { [AdLinkedIdentityRefusalKey] = true },
                };
            }
        }

        // The override resolved in ApproveAsync wins; only without it does the template's issuing
        // CA apply.
        var issuerCaId = request.OverrideCaId ?? template.IssuingCaId;

        // Directory values, when present, replace the requester's SID and UPN and switch naming to
        // the directory instead of the requested subject. A DNS host name is passed only for
        // computer objects.
        var issuanceRequest = new CertificateIssuanceRequest
        {
            CsrPem                        = request.CsrPem,
            TemplateId                    = template.Id,
            Metadata                      = metadata,
            DeviceId                      = request.DeviceId,
            Protocol                      = request.Protocol,
            IssuingCaId                   = issuerCaId,
            AdSecurityIdentifier          = adIdentity?.Sid ?? request.AdSecurityIdentifier,
            AdUserPrincipalName           = adIdentity?.UserPrincipalName ?? request.AdUserPrincipalName,
            PreserveRequestedSubject      = adIdentity is null && request.PreserveRequestedSubject,
            // For an AD-linked template the identity is the only thing the request is allowed to name.
            NamesFromDirectory            = adIdentity is not null,
            // The live DNS name the directory holds for this computer object — null when there is
            // none. Null for a user or a service account.
            DirectoryDnsHostName          = adIdentity?.Class == AdDirectoryObjectClass.Computer ? adIdentity.DnsHostName : null,
        };

        // After this call the certificate exists; the steps below update the device and older
        // certificates but cannot undo issuance.
        var result = await _ca.IssueAsync(issuanceRequest, ct);

        if (request.DeviceId.HasValue)
        {
            // A device id that no longer resolves is skipped without error.
            var device = await _devices.GetByIdAsync(request.DeviceId.Value, ct);
            if (device is not null)
            {
                device.LastEnrollmentAt = DateTime.UtcNow;
                await _devices.UpdateAsync(device, ct);
            }
        }

        // Runs after the CA call and the device update, and never throws, so the returned
        // certificate is unaffected by a sweep failure.
        await SupersedePriorCertsAsync(result.Certificate, ct);

        return result;
    }

    /// <summary>
    /// Appliance-first identity: every issuance for the same identity (template + either Device-GUID
    /// or UPN) supersedes all prior Active certs. Most-recent wins; older certs are Revoked
    /// immediately with reason Superseded. This guarantees renewal never produces a multi-cert
    /// identity collision where old certs survive alongside the new ones.
    ///
    /// Failure is non-fatal: a sweep error logs but does not throw — the new cert is already valid,
    /// and the prior-cert revocation can be retried later by an admin (or by the next renewal).
    /// </summary>
    private async Task SupersedePriorCertsAsync(IssuedCertificate newCert, CancellationToken ct)
    {
        try
        {
            IReadOnlyList<IssuedCertificate> matching;
            // The device id takes precedence, and a UPN is used only for certificates without one;
            // a certificate with neither supersedes nothing.
            if (newCert.DeviceId is not null)
                matching = await _certs.GetByDeviceIdAsync(newCert.DeviceId.Value, ct);
            else if (!string.IsNullOrWhiteSpace(newCert.UserPrincipalName))
                matching = await _certs.GetByUpnAsync(newCert.UserPrincipalName!, ct);
            else
                return; // no identity to key on

            // Exclude the just-issued cert, only Active priors of the same template count.
            var priors = matching
                .Where(c => c.Id != newCert.Id &&
                            c.TemplateId == newCert.TemplateId &&
                            c.Status == CertificateStatus.Active)
                .ToList();

            if (priors.Count == 0) return;

            // Renewal lineage: pick the most-recent prior as the renewal parent.
            var priorMostRecent = priors.OrderByDescending(c => c.IssuedAt).First();
            // Example: a device holds Active certificates A and newer B plus a Revoked C, all of
            // this template. For a new certificate N the priors are A and B, N records B's serial
            // as RenewedFromSerial, and A and B are then revoked.
            newCert.RenewedFromSerial = priorMostRecent.SerialNumber;
            // Saved before revoking, so the lineage is kept even if a revocation below fails.
            await _certs.UpdateAsync(newCert, ct);

            foreach (var prior in priors)
            {
                try
                {
                    // RevokeAsync re-reads each certificate by serial and adds its own revocation
                    // record, audit entry and directory update. A failure for one prior is logged
                    // and the loop moves on to the next.
                    await RevokeAsync(prior.SerialNumber,
                        RevocationReason.Superseded,
                        actor: "system:supersede",
                        comment: $"Superseded by certificate {newCert.SerialNumber} on re-enrollment.",
                        ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to supersede prior cert {Serial} after issuing {NewSerial}; continuing.",
                        prior.SerialNumber, newCert.SerialNumber);
                }
            }

            _logger.LogInformation(
                "Superseded {Count} prior Active cert(s) for {Identity} (template {TemplateId}) on issuance of {NewSerial}.",
                priors.Count,
                newCert.DeviceId is not null ? $"device {newCert.DeviceId}" : $"upn {newCert.UserPrincipalName}",
                newCert.TemplateId,
                newCert.SerialNumber);
        }
        catch (Exception ex)
        {
            // Catches lookup or update failures outside the loop; the new certificate is already
            // issued and stays valid.
            _logger.LogError(ex,
                "Supersede sweep failed after issuing {NewSerial}; new cert is valid, prior certs left as-is.",
                newCert.SerialNumber);
        }
    }

    private async Task TriggerDeploymentAsync(Guid issuedCertId, CancellationToken ct)
    {
        if (_deployment is null) return; // no orchestrator wired (ad-hoc/test host) — nothing to do
        try
        {
            // Deploys this certificate to all its targets with the post-issuance trigger. A run
            // with failures only gives a warning and a thrown exception is only logged, so
            // approval never fails here.
            var run = await _deployment.DeployAllForCertAsync(
                issuedCertId, CertSource.IssuedCertificate,
                DeploymentTrigger.PostIssuance, ct);
            if (!run.Succeeded)
                _logger.LogWarning("Deployment run {RunId} had failures after issuance of cert {CertId}.", run.Id, issuedCertId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deployment failed after issuance of cert {CertId}.", issuedCertId);
        }
    }

    /// <summary>
    /// Matches a rule against a request. Static and internal so the matching logic is unit-testable
    /// without spinning up the whole orchestrator.
    /// </summary>
    internal static bool ApprovalRuleMatches(
        EnrollmentApprovalRule rule,
        EnrollmentRequest request,
        string? subjectDn)
    {
        // Each configured criterion must match, and an unset criterion matches anything, so a rule
        // with none set matches every request.
        if (rule.TemplateId.HasValue && rule.TemplateId.Value != request.TemplateId)
            return false;

        if (rule.AllowedProtocol.HasValue && rule.AllowedProtocol.Value != request.Protocol)
            return false;

        // FqdnPattern matches against the subject CN, falling back to the requestor identity
        // when the subject carries no CN.
        if (!string.IsNullOrWhiteSpace(rule.FqdnPattern))
        {
            // Example: subject 'CN=web01, O=Ops' gives 'web01'. With no CN the requester name is
            // tested instead, and with neither an empty string is tested.
            var identity = ExtractCn(subjectDn) ?? request.RequestedBy ?? string.Empty;
            if (!SafeRegexMatch(rule.FqdnPattern, identity))
                return false;
        }

        if (!string.IsNullOrWhiteSpace(rule.SubjectPattern))
        {
            // A subject pattern cannot match a request whose subject is unknown.
            if (subjectDn is null || !SafeRegexMatch(rule.SubjectPattern, subjectDn))
                return false;
        }

        // A configured address rule never matches a request without a caller address.
        if (!string.IsNullOrWhiteSpace(rule.IpCidr) && !IpMatchesCidr(request.RequestorIpAddress, rule.IpCidr))
            return false;

        return true;
    }

    private static string? ExtractCn(string? subjectDn)
    {
        if (string.IsNullOrWhiteSpace(subjectDn)) return null;

        // Split on commas and take the first CN component
        var parts = subjectDn.Split(',');
        // Returns the first CN value, trimmed, with the prefix matched case-insensitively; for
        // example 'O=Ops, cn= host01 ' gives 'host01'.
        foreach (var raw in parts)
        {
            var trimmed = raw.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }

    // Bounded regex match — protects against catastrophic backtracking on operator-supplied patterns.
    private static bool SafeRegexMatch(string pattern, string input)
    {
        try
        {
            // IsMatch is unanchored, so a pattern matches anywhere in the input unless it uses ^
            // and $. Matching ignores case without culture rules and gives up after 200 ms.
            return System.Text.RegularExpressions.Regex.IsMatch(
                input,
                pattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(200));
        }
        catch
        {
            // An invalid pattern or a timed-out match counts as no match, so the rule does not
            // apply.
            return false;
        }
    }

    private static bool IpMatchesCidr(string? ip, string cidr)
    {
        // No caller address means no match. A rule value without a slash is compared as trimmed
        // text, not as a parsed address.
        if (string.IsNullOrWhiteSpace(ip)) return false;

        // Exact IP match
        if (!cidr.Contains('/'))
            return ip.Trim() == cidr.Trim();

        // CIDR block match
        try
        {
            // Malformed addresses or prefixes throw inside this try and count as no match.
            var parts = cidr.Split('/');
            var network = System.Net.IPAddress.Parse(parts[0]);
            var prefix  = int.Parse(parts[1]);
            var addr    = System.Net.IPAddress.Parse(ip.Trim());

            // An IPv4 address never matches an IPv6 block, or the reverse.
            if (addr.AddressFamily != network.AddressFamily) return false;

            var networkBytes = network.GetAddressBytes();
            var addrBytes    = addr.GetAddressBytes();
            // Example: prefix 20 gives two whole bytes to compare and four leftover bits, so the
            // mask is 0xF0. Third bytes 0 and 15 both mask to 0 and match, while 0 and 16 mask to
            // 0 and 16 and fail.
            var fullBytes    = prefix / 8;
            var remainBits   = prefix % 8;

            for (var i = 0; i < fullBytes; i++)
                if (networkBytes[i] != addrBytes[i]) return false;

            if (remainBits > 0)
            {
                // Shifting 0xFF left and casting to byte keeps only the top remainBits bits; for 4
                // bits, 0xFF0 is cut to 0xF0.
                var mask = (byte)(0xFF << (8 - remainBits));
                if ((networkBytes[fullBytes] & mask) != (addrBytes[fullBytes] & mask)) return false;
            }

            // A prefix of 0 compares no bytes and matches any address of the same family.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
