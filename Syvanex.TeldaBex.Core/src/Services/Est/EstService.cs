using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Est;

/// <summary>
/// EST protocol implementation (RFC 7030): resolves a per-endpoint path
/// slug to its template and issuing CA, returns the CA certificates, and
/// runs enrollment through the existing pipeline.
/// </summary>
public sealed class EstService : IEstService
{
    private readonly ICaRepository _caRepo;
    private readonly ITemplateRepository _templateRepo;
    private readonly IEstEndpointRepository _endpointRepo;
    private readonly IEnrollmentRequestRepository _requestRepo;
    private readonly ICertificateRepository _certRepo;
    private readonly EnrollmentService _enrollmentService;
    private readonly ICaEngine _caEngine;
    private readonly ILogger<EstService> _logger;

    /// <summary>
    /// Lookback window for the CSR retry dedupe check.
    /// </summary>
    private static readonly TimeSpan RetryLookbackWindow = TimeSpan.FromHours(24);

    public EstService(
        ICaRepository caRepo,
        ITemplateRepository templateRepo,
        IEstEndpointRepository endpointRepo,
        IEnrollmentRequestRepository requestRepo,
        ICertificateRepository certRepo,
        EnrollmentService enrollmentService,
        ICaEngine caEngine,
        ILogger<EstService> logger)
    {
        _caRepo = caRepo;
        _templateRepo = templateRepo;
        _endpointRepo = endpointRepo;
        _requestRepo = requestRepo;
        _certRepo = certRepo;
        _enrollmentService = enrollmentService;
        _caEngine = caEngine;
        _logger = logger;
    }

    public async Task<EstCaCertsResult?> GetCaCertsAsync(string slug, CancellationToken ct = default)
    {
        var endpoint = await _endpointRepo.GetBySlugAsync(slug, ct);
        if (endpoint is null || !endpoint.IsEnabled)
        {
            _logger.LogWarning("EST cacerts: endpoint slug '{Slug}' not found or disabled", slug);
            return null;
        }

        var template = await _templateRepo.GetByIdAsync(endpoint.TemplateId, ct);
        if (template is null || !template.IsActive)
        {
            _logger.LogWarning(
                "EST cacerts: template {TemplateId} for endpoint '{Slug}' not found or inactive",
                endpoint.TemplateId, slug);
            return null;
        }

        var ca = await ResolveCaAsync(endpoint, template, ct);
        if (ca is null)
        {
            _logger.LogWarning(
                "EST cacerts for endpoint '{Slug}': CA not initialised", slug);
            return null;
        }

        var pkcs7 = await _caEngine.BuildEstCaCertsPkcs7Async(ca, ct);
        return new EstCaCertsResult(pkcs7);
    }

    public async Task<EstEnrollResult> SimpleEnrollAsync(
        string slug,
        string csrPem,
        string? requestorIdentity,
        string? requestorIp,
        CancellationToken ct = default)
    {
        var (endpoint, template, ca, failure) = await ResolveEndpointAsync(slug, ct);
        if (failure is not null) return failure;

        string normalisedCsr;
        try
        {
            normalisedCsr = NormaliseCsr(csrPem);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "EST enroll: invalid CSR for endpoint '{Slug}': {Message}", slug, ex.Message);
            return Fail(EstEnrollOutcome.BadRequest, "Invalid CSR.");
        }

        // Preserve the enforcement-vs-issuance-CA split: when rules
        // are NOT enforced the endpoint override applies; when they ARE it
        // defers to the template's own IssuingCaId (EnrollmentService.
        // EnrollAsync's existing fallback chain).
        var submission = new EnrollmentSubmission
        {
            TemplateId = template!.Id,
            CsrPem = normalisedCsr,
            RequestedBy = requestorIdentity,
            RequestorIpAddress = requestorIp,
            Protocol = EnrollmentProtocol.Est,
            Metadata = new Dictionary<string, string>(),
            OverrideCaId = endpoint!.EnforceApprovalRules ? null : ca!.Id,
        };

        return await ExecuteEnrollAsync(endpoint, ca!, submission, ct);
    }

    public async Task<EstEnrollResult> SimpleReEnrollAsync(
        string slug,
        string csrPem,
        string? existingCertPem,
        string? requestorIdentity,
        string? requestorIp,
        CancellationToken ct = default)
    {
        var (endpoint, template, ca, failure) = await ResolveEndpointAsync(slug, ct);
        if (failure is not null) return failure;

        string normalisedCsr;
        try
        {
            normalisedCsr = NormaliseCsr(csrPem);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "EST simplereenroll: invalid CSR for endpoint '{Slug}': {Message}", slug, ex.Message);
            return Fail(EstEnrollOutcome.BadRequest, "Invalid CSR.");
        }

        // RFC 7030 §4.2 says a simplereenroll request MAY include the
        // existing certificate as proof of prior enrollment: when it IS
        // provided, its Subject DN and SAN GeneralNames must match the new
        // CSR or the request is rejected before any issuance work. When
        // omitted, accepted with no identity check.
        if (!string.IsNullOrWhiteSpace(existingCertPem))
        {
            try
            {
                ValidateReenrollIdentityMatch(normalisedCsr, existingCertPem);
            }
            catch (CaOperationException ex)
            {
                _logger.LogWarning(
                    "EST simplereenroll identity mismatch for endpoint '{Slug}': {Reason}",
                    slug, ex.Message);
                return Fail(EstEnrollOutcome.Unauthorized, ex.Message);
            }
        }

        var submission = new EnrollmentSubmission
        {
            TemplateId = template!.Id,
            CsrPem = normalisedCsr,
            RequestedBy = requestorIdentity,
            RequestorIpAddress = requestorIp,
            Protocol = EnrollmentProtocol.Est,
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["reenroll"] = "true",
            },
            OverrideCaId = endpoint!.EnforceApprovalRules ? null : ca!.Id,
        };

        return await ExecuteEnrollAsync(endpoint, ca!, submission, ct);
    }

    /// <summary>
    /// Resolves and validates the endpoint, its template, and the issuing
    /// CA (shared by both enroll paths). When a failure response is
    /// produced, the elements that could not be resolved are null.
    /// </summary>
    private async Task<(EstEndpoint? endpoint, CertificateTemplate? template, CertificateAuthority? ca, EstEnrollResult? failure)>
        ResolveEndpointAsync(string slug, CancellationToken ct)
    {
        var endpoint = await _endpointRepo.GetBySlugAsync(slug, ct);
        if (endpoint is null || !endpoint.IsEnabled)
        {
            return (null, null, null, Fail(EstEnrollOutcome.EndpointNotFound,
                $"EST endpoint '{slug}' not found or disabled"));
        }

        var template = await _templateRepo.GetByIdAsync(endpoint.TemplateId, ct);
        if (template is null || !template.IsActive)
        {
            return (endpoint, null, null, Fail(EstEnrollOutcome.TemplateNotFound,
                $"Template for endpoint '{slug}' not found or inactive"));
        }

        var ca = await ResolveCaAsync(endpoint, template, ct);
        if (ca is null)
        {
            return (endpoint, template, null, Fail(EstEnrollOutcome.CaNotInitialised, "CA not initialised"));
        }

        return (endpoint, template, ca, null);
    }

    /// <summary>
    /// Selects the issuing CA per the enforcement-vs-issuance split
    /// (enforcement-off → the endpoint's deliberate override, cross-CA;
    /// enforcement-on → the template's own issuing CA), falling back to the
    /// globally active CA.
    /// </summary>
    private async Task<CertificateAuthority?> ResolveCaAsync(
        EstEndpoint endpoint, CertificateTemplate template, CancellationToken ct)
    {
        if (!endpoint.EnforceApprovalRules && endpoint.IssuingCaId is { } epCa)
            return await _caRepo.GetByIdAsync(epCa, ct);
        if (template.IssuingCaId is { } tplCa)
            return await _caRepo.GetByIdAsync(tplCa, ct);
        return await _caRepo.GetActiveAsync(ct);
    }

    /// <summary>
    /// Shared tail of both enroll paths: retry-dedupe, then
    /// <see cref="EnrollmentService.EnrollAsync"/>, then outcome mapping +
    /// PKCS#7 build. Reached for both the fresh and simplereenroll paths;
    /// the only difference is what <paramref name="submission"/> carries.
    /// </summary>
    private async Task<EstEnrollResult> ExecuteEnrollAsync(
        EstEndpoint endpoint,
        CertificateAuthority ca,
        EnrollmentSubmission submission,
        CancellationToken ct)
    {
        try
        {
            // EnrollmentService.EnrollAsync always creates a fresh
            // EnrollmentRequest, so a client retry (same requester + same
            // CSR, request still pending approval or just approved) would
            // otherwise land as a duplicate row. Dedupe by matching
            // CsrPem + TemplateId + EST protocol against this requester's
            // recent activity and return the existing request's outcome
            // instead of submitting a new one.
            var retryCandidate = await FindRetryCandidateAsync(submission, ct);

            IssuedCertificate? result = null;
            string? resultReason = null;
            bool resultContentInvalid = false;
            EnrollmentOutcome.OutcomeStatus resultStatus;
            Guid resultRequestId;
            if (retryCandidate is not null)
            {
                resultRequestId = retryCandidate.Id;
                switch (retryCandidate.Status)
                {
                    case EnrollmentRequestStatus.Approved
                        when retryCandidate.IssuedCertificateSerial is not null:
                        resultStatus = EnrollmentOutcome.OutcomeStatus.Issued;
                        result = await _certRepo.GetBySerialAsync(
                            retryCandidate.IssuedCertificateSerial, ct);
                        break;
                    case EnrollmentRequestStatus.Rejected:
                    case EnrollmentRequestStatus.Cancelled:
                        resultStatus = EnrollmentOutcome.OutcomeStatus.Rejected;
                        resultReason = retryCandidate.ReviewComment
                            ?? "Enrollment request was rejected.";
                        break;
                    default:
                        resultStatus = EnrollmentOutcome.OutcomeStatus.PendingApproval;
                        break;
                }
            }
            else
            {
                // Bypass the template's ApprovalMode only when EST
                // enforcement is *off* — i.e. the endpoint legitimately
                // targets a CA other than the template's own. When
                // enforcement is on, the template's normal approval mode
                // applies.
                bool bypass = !endpoint.EnforceApprovalRules;
                var outcome = await _enrollmentService.EnrollAsync(submission, bypass, ct);
                resultStatus = outcome.Status;
                resultRequestId = outcome.RequestId;
                result = outcome.Certificate?.Certificate;
                resultReason = outcome.Reason;
                resultContentInvalid = outcome.IsRequestContentInvalid;
            }

            switch (resultStatus)
            {
                case EnrollmentOutcome.OutcomeStatus.Issued when result is not null:
                {
                    var outPkcs7 = await _caEngine.BuildEstEnrollResponsePkcs7Async(
                        ca, result.CertificatePem, ct);
                    _logger.LogInformation(
                        "EST enroll: issued {Serial} for endpoint '{Slug}' "
                        + "requestor '{Requestor}' (request {RequestId})",
                        result.SerialNumber, endpoint.Slug,
                        submission.RequestedBy, resultRequestId);
                    return new EstEnrollResult(EstEnrollOutcome.Issued, outPkcs7, null);
                }

                case EnrollmentOutcome.OutcomeStatus.PendingApproval:
                    _logger.LogInformation(
                        "EST enroll: pending approval for endpoint '{Slug}' "
                        + "requestor '{Requestor}' (request {RequestId})",
                        endpoint.Slug, submission.RequestedBy, resultRequestId);
                    return new EstEnrollResult(EstEnrollOutcome.Pending, null, null);

                case EnrollmentOutcome.OutcomeStatus.Rejected:
                {
                    var reason = resultReason ?? "Request denied by an AutoReject approval rule.";
                    _logger.LogInformation(
                        "EST enroll: rejected for endpoint '{Slug}' "
                        + "requestor '{Requestor}': {Reason}",
                        endpoint.Slug, submission.RequestedBy, reason);
                    return Fail(
                        resultContentInvalid
                            ? EstEnrollOutcome.BadRequest
                            : EstEnrollOutcome.Rejected,
                        reason);
                }

                default:
                    _logger.LogWarning(
                        "EST enroll: unexpected outcome {Status} for endpoint '{Slug}'",
                        resultStatus, endpoint.Slug);
                    return Fail(EstEnrollOutcome.TransientError,
                        $"Unexpected enrollment outcome: {resultStatus}");
            }
        }
        catch (CsrValidationException ex)
        {
            return Fail(
                EstEnrollOutcome.BadRequest,
                "CSR policy violation: " + string.Join("; ", ex.Errors));
        }
        catch (CaOperationException ex)
        {
            _logger.LogError(ex,
                "EST enroll: CA operation failed for endpoint '{Slug}'", endpoint.Slug);
            return Fail(EstEnrollOutcome.TransientError,
                "Certificate issuance failed. Contact your administrator.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex,
                "EST enroll: unexpected error for endpoint '{Slug}'", endpoint.Slug);
            return Fail(EstEnrollOutcome.TransientError,
                "An unexpected error occurred processing the enrollment.");
        }
    }

    /// <summary>
    /// Looks for an existing EST-sourced enrollment request matching the
    /// incoming submission's (CsrPem, TemplateId, requester, protocol)
    /// tuple within <see cref="RetryLookbackWindow"/>. Used to dedupe
    /// client retries so a still-pending request returns its existing
    /// outcome instead of spawning a sibling row.
    /// </summary>
    private async Task<EnrollmentRequest?> FindRetryCandidateAsync(
        EnrollmentSubmission submission,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(submission.RequestedBy)) return null;

        var prior = await _requestRepo.GetByRequesterAsync(submission.RequestedBy, ct);
        if (prior.Count == 0) return null;

        var cutoff = DateTime.UtcNow - RetryLookbackWindow;
        var submittedKey = CanonicalCsrKey(submission.CsrPem);

        return prior
            .Where(r => r.Protocol == EnrollmentProtocol.Est
                     && r.TemplateId == submission.TemplateId
                     && r.RequestedAt >= cutoff
                     && CanonicalCsrKey(r.CsrPem) == submittedKey)
            .OrderByDescending(r => r.RequestedAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Strips PEM headers / whitespace / line breaks so two textually-
    /// different encodings of the same CSR DER produce the same key.
    /// RFC 7468 base64 alphabet — case-sensitive, so plus/slash/equals
    /// preserved verbatim.
    /// </summary>
    private static string CanonicalCsrKey(string pem) =>
        Regex.Replace(pem, @"[^A-Za-z0-9+/=]", string.Empty);

    /// <summary>
    /// RFC 7030 sends a raw PKCS#10 in the HTTP body (typically as base64
    /// without PEM armour); other callers can pass PEM. Normalise both to
    /// PEM before storing / parsing so the rest of the pipeline has a
    /// single canonical form.
    /// </summary>
    private static string NormaliseCsr(string input)
    {
        var trimmed = input.Trim();
        if (trimmed.StartsWith("-----BEGIN", StringComparison.OrdinalIgnoreCase)) return trimmed;

        // Strip line breaks first so reflowed clients still decode correctly.
        var json = Convert.FromBase64String(
            trimmed.Replace("\r\n", "").Replace("\n", "").Replace("\r", "").Trim());
        var sb = new StringBuilder();
        sb.AppendLine("-----BEGIN CERTIFICATE REQUEST-----");
        sb.AppendLine(Convert.ToBase64String(json, Base64FormattingOptions.InsertLineBreaks));
        sb.AppendLine("-----END CERTIFICATE REQUEST-----");
        return sb.ToString();
    }

    // =============================================================
    // simplereenroll validation (RFC 7030 §4.2)
    // =============================================================

    /// <summary>
    /// Confirms that the new CSR's Subject DN and SAN GeneralNames match
    /// the existing certificate's. Throws if any comparison fails; the
    /// caller surfaces the mismatch as "unauthorized" so the client knows
    /// the CA refused rather than that the request was malformed.
    /// </summary>
    private void ValidateReenrollIdentityMatch(string csrPem, string existingCertPem)
    {
        var csr = _caEngine.ParseCsr(csrPem);
        var cert = _caEngine.ParseCertificate(existingCertPem);

        // Subject DN: case-insensitive comparison.
        var csrDn = NormaliseDn(csr.SubjectDn);
        var certDn = NormaliseDn(cert.SubjectDn);
        if (!string.Equals(csrDn, certDn, StringComparison.OrdinalIgnoreCase))
            throw new CaOperationException(
                $"Re-enrollment Subject mismatch: CSR='{csr.SubjectDn}' cert='{cert.SubjectDn}'");

        // SAN subset rule: every SAN in the new CSR must appear in the
        // existing cert. Operators who need to expand SANs use full enroll.
        foreach (var san in csr.SubjectAlternativeNames)
        {
            if (!cert.SubjectAlternativeNames.Any(s =>
                    s.Type == san.Type
                    && string.Equals(s.Value, san.Value, StringComparison.OrdinalIgnoreCase)))
            {
                throw new CaOperationException(
                    $"Re-enrollment SAN mismatch: CSR requests {san.Type}={san.Value} "
                    + "not in existing cert");
            }
        }
    }

    /// <summary>
    /// Normalises an RFC 4514 DN string for the simplereenroll check.
    /// Trims surrounding whitespace, lower-cases the whole thing, AND
    /// sorts the comma-separated RDNs into a canonical order — without
    /// the sort, two semantically identical DNs that differ only in RDN
    /// ordering would not compare equal in <see cref="ValidateReenrollIdentityMatch"/>.
    /// Both inputs go through the *same* sort, so the comparison is
    /// symmetric.
    ///
    /// Deliberately loose: this is NOT RFC 4514 attribute-value escaping,
    /// so a value containing a comma inside a quoted string still mis-splits.
    /// </summary>
    private static string NormaliseDn(string dn)
        => dn.Trim()
             .ToLowerInvariant()
             .Split(',')
             .Select(p => p.Trim())
             .OrderBy(p => p)
             .Aggregate((a, b) => a + "," + b);

    private static EstEnrollResult Fail(EstEnrollOutcome outcome, string description) =>
        new(outcome, null, description);
}
