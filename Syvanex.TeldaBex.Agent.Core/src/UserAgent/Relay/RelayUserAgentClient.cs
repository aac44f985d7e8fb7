/*
 * The user agent's IUserAgentClient: every call opens one relay connection to the machine agent,
 * sends one request and reads one response, all within the configured request timeout. A failed
 * connection, a timeout or an error answer is logged and returned as a TransientFailure outcome
 * (or a null negotiate target); cancellation by the caller is rethrown.
 */
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

/// <summary>
/// Each interface method wraps its arguments in one RelayRequest and reads one field of the
/// RelayResponse. The ?? fallback turns both a null from CallAsync and a response lacking that
/// field into the same failure value.
/// </summary>
public sealed class RelayUserAgentClient : IUserAgentClient, INegotiateTargetSource
{
    private readonly IRelayTransport _transport;
    private readonly TimeSpan _timeout;
    private readonly ILogger<RelayUserAgentClient> _logger;

    public RelayUserAgentClient(IRelayTransport transport, int requestTimeoutSeconds, ILogger<RelayUserAgentClient> logger)
    {
        _transport = transport;
        // Clamped to at least one second: a configured 0 or -5 gives 1 s, and 30 gives 30 s.
        _timeout = TimeSpan.FromSeconds(Math.Max(1, requestTimeoutSeconds));
        _logger = logger;
    }

    public async Task<HeartbeatResponse> SendHeartbeatAsync(Guid deviceId, string agentVersion, CancellationToken ct = default)
        => (await CallAsync(new RelayRequest(RelayMethod.Heartbeat, DeviceId: deviceId, AgentVersion: agentVersion), ct))?.Heartbeat
           ?? new HeartbeatResponse(HeartbeatStatus.TransientFailure);

    public async Task<EnrollmentResult> EnrollUserAsync(UserEnrollmentSubmission submission, CancellationToken ct = default)
        => (await CallAsync(new RelayRequest(RelayMethod.Enroll, Submission: submission), ct))?.Enrollment
           ?? new EnrollmentResult(EnrollmentOutcome.TransientFailure, null, null);

    public async Task<EnrollmentResult> GetEnrollmentStatusAsync(Guid requestId, CancellationToken ct = default)
        => (await CallAsync(new RelayRequest(RelayMethod.EnrollmentStatus, RequestId: requestId), ct))?.Enrollment
           ?? new EnrollmentResult(EnrollmentOutcome.TransientFailure, null, null);

    /// <summary>
    /// There is no fallback here: a failed call, or a response without Target, yields null.
    /// </summary>
    public async Task<string> GetNegotiateTargetAsync(CancellationToken ct = default)
        => (await CallAsync(new RelayRequest(RelayMethod.NegotiateTarget), ct))?.Target;

    private async Task<RelayResponse?> CallAsync(RelayRequest request, CancellationToken ct)
    {
        // The linked source fires on the caller's token or on the deadline. Connect, write and
        // read therefore share one _timeout budget rather than getting one each.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeout);
        // The catch filter decides which cancellations escape. If the caller's ct is cancelled,
        // the exception propagates. A cancellation raised only by the deadline, or any transport
        // or framing error, is logged and becomes null.
        try
        {
            await using var stream = await _transport.ConnectAsync(timeout.Token);
            await RelayFraming.WriteAsync(stream, request, timeout.Token);
            var response = await RelayFraming.ReadAsync<RelayResponse>(stream, timeout.Token);
            // An answer carrying Error is logged and mapped to null, so callers cannot tell a
            // refusal from a broken connection.
            if (response?.Error is { } error)
            {
                _logger.LogWarning("Relay {Method} refused by the machine agent: {Error}", request.Method, error);
                return null;
            }
            return response;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Relay {Method} over {Transport} failed.", request.Method, _transport.Description);
            return null;
        }
    }
}
