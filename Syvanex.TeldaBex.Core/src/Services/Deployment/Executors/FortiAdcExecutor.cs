/*
 * Deploys a certificate and private key to an appliance through a client built from the target's
 * JSON config. ExecuteAsync checks its input, derives one object name from the template, logs in
 * once, and uploads the certificate unless an entry with that name and the same thumbprint is
 * already there. It then re-points each selected group member, and the management certificate if
 * asked, collecting successes and failures rather than stopping at the first error. Afterwards
 * UploadCaCertificatesAsync pushes chain certificates the CA store lacks. Any binding failure
 * makes the whole result a failure, while drift and CA-store outcomes only add notes to a
 * successful message.
 */
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Keeps no per-call state: everything a deployment needs lives in locals of ExecuteAsync, so the
/// only instance state is the readonly protector and logger.
/// </summary>
internal sealed class FortiAdcExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<FortiAdcExecutor> _logger;
    public DeploymentTargetType TargetType => DeploymentTargetType.FortiAdc;

    public FortiAdcExecutor(IDataProtectionProvider dp, ILogger<FortiAdcExecutor> logger)
    {
        // The purpose string isolates this protector's payloads, so changing it would leave values
        // protected under the old purpose unreadable.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        FortiAdcDeploymentConfig cfg;
        // A malformed config becomes a failed result here, before any connection to the appliance
        // is attempted.
        try { cfg = DeploymentConfigSerializer.Deserialize<FortiAdcDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        // The key is checked before the certificate, so material missing both reports the key
        // message.
        if (string.IsNullOrWhiteSpace(material.KeyPem))
            return Fail("No private key available — FortiADC deployment requires it, and it is only held for ACME/public certificates.");
        if (string.IsNullOrWhiteSpace(material.CertPem))
            return Fail("No leaf certificate available for this deployment target.");
        // For example, UpdateManagementCert false with zero selected groups stops here, before any
        // login or upload.
        if (!cfg.UpdateManagementCert && cfg.SelectedCertificateGroups.Count == 0)
            return Fail("Nothing to do: no certificate groups are selected and the management certificate is not being updated. Use 'Pull services' to choose what to rotate.");

        // Computed once and reused for the lookup, the upload, every binding and all messages, so
        // each of them refers to the same appliance object.
        var name = GenerateCertificateName(cfg, material);

        try
        {
            // The using declaration disposes the client on every exit from the try, including the
            // early return for a thumbprint mismatch.
            using var client = FortiAdcClient.FromConfig(cfg, _protector);
            await client.LoginAsync(ct);

            // Idempotency: if a certificate with this name already exists, only skip the upload once
            // we have confirmed it is the same certificate (by fingerprint). FortiADC cannot overwrite
            // a certificate that is bound to something, so silently reusing a differently-named-but-
            // same-vhost entry would leave the appliance serving the wrong certificate.
            var existing = (await client.ListCertificatesAsync(ct))
                .FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));

            // Upload the leaf's issuing chain and the leaf's own root to FortiADC's CA-certificate store
            // before the leaf. FortiADC does the chain build verification at cert upload time and
            // rejects the cert with "Issuer Not found" if the CA store doesn't include the issuing
            // intermediates — unlike the FortiGate path, the FortiADC virtual-server bind is
            // metadata-only and never re-checks the chain, so this is the only place where chains can
            // actually be installed usefully on FortiADC. Best-effort: if the POST fails (endpoint not
            // yet matched against a live appliance), the leaf upload below is still tried, and the
            // failure is reported back as a non-fatal note.
            var (caUploaded, caUploadFailures) = await UploadCaCertificatesAsync(client, cfg, material, ct);

            if (existing is null)
            {
                // Only reached when no entry has exactly this name (ordinal, case-sensitive), so
                // "Cert" and "cert" count as different names.
                await client.UploadCertificateAsync(name, material.CertPem, material.KeyPem, ct);
            }
            else if (!string.Equals(NormalizeFingerprint(existing.Fingerprint), material.Thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                // No bindings are attempted in this case. Matching ignores separators and case, so
                // an existing "ab:cd" matches a thumbprint "ABCD" and is reused instead.
                return Fail(
                    $"A different certificate is already stored on {cfg.Host} under the name '{name}' " +
                    $"(it has thumbprint {NormalizeFingerprint(existing.Fingerprint)}, the one being " +
                    $"deployed is {material.Thumbprint}). FortiADC cannot overwrite a certificate, so " +
                    $"either delete that one on the appliance or change the certificate-name template so " +
                    $"this deployment gets a distinct name.");
            }

            var applied = new List<string>();
            var failures = new List<string>();
            var drifted = new List<string>();

            // Apply to each selected certificate group member with member-specific retry. A failure on
            // one group must not abort the others (or the management cert).
            foreach (var sel in cfg.SelectedCertificateGroups)
            {
                try
                {
                    // Warn (but do not refuse) when a member no longer carries the certificate we recorded
                    // during setup — it may have been edited out-of-band, in which case this is a re-point.
                    if (!string.IsNullOrEmpty(sel.ExpectedCertificate))
                    {
                        // The member is found by MemberId. If it is absent, current is null,
                        // nothing is recorded as drift, and the binding below is still attempted.
                        var current = (await client.ListGroupMembersAsync(sel.GroupName, ct))
                            .FirstOrDefault(m => m.MemberId == sel.MemberId)?.LocalCert;
                        if (current is not null && !string.Equals(current, sel.ExpectedCertificate, StringComparison.Ordinal))
                        {
                            drifted.Add($"{sel.GroupName}/{sel.MemberId} (was '{sel.ExpectedCertificate}', found '{current}')");
                        }
                    }

                    // Runs whether or not drift was found, so a drifted member is re-pointed the
                    // same as any other.
                    await client.SetGroupMemberCertificateAsync(sel.GroupName, sel.MemberId, name, ct);
                    applied.Add($"certificate group '{sel.GroupName}' member {sel.MemberId}");
                }
                catch (Exception ex)
                {
                    failures.Add($"certificate group '{sel.GroupName}' member {sel.MemberId}: {ex.Message}");
                }
            }

            // Attempted even when every group binding failed, because it has its own try block.
            if (cfg.UpdateManagementCert)
            {
                try
                {
                    await client.SetManagementCertificateAsync(name, ct);
                    applied.Add("the management GUI certificate (system global / https-server-cert)");
                }
                catch (Exception ex)
                {
                    failures.Add($"the management GUI certificate: {ex.Message}");
                }
            }

            // The upload already happened, so the message says so. In this path drift notes and
            // CA-store results are not reported.
            if (failures.Count > 0)
            {
                _logger.LogWarning("FortiADC {Host}: certificate '{Cert}' uploaded but {Count} binding(s) failed: {Detail}",
                    cfg.Host, name, failures.Count, string.Join(" | ", failures));
                return Fail(
                    $"The certificate WAS uploaded to {cfg.Host} as '{name}' and is present on the " +
                    $"appliance, but {failures.Count} binding(s) failed: {string.Join(" | ", failures)}. " +
                    (applied.Count > 0 ? $"Applied successfully: {string.Join("; ", applied)}. " : "") +
                    "You can also select the certificate by name in the appliance GUI.");
            }

            _logger.LogInformation("FortiADC deployment of '{Cert}' to {Host} succeeded ({Applied})",
                name, cfg.Host, string.Join("; ", applied));

            // Whether existing was null tells a fresh upload from a reuse, since both reach this
            // point.
            var msg = (existing is null
                           ? $"Uploaded certificate '{name}' to {cfg.Host}"
                           : $"Certificate '{name}' was already present on {cfg.Host} with the same " +
                             "thumbprint, so it was reused rather than re-uploaded")
                       + $" and applied it to: {string.Join("; ", applied)}. "
                       + "The previous certificate was left on the appliance (FortiADC cannot overwrite " +
                         "one in place), so it remains available for rollback.";
            // Drift only annotates success: drifted members were still re-pointed and appear in
            // applied.
            if (drifted.Count > 0)
            {
                msg += $" Note — these group members carried a different certificate than when the " +
                       $"target was configured, and were re-pointed anyway: {string.Join(", ", drifted)}.";
            }
            if (caUploaded.Count > 0)
            {
                msg += $" Uploaded to the CA-certificate store: {string.Join(", ", caUploaded)}.";
            }
            // CA-store failures never make the deployment fail; they only add a note.
            if (caUploadFailures.Count > 0)
            {
                msg += $" Could not upload the following to the CA-certificate store " +
                       $"(unverified API — import manually under System → Manage Certificates → CA if " +
                       $"virtual servers report an incomplete chain): {string.Join("; ", caUploadFailures)}.";
            }
            // Success carries no error and puts the text in the third argument, the mirror image
            // of Fail.
            return new ExecutorResult(true, null, msg);
        }
        catch (FortiAdcApiException fex)
        {
            // Messages from the appliance API are passed through unchanged and logged as warnings.
            // Any other exception is prefixed and logged as an error.
            _logger.LogWarning(fex, "FortiADC deployment to {Host} failed", cfg.Host);
            return Fail(fex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "FortiADC deployment to {Host} failed", cfg.Host);
            return Fail("FortiADC deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Uploads the leaf's issuing chain (when present) and the leaf's own root to FortiADC's CA-certificate
    /// store. Existing entries (matched by fingerprint) are skipped to avoid "already exists" failures on
    /// re-deployment. Self-signed certificates upload just their own root in place of the chain.
    /// </summary>
    private static async Task<(List<string> uploaded, List<string> failed)> UploadCaCertificatesAsync(
        FortiAdcClient client, FortiAdcDeploymentConfig cfg, CertMaterial material, CancellationToken ct)
    {
        // Both lists are returned empty when nothing could be collected, so the caller adds no CA
        // note at all.
        var uploaded = new List<string>();
        var failed = new List<string>();

        List<X509Certificate2> toUpload;
        try
        {
            toUpload = FortiGateFirewallExecutor.CollectChainAndRoot(material);
        }
        catch
        {
            // Any exception while collecting the chain is swallowed and leaves no failure entry.
            return (uploaded, failed);
        }
        if (toUpload.Count == 0)
        {
            return (uploaded, failed);
        }

        IReadOnlyList<FortiAdcCaCertificate> existing;
        try
        {
            existing = await client.ListCaCertificatesAsync(ct);
        }
        catch
        {
            // If listing fails we still attempt the upload; FortiADC will reject duplicates on its own.
            existing = Array.Empty<FortiAdcCaCertificate>();
        }

        // Null or empty fingerprints normalise to "" and are filtered out, so they can never match
        // a certificate and suppress its upload.
        var existingFingerprints = existing
            .Select(c => NormalizeFingerprint(c.Fingerprint))
            .Where(f => f.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var index = 0;
        foreach (var cert in toUpload)
        {
            // The index advances before the skip check, so names follow list position: if the
            // first entry is already present, the second uploads as "teldabex-ca-2" when no alias
            // is set.
            index++;
            try
            {
                // The set was built case-insensitively from normalised fingerprints, so a
                // colon-separated lowercase entry still matches the uppercase hex thumbprint.
                if (existingFingerprints.Contains(cert.Thumbprint))
                {
                    continue;
                }

                // For example, an alias "prod web" gives "prod web-ca-1", which is sanitised to
                // "prod-web-ca-1".
                var name   = SanitizeCaName($"{cfg.IdentifierAlias ?? "teldabex"}-ca-{index}");
                var pem    = cert.ExportCertificatePem();
                await client.UploadCaCertificateAsync(name, pem, ct);
                uploaded.Add(name);
            }
            catch (Exception ex)
            {
                failed.Add($"CA cert #{index}: {ex.Message}");
            }
            finally
            {
                // The finally block also runs on continue, so every collected certificate is
                // disposed, including skipped ones.
                cert.Dispose();
            }
        }

        return (uploaded, failed);
    }

    /// <summary>
    /// FortiADC's CA-store name field accepts letters, digits, dash, period, underscore and is
    /// length-limited (35). Replaces anything else with a dash and truncates.
    /// </summary>
    private static string SanitizeCaName(string raw)
    {
        // Each disallowed character becomes a single dash, so "a!b" becomes "a-b". Unicode letters
        // and digits pass because char.IsLetterOrDigit accepts them.
        var cleaned = new string(raw.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '-').ToArray());
        // The length is checked after replacement, so a 40-character input keeps its first 35
        // characters.
        return cleaned.Length > 35 ? cleaned[..35] : cleaned;
    }

    /// <summary>Renders the configured certificate-name template, falling back to a safe default if the template is unset.</summary>
    internal static string GenerateCertificateName(FortiAdcDeploymentConfig cfg, CertMaterial material) =>
        CertificateIdentifierTemplate.Generate(
            template: cfg.IdentifierTemplate,
            alias:    cfg.IdentifierAlias,
            commonName: material.CommonName,
            notAfter: material.NotAfter,
            maxLength: 64,           // FortiADC CLI object-name limit
            fallback: "teldabex-cert");

    /// <summary>
    /// The keystore reports the fingerprint as e.g. "AA:BB:CC:..." while <see cref="CertMaterial.Thumbprint"/>
    /// is a plain hex string, so both are normalised before comparison.
    /// </summary>
    private static string NormalizeFingerprint(string? fingerprint) =>
        (fingerprint ?? string.Empty).Replace(":", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Every failure path, including partial success after upload, goes through here with a null
    /// third value.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
