/*
 * Possible answers to an enrolment submission or a status poll.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public enum EnrollmentOutcome
{
    Issued,
    PendingApproval,
    Rejected,
    NotFound,
    TransientFailure,
}
