/*
 * The machine agent's HTTP client for calls it relays on behalf of signed-in users, over the
 * "AgentUserRelay" client (mTLS). The heartbeat carries no fqdn; a user enrolment sends the UPN in
 * the request metadata and the user's Kerberos token as Authorization: Negotiate, which the server
 * records as the authenticated user. Answers are mapped the same way as in TeldaBexClient.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Http;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

public sealed class UserAgentClient : IUserAgentClient
{
    private readonly HttpClient _http;
    private readonly ILogger<UserAgentClient> _logger;

    public UserAgentClient(HttpClient http, ILogger<UserAgentClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    public Task<HeartbeatResponse> SendHeartbeatAsync(Guid deviceId, string agentVersion, CancellationToken ct = default)
        => TeldaBexClient.PostHeartbeatAsync(_http, deviceId, new { agentVersion }, _logger, ct);

    public async Task<EnrollmentResult> EnrollUserAsync(UserEnrollmentSubmission submission, CancellationToken ct = default)
    {
        var body = new
        {
            submission.CsrPem,
            submission.TemplateId,
            submission.DeviceId,
            Metadata = new Dictionary<string, string> { ["upn"] = submission.Upn },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, "agent/enrollment")
        {
            Content = JsonContent.Create(body, options: TeldaBexClient.JsonOpts),
        };
        if (!string.IsNullOrWhiteSpace(submission.AuthToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Negotiate", submission.AuthToken);
        return await TeldaBexClient.SendEnrollmentAsync(_http, request, _logger, ct);
    }

    public async Task<EnrollmentResult> GetEnrollmentStatusAsync(Guid requestId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"agent/enrollment/{requestId}");
        return await TeldaBexClient.SendEnrollmentAsync(_http, request, _logger, ct);
    }
}
