/*
 * The machine agent's HTTP client for the server's /agent/* routes. Bootstrap goes through the
 * "AgentBootstrap" client (server-auth port, enrolment token); every other call goes through
 * "AgentAuth" (mTLS port, client certificate). Outcomes the wire does not carry are derived here:
 * bootstrap and heartbeat from the status code, enrolment from the status code and the wire
 * status string. Network failures become TransientFailure outcomes (logged here), except device
 * registration, which throws so the caller retries on its next pass.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;

namespace Syvanex.TeldaBex.Agent.Core.Http;

public sealed class TeldaBexClient : ITeldaBexClient
{
    internal const string KerberosHeader = "X-TeldaBex-Kerberos";
    internal const string EnrolmentTokenHeader = "X-TeldaBex-Enrolment-Token";

    internal static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly IMachineKerberos _kerberos;
    private readonly ILogger<TeldaBexClient> _logger;

    public TeldaBexClient(IHttpClientFactory httpFactory, IMachineKerberos kerberos, ILogger<TeldaBexClient> logger)
    {
        _httpFactory = httpFactory;
        _kerberos = kerberos;
        _logger = logger;
    }

    private HttpClient Auth => _httpFactory.CreateClient("AgentAuth");

    public async Task<BootstrapResult> BootstrapAsync(BootstrapRequest request, string rawToken, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostWithMachineKerberosAsync(
                _httpFactory.CreateClient("AgentBootstrap"), "agent/bootstrap", request, rawToken, ct);
            if (response.IsSuccessStatusCode)
            {
                var issued = await response.Content.ReadFromJsonAsync<BootstrapResult>(JsonOpts, ct);
                return issued! with { Outcome = BootstrapOutcome.Issued };
            }

            await LogRefusalAsync(response, "agent/bootstrap", ct);
            return new BootstrapResult(
                response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                    ? BootstrapOutcome.TokenInvalid
                    : BootstrapOutcome.TransientFailure,
                null, null, null, null, null, null, null);
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            _logger.LogWarning(ex, "Bootstrap request failed.");
            return new BootstrapResult(BootstrapOutcome.TransientFailure, null, null, null, null, null, null, null);
        }
    }

    public async Task<Guid> RegisterDeviceAsync(DeviceRegistration registration, CancellationToken ct = default)
    {
        using var response = await Auth.PostAsJsonAsync("agent/devices", registration, JsonOpts, ct);
        response.EnsureSuccessStatusCode();
        var registered = await response.Content.ReadFromJsonAsync<RegisteredDevice>(JsonOpts, ct);
        return registered!.DeviceId;
    }

    public Task<HeartbeatResponse> SendHeartbeatAsync(Guid deviceId, string agentVersion, string? fqdn = null, CancellationToken ct = default)
        => PostHeartbeatAsync(Auth, deviceId, new { agentVersion, fqdn }, _logger, ct);

    public async Task<EnrollmentResult> EnrollAsync(EnrollmentSubmission submission, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "agent/enrollment")
        {
            Content = JsonContent.Create(submission, options: JsonOpts),
        };
        return await SendEnrollmentAsync(Auth, request, _logger, ct);
    }

    public async Task<string> GetMacProfileAsync(Guid deviceId, CancellationToken ct = default)
    {
        var path = $"agent/devices/{deviceId}/mac-profile";
        try
        {
            using var response = await Auth.GetAsync(path, ct);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsStringAsync(ct);
            await LogRefusalAsync(response, path, ct);
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            _logger.LogWarning(ex, "Mac profile download failed.");
        }
        // Null tells the caller to try again on a later tick.
        return null;
    }

    public async Task<EnrollmentResult> GetEnrollmentStatusAsync(Guid requestId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"agent/enrollment/{requestId}");
        return await SendEnrollmentAsync(Auth, request, _logger, ct);
    }

    public async Task<IssuedCertificateInfo> RenewMtlsAsync(string csrPem, CancellationToken ct = default)
    {
        try
        {
            using var response = await PostWithMachineKerberosAsync(Auth, "agent/mtls/renew", new { csrPem }, null, ct);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<IssuedCertificateInfo>(JsonOpts, ct);
            await LogRefusalAsync(response, "agent/mtls/renew", ct);
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            _logger.LogWarning(ex, "mTLS renewal request failed.");
        }
        // Null leaves the current certificate in place until the next attempt.
        return null;
    }

    /// <summary>
    /// Bootstrap and mTLS renewal ask the server for Kerberos machine authentication when the
    /// machine has a ticket, which makes the device Authenticated rather than Claimed. When the
    /// Negotiate handshake still ends in 401, the call is repeated without it, on the token alone.
    /// </summary>
    private async Task<HttpResponseMessage> PostWithMachineKerberosAsync<T>(
        HttpClient http, string path, T body, string? enrolmentToken, CancellationToken ct)
    {
        if (await _kerberos.PrepareAsync(ct))
        {
            using var withKerberos = BuildPost(path, body, enrolmentToken, kerberos: true);
            var response = await http.SendAsync(withKerberos, ct);
            if (response.StatusCode != HttpStatusCode.Unauthorized)
                return response;
            response.Dispose();
            _logger.LogWarning(
                "The server did not accept this machine's Kerberos credential on {Path}; retrying without it (the device is recorded as Claimed).",
                path);
        }

        using var plain = BuildPost(path, body, enrolmentToken, kerberos: false);
        return await http.SendAsync(plain, ct);
    }

    private static HttpRequestMessage BuildPost<T>(string path, T body, string? enrolmentToken, bool kerberos)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: JsonOpts) };
        if (kerberos)
        {
            // With Kerberos the token travels in its own header, leaving Authorization to Negotiate.
            request.Headers.Add(KerberosHeader, "1");
            if (enrolmentToken is not null)
                request.Headers.Add(EnrolmentTokenHeader, enrolmentToken);
        }
        else if (enrolmentToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", enrolmentToken);
        }
        return request;
    }

    internal static async Task<HeartbeatResponse> PostHeartbeatAsync(
        HttpClient http, Guid deviceId, object body, ILogger logger, CancellationToken ct)
    {
        var path = $"agent/devices/{deviceId}/heartbeat";
        try
        {
            using var response = await http.PostAsJsonAsync(path, body, JsonOpts, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new HeartbeatResponse(HeartbeatStatus.DeviceNotFound);
            if (!response.IsSuccessStatusCode)
            {
                await LogRefusalAsync(logger, response, path, ct);
                return new HeartbeatResponse(HeartbeatStatus.TransientFailure);
            }

            var answer = await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOpts, ct);
            return answer! with { Status = HeartbeatStatus.Ok };
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            logger.LogWarning(ex, "Heartbeat request failed.");
            return new HeartbeatResponse(HeartbeatStatus.TransientFailure);
        }
    }

    /// <summary>
    /// Sends an enrolment submission or status poll and maps the answer. The submit route answers
    /// 201 Issued, 202 PendingApproval or 422 Rejected with the same body; the poll answers 200
    /// with the request's Pending, Approved, Rejected or Cancelled status, and a certificate once
    /// one has been issued; 404 means the request is unknown.
    /// </summary>
    internal static async Task<EnrollmentResult> SendEnrollmentAsync(
        HttpClient http, HttpRequestMessage request, ILogger logger, CancellationToken ct)
    {
        try
        {
            using var response = await http.SendAsync(request, ct);
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new EnrollmentResult(EnrollmentOutcome.NotFound, null, null);
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.UnprocessableEntity)
            {
                await LogRefusalAsync(logger, response, request.RequestUri?.ToString(), ct);
                return new EnrollmentResult(EnrollmentOutcome.TransientFailure, null, null);
            }

            var wire = await response.Content.ReadFromJsonAsync<EnrollmentWire>(JsonOpts, ct);
            var outcome = wire!.Status switch
            {
                "Rejected" or "Cancelled" => EnrollmentOutcome.Rejected,
                "Issued" or "Approved" when wire.Certificate is not null => EnrollmentOutcome.Issued,
                // Approved without a certificate yet is still waiting for issuance.
                "Issued" or "Approved" or "Pending" or "PendingApproval" => EnrollmentOutcome.PendingApproval,
                _ => EnrollmentOutcome.TransientFailure,
            };
            if (outcome == EnrollmentOutcome.TransientFailure)
                logger.LogWarning("Unrecognised enrollment status '{Status}' from the server.", wire.Status);

            return new EnrollmentResult(outcome, wire.RequestId, wire.Certificate, wire.Reason ?? wire.ReviewComment);
        }
        catch (Exception ex) when (IsTransient(ex, ct))
        {
            logger.LogWarning(ex, "Enrollment request failed.");
            return new EnrollmentResult(EnrollmentOutcome.TransientFailure, null, null);
        }
    }

    internal static bool IsTransient(Exception ex, CancellationToken ct)
        => ex is HttpRequestException or JsonException
           || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    private Task LogRefusalAsync(HttpResponseMessage response, string path, CancellationToken ct)
        => LogRefusalAsync(_logger, response, path, ct);

    private static async Task LogRefusalAsync(ILogger logger, HttpResponseMessage response, string? path, CancellationToken ct)
    {
        var detail = await response.Content.ReadAsStringAsync(ct);
        logger.LogWarning("Server answered {Status} on {Path}: {Detail}", (int)response.StatusCode, path, detail);
    }

    private sealed record RegisteredDevice(Guid DeviceId);

    private sealed record EnrollmentWire(
        Guid? RequestId,
        string? Status,
        IssuedCertificateInfo? Certificate,
        string? Reason,
        string? ReviewComment);
}
