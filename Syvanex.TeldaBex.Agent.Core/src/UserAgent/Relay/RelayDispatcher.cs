/*
 * Machine side of the user-agent relay: reads one request from a connection, identifies the peer,
 * forwards the call to the server through the machine's own IUserAgentClient and writes the answer
 * back. A peer that cannot be identified gets an error. An enrolment is only forwarded for the
 * peer's own UPN. A pending machine-wide re-enrol request is handed to each peer once, as the
 * ClearAndReenroll command of its next successful heartbeat.
 */
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public sealed class RelayDispatcher
{
    private readonly IUserAgentClient _upstream;
    private readonly ILogger<RelayDispatcher> _logger;
    private readonly UserReenrollBroadcast? _broadcast;
    private readonly string _spn;

    public RelayDispatcher(IUserAgentClient upstream, ILogger<RelayDispatcher> logger, UserReenrollBroadcast? broadcast, string spn)
    {
        _upstream = upstream;
        _logger = logger;
        _broadcast = broadcast;
        _spn = spn;
    }

    public async Task HandleConnectionAsync(Stream stream, IRelayPeerResolver peerResolver, CancellationToken ct)
    {
        var request = await RelayFraming.ReadAsync<RelayRequest>(stream, ct)
            ?? throw new InvalidDataException("Empty relay request.");

        var peer = await peerResolver.ResolveAsync(ct);
        RelayResponse response;
        if (peer is null)
        {
            _logger.LogWarning("Relay {Method} refused: the calling user could not be identified.", request.Method);
            response = new RelayResponse(Error: "The relay could not identify the calling user.");
        }
        else
        {
            _logger.LogDebug("Relay {Method} from {Peer}.", request.Method, peer.Label);
            response = await DispatchAsync(request, peer, ct);
        }

        await RelayFraming.WriteAsync(stream, response, ct);
    }

    private async Task<RelayResponse> DispatchAsync(RelayRequest request, RelayPeerIdentity peer, CancellationToken ct)
    {
        switch (request.Method)
        {
            case RelayMethod.NegotiateTarget:
                return new RelayResponse(Target: _spn);

            case RelayMethod.Heartbeat when request.DeviceId is { } deviceId:
                var heartbeat = await _upstream.SendHeartbeatAsync(deviceId, request.AgentVersion, ct);
                if (heartbeat.Status == HeartbeatStatus.Ok && _broadcast?.TryConsume(peer.Label) == true)
                    heartbeat = heartbeat with { PendingCommand = "ClearAndReenroll" };
                return new RelayResponse(Heartbeat: heartbeat);

            case RelayMethod.Enroll when request.Submission is { } submission:
                // The machine's certificate vouches for the request, so a user may only ask for
                // their own UPN.
                if (peer.Upn is null || !string.Equals(peer.Upn, submission.Upn, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Relay enrolment for '{Upn}' refused: the caller {Peer} is '{PeerUpn}'.",
                        submission.Upn, peer.Label, peer.Upn ?? "unresolved");
                    return new RelayResponse(Enrollment: new EnrollmentResult(
                        EnrollmentOutcome.Rejected, null, null, "The UPN does not match the relay caller."));
                }
                return new RelayResponse(Enrollment: await _upstream.EnrollUserAsync(submission, ct));

            case RelayMethod.EnrollmentStatus when request.RequestId is { } requestId:
                return new RelayResponse(Enrollment: await _upstream.GetEnrollmentStatusAsync(requestId, ct));

            default:
                return new RelayResponse(Error: $"Malformed relay request ({request.Method}).");
        }
    }
}
