/*
 * Server calls the machine agent makes: token bootstrap, device registration, heartbeat, enrolment
 * submission and status polling, a per-device profile fetch, and mTLS renewal from a CSR.
 * EnrollAsync and GetEnrollmentStatusAsync both return EnrollmentResult, so a pending request is
 * followed up by its request id.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public interface ITeldaBexClient
{
    Task<BootstrapResult> BootstrapAsync(BootstrapRequest request, string rawToken, CancellationToken ct = default);
    Task<Guid> RegisterDeviceAsync(DeviceRegistration registration, CancellationToken ct = default);
    Task<HeartbeatResponse> SendHeartbeatAsync(Guid deviceId, string agentVersion, string? fqdn = null, CancellationToken ct = default);
    Task<EnrollmentResult> EnrollAsync(EnrollmentSubmission submission, CancellationToken ct = default);
    Task<string> GetMacProfileAsync(Guid deviceId, CancellationToken ct = default);
    Task<EnrollmentResult> GetEnrollmentStatusAsync(Guid requestId, CancellationToken ct = default);
    Task<IssuedCertificateInfo> RenewMtlsAsync(string csrPem, CancellationToken ct = default);
}
