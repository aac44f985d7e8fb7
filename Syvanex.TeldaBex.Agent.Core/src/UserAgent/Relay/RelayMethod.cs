/*
 * Relay operations: the three user-client calls plus the negotiate-target lookup.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public enum RelayMethod
{
    Heartbeat,
    Enroll,
    EnrollmentStatus,
    NegotiateTarget,
}
