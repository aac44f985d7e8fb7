/*
 * User-agent server calls: heartbeat, user enrolment and status polling. Unlike the machine
 * client, its heartbeat takes no fqdn; it reuses the same response types.
 */
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

public interface IUserAgentClient
{
    Task<HeartbeatResponse> SendHeartbeatAsync(Guid deviceId, string agentVersion, CancellationToken ct = default);
    Task<EnrollmentResult> EnrollUserAsync(UserEnrollmentSubmission submission, CancellationToken ct = default);
    Task<EnrollmentResult> GetEnrollmentStatusAsync(Guid requestId, CancellationToken ct = default);
}
