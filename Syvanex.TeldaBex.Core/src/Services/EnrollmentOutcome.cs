/*
 * Reports the result of one enrollment submission as a request id and a status. Certificate is
 * filled only for Issued, Reason carries a rejection or routing reason, and a flag marks bad
 * request content.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

public sealed class EnrollmentOutcome
{
    public required Guid RequestId { get; init; }
    public required OutcomeStatus Status { get; init; }

    /// <summary>
    /// Set when <see cref="Status"/> == <see cref="OutcomeStatus.Issued"/>.
    /// </summary>
    public CertificateIssuanceResult? Certificate { get; init; }

    /// <summary>
    /// Human-readable rejection or routing reason.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// True when the request body itself is malformed or unusable (for example,
    /// an invalid CSR). This is surfaced to the client as HTTP 400.
    /// </summary>
    public bool IsRequestContentInvalid { get; init; }

    /// <summary>
    /// Because the enum is nested, callers write EnrollmentOutcome.OutcomeStatus, and Issued is its
    /// zero value.
    /// </summary>
    public enum OutcomeStatus
    {
        Issued,
        PendingApproval,
        Rejected,
        /// <summary>Rejected by template or approval-rule policy (the same value as Rejected).</summary>
        PolicyRejected = Rejected,
    }
}
