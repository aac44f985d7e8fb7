/*
 * Sends a leaf certificate, its private key and chain as one JSON PUT to a host's management API,
 * then probes the TLS certificate the host serves. ExecuteAsync decrypts the admin token and turns
 * the PFX into a PKCS#8 PEM key before any network call. The HTTP status is mapped to operator
 * guidance, and only 200 continues. From there the result is a success even if the probe disagrees
 * or cannot run, with that outcome written into the notes. TryReadThumbprint and Truncate only
 * shape those notes and messages.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Pushes a renewed certificate to a Syvanex Autologon Manager host over its management API
/// (<c>PUT /api/admin/console-certificate</c>, header <c>X-Admin-Token</c>) instead of WinRM.
///
/// <para>The leaf, its private key (PKCS#8 PEM) and the chain PEM are sent as JSON; afterwards
/// the served certificate is probed to confirm the new one is live.</para>
/// </summary>
internal sealed class SyvanexAutologonManagerExecutor : IDeploymentExecutor
{
    /// <summary>
    /// Uses camelCase naming. The anonymous body's members are already camelCase, so the JSON keys
    /// are certPem, keyPem and chainPem.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IDataProtector _protector;
    private readonly ILogger<SyvanexAutologonManagerExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.SyvanexAutologonManager;

    public SyvanexAutologonManagerExecutor(
        IDataProtectionProvider dp,
        ILogger<SyvanexAutologonManagerExecutor> logger)
    {
        // The purpose string must match the one used when the admin token was protected, or
        // Unprotect below fails.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    public async System.Threading.Tasks.Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, System.Threading.CancellationToken ct = default)
    {
        SyvanexAutologonManagerDeploymentConfig cfg;
        try { cfg = DeploymentConfigSerializer.Deserialize<SyvanexAutologonManagerDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        string token;
        try   { token = _protector.Unprotect(cfg.EncryptedAdminToken); }
        catch (Exception ex) { return Fail("Could not decrypt the admin token: " + ex.Message); }

        // The key is extracted before any network call, so a missing PFX or a PFX without a usable
        // key fails without contacting the host.
        string keyPem;
        try   { keyPem = ExtractKeyPem(material); }
        catch (Exception ex) { return Fail(ex.Message); }

        string certificateUrl = $"https://{cfg.Host}:{cfg.Port}/api/admin/console-certificate";
        // A null ChainPem is sent as an empty string, so chainPem is always a string in the body.
        string body = JsonSerializer.Serialize(new
        {
            certPem  = material.CertPem,
            keyPem,
            chainPem = material.ChainPem ?? string.Empty,
        }, JsonOpts);

        // Appliances are usually private-CA, so verification can be skipped per target —
        // it stays on for a target that has been given a real certificate.
        var handler = new HttpClientHandler();
        // When set, the callback accepts every server certificate on this handler; otherwise
        // default validation applies.
        if (cfg.SkipTlsVerification)
            handler.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;

        try
        {
            // The HttpClient takes ownership of the handler and disposes it along with itself. The
            // timeout comes from TimeoutSeconds.
            using var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(cfg.TimeoutSeconds),
            };

            using var req = new HttpRequestMessage(HttpMethod.Put, certificateUrl)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // TryAddWithoutValidation sends the token verbatim instead of letting header parsing
            // reject its format.
            req.Headers.TryAddWithoutValidation("X-Admin-Token", token);

            using var resp = await client.SendAsync(req, ct);
            // The body is read before the status switch, so the 400 and fallback messages can
            // quote it and a 200 body can be searched for a thumbprint.
            string respBody = await resp.Content.ReadAsStringAsync(ct);

            // Map the appliance's documented statuses to operator guidance rather than a raw code.
            switch (resp.StatusCode)
            {
                case System.Net.HttpStatusCode.Unauthorized:
                    return Fail("Syvanex Autologon Manager rejected the admin token (401). " +
                                "Reveal/rotate it under Settings → Certificate and update this target.");
                case System.Net.HttpStatusCode.Conflict:
                    return Fail("Syvanex Autologon Manager is not in Manual certificate mode (409). " +
                                "Set Console:CertSource=Manual on the host, then retry.");
                case System.Net.HttpStatusCode.BadRequest:
                    return Fail("Syvanex Autologon Manager rejected the certificate material (400): " +
                                Truncate(respBody, 400) + ". The current certificate keeps serving.");
                // Only 200 continues. Other success codes, such as 204, reach the default branch
                // and fail.
                case System.Net.HttpStatusCode.OK:
                    break;
                default:
                    return Fail($"Syvanex Autologon Manager returned HTTP {(int)resp.StatusCode}: " +
                                Truncate(respBody, 400));
            }

            // 200 alone is not "done". Report the thumbprint it stored, then do our own probe
            // to confirm the new cert is actually live.
            string returnedThumb = TryReadThumbprint(respBody);
            var notesBuilder = new StringBuilder()
                .Append("Pushed certificate to ").Append(cfg.Host).Append(". ");
            // A 40-character thumbprint is shown as its first 12 characters, and a shorter one is
            // shown whole.
            if (!string.IsNullOrEmpty(returnedThumb))
                notesBuilder.Append($"Syvanex Autologon Manager thumbprint {returnedThumb[..Math.Min(12, returnedThumb.Length)]}…. ");

            // Verify rather than assume.
            try
            {
                // Probes the same host and port that the PUT went to.
                var served = await DeploymentTlsProbe.GetServedCertificateAsync(
                    cfg.Host, cfg.Port, cfg.Host, ct);

                // A null probe result and a mismatch both go to the else branch, and neither turns
                // the push into a failure.
                if (served?.Matches(material.Thumbprint) == true)
                {
                    notesBuilder.Append("Data-path verified — the new certificate is being served.");
                }
                else
                {
                    notesBuilder.Append("Pushed OK but the data-path check saw " +
                        (served == null ? "no certificate" : served.ForDisplay(material.Thumbprint)[..12] + "…") +
                        " (may lag until the next handshake).");
                }
            }
            catch (Exception ex)
            {
                // A probe exception is recorded in the notes, but the push still counts as
                // successful.
                notesBuilder.Append($"Pushed OK; data-path check could not run ({ex.Message}).");
            }

            _logger.LogInformation(
                "Syvanex Autologon Manager deployment to {Host} succeeded: {Notes}", cfg.Host, notesBuilder.ToString());
            return new ExecutorResult(true, null, notesBuilder.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Syvanex Autologon Manager deployment to {Host} failed", cfg.Host);
            return Fail("Syvanex Autologon Manager push failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Pulls the private key out of the bundled PFX as a PKCS#8 PEM. Needs the PFX on material,
    /// which only ACME/public certificates have.
    /// </summary>
    private static string ExtractKeyPem(CertMaterial material)
    {
        if (material.PfxBytes is null || material.PfxBytes.Length == 0)
            throw new InvalidOperationException(
                "No PFX available — Syvanex Autologon Manager deployment requires the private key, " +
                "which is only held for ACME/public certificates.");

        // Exportable is needed so ExportPkcs8PrivateKey below can export the key. The loaded
        // certificate is disposed on return.
        using var loaded = X509CertificateLoader.LoadPkcs12(
            material.PfxBytes, material.PfxPassword, X509KeyStorageFlags.Exportable);

        // Declared outside the try so the finally can dispose whichever key was found, including
        // when the export throws.
        AsymmetricAlgorithm? key = null;
        try
        {
            // RSA is tried first, then ECDSA, then ECDH, and the first non-null key is used.
            key = loaded.GetRSAPrivateKey() ?? loaded.GetECDsaPrivateKey()
                ?? (AsymmetricAlgorithm?)loaded.GetECDiffieHellmanPrivateKey();
            if (key is null)
                throw new InvalidOperationException("PFX has no exportable RSA/EC private key.");

            // The PRIVATE KEY label marks an unencrypted PKCS#8 structure, which is what the
            // keyPem field in the body carries.
            return PemEncoding.WriteString("PRIVATE KEY", key.ExportPkcs8PrivateKey());
        }
        finally { key?.Dispose(); }
    }

    private static string? TryReadThumbprint(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The lowercase name is tried before PascalCase. A non-string value under either name
            // is skipped, and a body that fails to parse yields null.
            foreach (var name in new[] { "thumbprint", "Thumbprint" })
                if (doc.RootElement.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String)
                    return p.GetString();
        }
        catch { /* the response body isn't guaranteed to be JSON */ }
        return null;
    }

    /// <summary>
    /// Example: a 500-character body becomes its first 400 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max] + "…";
    private static ExecutorResult Fail(string msg) => new(false, msg);
}
