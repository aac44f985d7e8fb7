/*
 * Stages of a machine enrolment, from not started through to renewal.
 */
namespace Syvanex.TeldaBex.Agent.Core.State;

public enum EnrollmentLifecycle
{
    NotStarted,
    Pending,
    Issued,
    Rejected,
    Renewing,
}
