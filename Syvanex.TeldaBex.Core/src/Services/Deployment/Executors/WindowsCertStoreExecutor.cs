/*
 * Deploys a certificate to a Windows host by building one PowerShell script and running it
 * remotely through WinRmHelper. ExecuteAsync reads the target's JSON config and decrypts the
 * stored WinRM password. It then writes each input as a PowerShell variable assignment ahead of a
 * fixed script body, which installs the chain, imports the PFX, can restart a service and can
 * delete the previously deployed certificate. Success is judged only by an OK: marker in the
 * output. Every failure, including any exception from the remote call, comes back as a failed
 * ExecutorResult instead of being thrown.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Imports the signed certificate into the local Windows certificate store on a remote
/// Windows host via WinRM (PowerShell over WSMan). <c>TargetType =</c>
/// <c>WindowsCertStore</c>. Optionally restarts a service afterwards.
/// </summary>
internal sealed class WindowsCertStoreExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<WindowsCertStoreExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.WindowsCertStore;

    public WindowsCertStoreExecutor(
        IDataProtectionProvider dp,
        ILogger<WindowsCertStoreExecutor> logger)
    {
        // The purpose string scopes the protector. EncryptedPassword can only be unprotected here
        // if it was protected under this same purpose, so changing the string makes stored
        // passwords unreadable.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        WindowsCertStoreDeploymentConfig cfg;
        try
        {
            cfg = DeploymentConfigSerializer.Deserialize<WindowsCertStoreDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex)
        {
            // A bad config ends the run before any remote connection is made, and the parser's
            // message is passed back to the caller.
            return Fail("Invalid config JSON: " + ex.Message);
        }

        string password;
        try
        {
            // Unprotect throws when the payload cannot be decrypted; this is reported as a failed
            // result instead of propagating.
            password = _protector.Unprotect(cfg.EncryptedPassword);
        }
        catch (Exception ex)
        {
            return Fail("Failed to decrypt WinRM password: " + ex.Message);
        }

        var pfxB64 = Convert.ToBase64String(material.PfxBytes);
        // The chain PEM is encoded as UTF-8 and then as Base64 so it fits inside a single-quoted
        // PowerShell literal. Base64 text has no quote characters, so unlike the other values it
        // needs no escaping. An empty PEM encodes to an empty string, which makes the script skip
        // its CA block.
        var chainB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ChainRootResolver.BuildChainPlusRootPem(material)));
        var oldThumb = target.LastDeployedThumbprint ?? string.Empty;
        // Removal is requested only when the target asks for it, a previous thumbprint is
        // recorded, and that thumbprint differs from the new one, ignoring case. Redeploying the
        // same certificate therefore never deletes it. The script repeats this check against the
        // thumbprint it actually imported.
        var removeOld = target.RemoveOldCertFromStore
            && !string.IsNullOrEmpty(oldThumb)
            && !string.Equals(oldThumb, material.Thumbprint, StringComparison.OrdinalIgnoreCase);
        _logger.LogDebug("WindowsCertStore target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            target.Id, target.RemoveOldCertFromStore, oldThumb.Length > 0 ? oldThumb : "(none)", material.Thumbprint, removeOld);

        // Each value becomes one assignment line. Strings pass through EscapePsLiteral so that a
        // quote in a store name or password cannot end the literal early. The two flags become
        // $true or $false; for example, removeOld true emits '$RemoveOldCert = $true'.
        var psPreamble = $"""
            $StoreName     = '{EscapePsLiteral(cfg.StoreName)}'
            $StoreLocation = '{EscapePsLiteral(cfg.StoreLocation)}'
            $PfxB64        = '{pfxB64}'
            $ChainPemB64   = '{chainB64}'
            $PfxPwd        = '{EscapePsLiteral(material.PfxPassword)}'
            $ServiceRestart = '{EscapePsLiteral(cfg.ServiceToRestart ?? string.Empty)}'
            $OldThumbprint = '{EscapePsLiteral(oldThumb)}'
            $RemoveOldCert = ${(removeOld ? "true" : "false")}
            $Exportable    = ${(cfg.ExportablePrivateKey ? "true" : "false")}
            """;

        // A plain const with no interpolation, so PowerShell's $ signs and braces pass through
        // untouched. MachineKeySet with PersistKeySet keeps the private key in the machine key
        // store after the session ends, and Exportable is added only when configured. Because
        // $ErrorActionPreference is 'Stop', a failure in the import or restart ends the script
        // before OK: is written. The old certificate is removed only after OK:, so a failed
        // removal leaves the import in place.
        const string psBody = """
            Set-StrictMode -Version Latest
            $ErrorActionPreference = 'Stop'

            $loc = [System.Security.Cryptography.X509Certificates.StoreLocation]::$StoreLocation

            # Install issuing CA chain into the machine trusted stores (Root for self-signed,
            # CA for intermediates) so the leaf chains to trust on the target.
            if ($ChainPemB64) {
                $chainPem = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($ChainPemB64))
                foreach ($m in [regex]::Matches($chainPem, '(?s)-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----')) {
                    $caCert = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new(
                        [System.Text.Encoding]::ASCII.GetBytes($m.Value))
                    $caStoreN = if ($caCert.Subject -eq $caCert.Issuer) { 'Root' } else { 'CA' }
                    $caStore  = [System.Security.Cryptography.X509Certificates.X509Store]::new(
                        $caStoreN, [System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine)
                    $caStore.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadWrite)
                    if (-not ($caStore.Certificates | Where-Object { $_.Thumbprint -eq $caCert.Thumbprint })) {
                        $caStore.Add($caCert)
                    }
                    $caStore.Close()
                    Write-Output "CA:${caStoreN}:$($caCert.Thumbprint)"
                }
            }

            $pfxBytes = [Convert]::FromBase64String($PfxB64)
            $flags    = [System.Security.Cryptography.X509Certificates.X509KeyStorageFlags]::MachineKeySet `
                      -bor [System.Security.Cryptography.X509Certificates.X509KeyStorageFlags]::PersistKeySet
            if ($Exportable) { $flags = $flags -bor [System.Security.Cryptography.X509Certificates.X509KeyStorageFlags]::Exportable }
            $cert     = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new($pfxBytes, $PfxPwd, $flags)
            $store    = [System.Security.Cryptography.X509Certificates.X509Store]::new($StoreName, $loc)
            $store.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadWrite)
            $store.Add($cert)
            $store.Close()
            if ($ServiceRestart) { Restart-Service -Name $ServiceRestart -Force }
            Write-Output "OK:$($cert.Thumbprint)"

            # Remove old certificate from store after successful import (best-effort, non-fatal).
            # The new cert is already imported — removal of the old one cannot break the service.
            if ($RemoveOldCert -and $OldThumbprint -and $OldThumbprint -ne $cert.Thumbprint) {
                try {
                    $oldPath = "Cert:\$StoreLocation\$StoreName\$OldThumbprint"
                    if (Test-Path $oldPath) {
                        Remove-Item $oldPath -Force -ErrorAction Stop
                        Write-Output "REMOVED_OLD:$OldThumbprint"
                    } else {
                        Write-Output "REMOVE_SKIP:not_found:$OldThumbprint"
                    }
                } catch {
                    Write-Output "REMOVE_WARN:$($_.Exception.Message)"
                }
            }
            """;

        // The newline keeps the last assignment and Set-StrictMode on separate lines, and the
        // variables are assigned before strict mode is switched on.
        var script = psPreamble + "\n" + psBody;

        try
        {
            // The run is given 120 seconds, and the cancellation token is passed through. Any
            // exception from the call is turned into a failed result by the catch below.
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host,
                cfg.WinRmPort,
                cfg.IgnoreCertErrors,
                cfg.Username,
                password,
                script,
                timeout: TimeSpan.FromSeconds(120),
                ct: ct);

            // Without the OK: marker, the run counts as failed even though the call returned
            // normally. The search ignores case, and the CA: lines printed earlier do not contain
            // the marker.
            if (!output.Contains("OK:", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(
                    "WindowsCertStore deployment to {Host} did not return success sentinel. Output: {Output}",
                    cfg.Host, output.Trim());
                return Fail(
                    "WindowsCertStore deployment did not confirm success — no OK sentinel. Output: " + output.Trim());
            }

            // The summary names the restarted service only when ServiceToRestart is non-blank.
            var msg = !string.IsNullOrWhiteSpace(cfg.ServiceToRestart)
                ? $"Imported to {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}; CA chain installed; restarted {cfg.ServiceToRestart}"
                : $"Imported to {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}; CA chain installed";

            _logger.LogInformation("WindowsCertStore deployment to {Host} succeeded", cfg.Host);
            // A successful result carries no error and the summary message, the reverse of what
            // Fail returns.
            return new ExecutorResult(true, null, msg);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WindowsCertStore deployment to {Host} failed", cfg.Host);
            return Fail("WindowsCertStore deployment failed: " + ex.Message);
        }
    }

    private static ExecutorResult Fail(string msg) => new(false, msg, null);

    /// <summary>
    /// In a single-quoted PowerShell string, a doubled quote stands for one literal quote and
    /// nothing else is expanded. So O'Brien becomes O''Brien, and $ signs stay literal.
    /// </summary>
    internal static string EscapePsLiteral(string s) => s.Replace("'", "''");
}
