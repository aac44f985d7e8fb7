/*
 * Talks to the license server over HTTP to activate, send heartbeats and deactivate. Activate and
 * heartbeat each read the effective options and send a fresh random nonce in the JSON body. They
 * then share one path that posts the request and maps transport and HTTP failures into a result.
 * That path also parses the token, checks its signature against the configured public key, and
 * rejects it unless it carries the same nonce. Deactivate posts once and reports only success or
 * failure. The verdict helpers only forward to CallHome.
 */
using System;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;

namespace Syvanex.TeldaBex.Web.Licensing;

public record CallHomeResult(bool Reached, AuthorizationToken? Token, string? ActivationId, string? Error);

/// <summary>Verdict mapping helpers.</summary>
public static class CallHomeVerdicts
{
    public static CallHomeVerdict FromStatus(string status) => CallHome.VerdictFromStatus(status);

    public static CallHomeVerdict FromError(string? error) => CallHome.VerdictFromError(error);
}

/// <summary>HTTP client for the license server /activate, /heartbeat, and /deactivate endpoints.</summary>
public sealed class LicenseGateClient : ILicenseServerClient
{
    private readonly HttpClient _http;
    private readonly ILicenseConfigProvider _config;
    private readonly ILogger<LicenseGateClient> _logger;
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive matching, used for both the request
    /// bodies and the error body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LicenseGateClient(HttpClient http, ILicenseConfigProvider config, ILogger<LicenseGateClient> logger)
    {
        _http = http;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// The trailing slash makes the relative path append instead of replacing the last segment: a
    /// base ending in /x plus api/v1/activate gives /x/api/v1/activate, not /api/v1/activate.
    /// </summary>
    private static Uri BuildUri(LicensingOptions eff, string path) =>
        new(new Uri(string.IsNullOrWhiteSpace(eff.ServerUrl) ? "http://localhost/" : eff.ServerUrl.TrimEnd('/') + "/"), path);

    public async Task<CallHomeResult> ActivateAsync(string licenseKey, string siteId, string instanceId, CancellationToken ct = default)
    {
        var eff = await _config.GetEffectiveAsync(ct);
        var nonce = NewNonce();
        var body = new { productId = eff.ProductId, licenseKey, siteId, instanceId, instanceInfo = InstanceInfo(), nonce };
        // Only activation reads an activationId from the response body.
        return await PostForTokenAsync(eff, "api/v1/activate", body, nonce, expectActivationId: true, ct);
    }

    public async Task<CallHomeResult> HeartbeatAsync(string licenseId, string siteId, string activationId, string instanceId, CancellationToken ct = default)
    {
        var eff = await _config.GetEffectiveAsync(ct);
        var nonce = NewNonce();
        var body = new { productId = eff.ProductId, licenseId, siteId, activationId, instanceId, nonce };
        return await PostForTokenAsync(eff, "api/v1/heartbeat", body, nonce, expectActivationId: false, ct);
    }

    public async Task<bool> DeactivateAsync(string licenseId, string siteId, string activationId, CancellationToken ct = default)
    {
        try
        {
            var eff = await _config.GetEffectiveAsync(ct);
            var body = new { productId = eff.ProductId, licenseId, activationId, siteId, nonce = NewNonce() };
            using var resp = await _http.PostAsJsonAsync(BuildUri(eff, "api/v1/deactivate"), body, Json, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is logged and turned into false, so this
            // method does not throw to its caller.
            _logger.LogWarning("License deactivate call failed: {Reason}", ex.Message);
            return false;
        }
    }

    private async Task<CallHomeResult> PostForTokenAsync(
        LicensingOptions eff, string path, object body, string nonce, bool expectActivationId, CancellationToken ct)
    {
        HttpResponseMessage resp;
        string content;
        try
        {
            // Reached is false only for exceptions here, such as connection failures or
            // cancellation; every later failure reports Reached as true.
            resp = await _http.PostAsJsonAsync(BuildUri(eff, path), body, Json, ct);
            content = await resp.Content.ReadAsStringAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("License server unreachable ({Path}): {Reason}", path, ex.Message);
            return new CallHomeResult(false, null, null, ex.Message);
        }

        // A failed status prefers the server's error field; an empty or unparseable body leaves
        // the text as the status code, for example HTTP 403.
        if (!resp.IsSuccessStatusCode)
        {
            var err = $"HTTP {(int)resp.StatusCode}";
            try
            {
                var dto = JsonSerializer.Deserialize<ErrorDto>(content, Json);
                if (!string.IsNullOrWhiteSpace(dto?.Error)) err = dto!.Error;
            }
            catch { /* keep HTTP code */ }
            _logger.LogWarning("License server rejected {Path}: {Error}", path, err);
            return new CallHomeResult(true, null, null, err);
        }

        string token;
        string? activationId = null;
        try
        {
            using var doc = JsonDocument.Parse(content);
            // A missing token property throws and is reported as malformed; a null token value
            // falls through to the blank check below.
            token = doc.RootElement.GetProperty("token").GetString()!;
            if (expectActivationId && doc.RootElement.TryGetProperty("activationId", out var aid))
                activationId = aid.GetString();
        }
        catch (Exception ex)
        {
            return new CallHomeResult(true, null, null, "malformed response: " + ex.Message);
        }
        if (string.IsNullOrWhiteSpace(token))
            return new CallHomeResult(true, null, null, "response missing token");

        AuthorizationToken env;
        try
        {
            // Only LicenseException is caught here and turned into an error result; any other
            // exception from the validator propagates.
            env = AuthorizationTokenValidator.Validate(token, eff.ServerPublicKeyPem);
        }
        catch (LicenseException ex)
        {
            _logger.LogError("Authorization token failed verification: {Reason}", ex.Message);
            return new CallHomeResult(true, null, null, "token verify failed: " + ex.Message);
        }
        // Comparing the token's nonce with the one just sent ties the token to this request, so a
        // validly signed token issued for an earlier request fails here.
        if (!string.Equals(env.Nonce, nonce, StringComparison.Ordinal))
            return new CallHomeResult(true, null, null, "nonce mismatch");

        // The activationId from the response body takes precedence; a heartbeat never reads one,
        // so it uses the id inside the token.
        return new CallHomeResult(true, env, activationId ?? env.ActivationId, null);
    }

    private static string NewNonce()
    {
        // 16 random bytes encode to a 24-character Base64 string.
        Span<byte> buf = stackalloc byte[16];
        RandomNumberGenerator.Fill(buf);
        return Convert.ToBase64String(buf);
    }

    /// <summary>
    /// Sent only with activation; version is null when the assembly carries no version.
    /// </summary>
    private object InstanceInfo() => new
    {
        hostname = Environment.MachineName,
        os = Environment.OSVersion.ToString(),
        version = typeof(LicenseGateClient).Assembly.GetName().Version?.ToString(),
    };

    private sealed record ErrorDto([property: JsonPropertyName("error")] string? Error, [property: JsonPropertyName("message")] string? Message);
}
