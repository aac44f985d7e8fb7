/*
 * Possible answers to an enrolment submission or a status poll.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public enum EnrollmentOutcome
{
    /// <summary>
    /// The cert was issued synchronously into <c>Certificate</c>.
    /// </summary>
    Issued,

    /// <summary>
    /// The request was queued for approval; <c>RequestId</c> identifies it.
    /// </summary>
    PendingApproval,

    /// <summary>
    /// The server rejected the request.
    /// </summary>
    Rejected,
    NotFound,
    TransientFailure,
}
