/*
 * Sends certificate material to an HTTP endpoint described by a deployment target's JSON config.
 * ExecuteAsync deserializes the config, builds the request body with BuildPayload, then sends it
 * through an HttpClient created for this one call, adding an optional bearer token decrypted with
 * the data protector and extra headers read from HeadersJson. A non-success status becomes a
 * failure that carries at most 500 characters of the response body, shortened by Truncate.
 * Exceptions in the send path are caught and returned as failures instead of being thrown to the
 * caller.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

internal sealed class WebhookExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<WebhookExecutor> _logger;
    private readonly IHttpClientFactory _http;

    public DeploymentTargetType TargetType => DeploymentTargetType.Webhook;

    public WebhookExecutor(
        IDataProtectionProvider dp,
        ILogger<WebhookExecutor> logger,
        IHttpClientFactory http)
    {
        // The purpose string has to match the one used when the stored credentials were protected,
        // or Unprotect throws.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
        _http      = http;
    }

    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target,
        CertMaterial material,
        CancellationToken ct = default)
    {
        // ── Deserialize config ────────────────────────────────────────────────
        WebhookDeploymentConfig cfg;
        // A bad config returns a failure before any network work starts.
        try   { cfg = DeploymentConfigSerializer.Deserialize<WebhookDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        var payload = BuildPayload(cfg, material);

        // ── Send ──────────────────────────────────────────────────────────────
        try
        {
            using var handler = new HttpClientHandler();
            if (cfg.SkipTlsVerification)
                handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds) };

            // The method name is compared without regard to case, so "put" selects PUT, while any
            // other value, such as "GET" or "DELETE", falls back to POST.
            var method = cfg.HttpMethod.ToUpperInvariant() switch
            {
                "PUT" => HttpMethod.Put,
                "PATCH" => HttpMethod.Patch,
                _ => HttpMethod.Post
            };

            var req = new HttpRequestMessage(method, cfg.Url)
            {
                Content = new StringContent(payload, Encoding.UTF8, cfg.ContentType)
            };

            if (!string.IsNullOrWhiteSpace(cfg.EncryptedBearerToken))
            {
                var token = _protector.Unprotect(cfg.EncryptedBearerToken);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }

            if (!string.IsNullOrWhiteSpace(cfg.HeadersJson))
            {
                // Malformed HeadersJson throws a JsonException here, which the catch below turns
                // into a failure; any header that TryAddWithoutValidation rejects is skipped
                // without an error.
                var headers = JsonSerializer.Deserialize<Dictionary<string, string>>(cfg.HeadersJson);
                if (headers != null)
                {
                    foreach (var (k, v) in headers)
                        req.Headers.TryAddWithoutValidation(k, v);
                }
            }

            // The configured timeout and the caller's token both end the send with an exception,
            // which the catch below reports.
            var response = await client.SendAsync(req, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                // With a 600-character body, the message keeps the first 500 characters plus "…".
                return Fail($"Webhook returned {(int)response.StatusCode}: {body.Truncate(500)}");
            }

            _logger.LogInformation("Webhook deployment to {Url} succeeded ({Status})", cfg.Url, (int)response.StatusCode);
            return new ExecutorResult(true, null, $"POST to {cfg.Url} → {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Webhook deployment to {Url} failed", cfg.Url);
            return Fail($"Webhook failed: {ex.Message}");
        }
    }

    private static string BuildPayload(WebhookDeploymentConfig cfg, CertMaterial m)
    {
        var pfxBase64 = Convert.ToBase64String(m.PfxBytes);

        // Placeholders are replaced as literal text. JsonEscape returns its value without
        // surrounding quotes, so the template must provide the quotes around those placeholders
        // itself. The base64 PFX, thumbprint and not_after values are inserted unescaped.
        if (!string.IsNullOrWhiteSpace(cfg.PayloadTemplate))
        {
            return cfg.PayloadTemplate
                .Replace("{{cert_pem}}",       JsonEscape(m.CertPem))
                .Replace("{{chain_pem}}",      JsonEscape(m.ChainPem))
                .Replace("{{fullchain_pem}}",  JsonEscape(m.FullChainPem))
                .Replace("{{key_pem}}",        JsonEscape(m.KeyPem))
                .Replace("{{pfx_base64}}",     pfxBase64)
                .Replace("{{thumbprint}}",     m.Thumbprint)
                .Replace("{{common_name}}",    JsonEscape(m.CommonName))
                .Replace("{{not_after}}",      m.NotAfter.ToString("O"));
        }

        // Default JSON payload
        return JsonSerializer.Serialize(new
        {
            certificate = m.FullChainPem,
            privateKey  = m.KeyPem,
            chain       = m.ChainPem,
            pfxBase64   = pfxBase64,
            thumbprint  = m.Thumbprint,
            commonName  = m.CommonName,
            notAfter    = m.NotAfter.ToString("O"),
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    /// <summary>
    /// Serializing the string gives a quoted JSON literal. Removing the first and last characters
    /// leaves only the escaped content, so a value with a newline between "a" and "b" becomes the
    /// four characters a\nb.
    /// </summary>
    private static string JsonEscape(string s)
    {
        var encoded = JsonSerializer.Serialize(s);
        return encoded.Substring(1, encoded.Length - 2);
    }

    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}

internal static class StringExtensions
{
    /// <summary>
    /// Strings of up to maxLength characters are returned unchanged. Longer strings are cut to
    /// maxLength characters and an ellipsis is added.
    /// </summary>
    internal static string Truncate(this string s, int maxLength) =>
        s.Length <= maxLength ? s : s[..maxLength] + "…";
}
