/*
 * Imports a certificate and its key into a Sophos appliance through SophosApiClient, then
 * optionally rebinds the WebAdmin console to it and uploads each issuer separately. ExecuteAsync
 * checks both PEMs before opening the client. An exception from the leaf import ends the run, and
 * a failed WebAdmin binding returns a failure saying the import already happened. Chain problems
 * are only folded into the success note. UploadChainCertificatesAsync names each issuer from the
 * sanitised certificate name plus a thumbprint prefix, and counts a conflict as already present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Sophos;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Pushes the certificate to a Sophos Firewall appliance (SFOS / XG series) over the XML API:
/// imports it as a local certificate with the private key, optionally points the WebAdmin
/// listener at it, and uploads the issuing chain.
///
/// <para>Re-running while a certificate of the same name exists renews that entry rather than
/// adding a duplicate.</para>
/// </summary>
internal sealed class SophosFirewallExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<SophosFirewallExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.SophosFirewall;

    public SophosFirewallExecutor(IDataProtectionProvider dp, ILogger<SophosFirewallExecutor> logger)
    {
        // This protector is handed to SophosApiClient.FromConfig at the start of each run.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    public async System.Threading.Tasks.Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, System.Threading.CancellationToken ct = default)
    {
        SophosFirewallDeploymentConfig cfg;
        try { cfg = DeploymentConfigSerializer.Deserialize<SophosFirewallDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        // Both PEMs are checked before the client is built, so a missing key or leaf fails without
        // contacting the appliance.
        if (string.IsNullOrWhiteSpace(material.KeyPem))
            return Fail("No private key available — Sophos Firewall import requires it, and it is only held for ACME/public certificates.");
        if (string.IsNullOrWhiteSpace(material.CertPem))
            return Fail("No leaf certificate available for this deployment target.");

        // The client is disposed when ExecuteAsync returns, after the leaf, WebAdmin and chain
        // calls, which all share it.
        using var client = SophosApiClient.FromConfig(cfg, _protector);
        try
        {
            // Only the middle flag of the tuple is used here, to word the note. The chain upload
            // reads the same position as a conflict with an existing entry.
            var (_, renewed, _) = await client.UploadCertificateAsync(
                cfg.CertificateName, material.CertPem, material.KeyPem, ct);

            var note = $"Imported certificate '{cfg.CertificateName}' on {cfg.Host}"
                       + (renewed ? " (renewed an existing entry)." : ".");

            if (cfg.UpdateWebAdminCertificate)
            {
                // Keep the configured WebAdmin ports. Reading them first matters: posting a
                // different port list would change which port the console answers on.
                try
                {
                    var current = await client.GetWebAdminSettingsAsync(ct);
                    // The three ports read above are sent back unchanged, so only the certificate
                    // name differs from the current settings.
                    await client.SetWebAdminCertificateAsync(
                        cfg.CertificateName,
                        current.HttpsPort, current.UserPortalHttpsPort, current.VpnPortalHttpsPort, ct);

                    note += " Applied to the WebAdmin console, User Portal and VPN Portal "
                            + "(AdminSettings/WebAdminSettings/Certificate).";
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Sophos Firewall {Host}: WebAdmin certificate binding failed", cfg.Host);
                    // The import is left in place, so the message tells the operator the
                    // certificate is already on the appliance. Chain certificates are not uploaded
                    // on this path.
                    return Fail(
                        $"The certificate '{cfg.CertificateName}' WAS imported on {cfg.Host} and is " +
                        $"present on the appliance, but binding it to the WebAdmin console failed: {ex.Message} " +
                        "You can also select it by name under Certificates > Certificates.");
                }
            }

            // Upload each issuer as its own certificate: root/self-signed → the certificate/CA
            // store, intermediates → Local Certificate (unsigned).
            var chainNote = await UploadChainCertificatesAsync(client, cfg, material, ct);
            // An empty chainNote adds nothing, which keeps a stray space out of the note.
            if (chainNote.Length > 0) note += " " + chainNote;

            _logger.LogInformation(
                "Sophos Firewall import of '{Cert}' to {Host} succeeded", cfg.CertificateName, cfg.Host);
            return new ExecutorResult(true, null, note.Trim());
        }
        catch (SophosApiException ex)
        {
            // API rejections are logged as warnings and reported as rejected requests; every other
            // exception is logged as an error below.
            _logger.LogWarning(ex, "Sophos Firewall deployment to {Host} failed", cfg.Host);
            return Fail("Sophos Firewall API rejected the request: " + ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sophos Firewall deployment to {Host} failed", cfg.Host);
            return Fail("Sophos Firewall deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Uploads the issuing-CA certificates individually: self-signed roots go to the
    /// certificate/CA store, intermediates to the Local Certificate store, each sent
    /// <i>unsigned</i>. Best-effort — the appliance may already hold them, and a duplicate
    /// rejection is expected on re-run.
    /// </summary>
    private async System.Threading.Tasks.Task<string> UploadChainCertificatesAsync(
        SophosApiClient client,
        SophosFirewallDeploymentConfig cfg,
        CertMaterial material,
        System.Threading.CancellationToken ct)
    {
        List<X509Certificate2> chain;
        // A failure while assembling the chain is only logged at debug level and yields an empty
        // note, so the deployment still succeeds.
        try { chain = FortiGateFirewallExecutor.CollectChainAndRoot(material); }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sophos Firewall: could not assemble chain/root certificates to upload");
            return string.Empty;
        }
        if (chain.Count == 0) return string.Empty;

        var uploaded = new List<string>();
        var failed   = new List<string>();
        // Each certificate from the list is disposed in the finally block after its upload,
        // whatever the outcome, so this loop owns them.
        foreach (var cert in chain)
        {
            // Self-signed is decided by an ordinal comparison of the subject and issuer strings.
            var isRoot = cert.Subject == cert.Issuer;
            // Example: CertificateName "mail.example.com" sanitises to "mail-example-com", giving
            // "mail-example-com-ca-" plus the first eight thumbprint characters. The 40-character
            // cap applies before the suffix, so names reach at most 52 characters.
            var name   = SanitizeName(cfg.CertificateName) + "-ca-" + cert.Thumbprint[..8];
            try
            {
                if (isRoot)
                {
                    // Self-signed root → certificate/CA store.
                    var (okCa, conflictCa, errCa) = await client.UploadCaCertificateAsync(
                        name, cert.ExportCertificatePem(), ct);
                    // A conflict means an entry already exists, so it is counted as uploaded and
                    // re-runs do not report it as a failure.
                    if (okCa || conflictCa) uploaded.Add(cert.Subject + " (CA store)");
                    else failed.Add(cert.Subject + ": " + errCa);
                }
                else
                {
                    // Intermediate → Local Certificate store, unsigned.
                    var (ok, conflict, error) = await client.UploadCertificateAsync(
                        name, cert.ExportCertificatePem(), null, ct);
                    // A null key argument makes this an unsigned upload of the certificate alone.
                    if (ok || conflict) uploaded.Add(cert.Subject);
                    else failed.Add(cert.Subject + ": " + error);
                }
            }
            catch (SophosApiException ex) { failed.Add(cert.Subject + ": " + ex.Message); }
            catch (Exception ex)           { failed.Add(cert.Subject + ": " + ex.Message); }
            finally                        { cert.Dispose(); }
        }

        var note = "";
        if (uploaded.Count > 0) note += "Uploaded to the certificate/CA store: " + string.Join("; ", uploaded) + ".";
        // Example: one uploaded root and one failed intermediate give the uploaded sentence, a
        // space, then the failure sentence. With neither, the empty string is returned.
        if (failed.Count > 0)
            note += (note.Length > 0 ? " " : "") +
                    "Could not upload the following chain certificate(s) (import manually under " +
                    "Certificates if the appliance reports an incomplete chain): " + string.Join("; ", failed) + ".";
        return note;
    }

    private static string SanitizeName(string raw)
    {
        // Every character other than a letter, digit, hyphen or underscore becomes a hyphen, so
        // "Web Admin.1" becomes "Web-Admin-1".
        var clean = new string(raw.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '-').ToArray());
        return clean.Length <= 40 ? clean : clean[..40];
    }

    private static ExecutorResult Fail(string msg) => new(false, msg);
}
