/*
 * The same five stages as EnrollmentLifecycle, kept as a separate user-side type.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

public enum UserEnrollmentLifecycle
{
    NotStarted,
    Pending,
    Issued,
    Rejected,
    Renewing,
}
