/*
 * Deploys certificate material to an RDP listener by building one PowerShell script and running it
 * over WinRM. ExecuteAsync reads the target's JSON config and decrypts the WinRM password. It then
 * joins a variable block and three script stages: CA-chain install and PFX import, key-ACL grant
 * plus listener binding with read-back, and optional removal of the old certificate. Later stages
 * rely on variables set by earlier ones, notably $leaf and $thumb, so the order of the joined
 * parts is fixed. Success is decided only by finding the OK: sentinel in the returned output, and
 * the failures it catches are returned as an ExecutorResult rather than thrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to a Windows host running Remote Desktop Services, via WinRM:
/// installs the issuing CA chain, imports the PFX (private key included) to the configured
/// store, grants the RDP listener's account read access to the private key and sets the
/// certificate's thumbprint on the <c>RDP-Tcp</c> listener's <c>Win32_TSGeneralSetting</c>
/// instance under <c>root\cimv2\TerminalServices</c>, reading it back to confirm.
///
/// <para>Optionally forces the listener's security layer to TLS, and removes the previously
/// deployed certificate from the store when configured to.</para>
/// </summary>
internal sealed class RdSessionHostExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<RdSessionHostExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.RdSessionHost;

    public RdSessionHostExecutor(IDataProtectionProvider dp, ILogger<RdSessionHostExecutor> logger)
    {
        // The purpose string isolates this protector, so Unprotect below only succeeds for a
        // password that was protected under this same purpose, which the other executors here also
        // use.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    /// <summary>
    /// Returns a failed ExecutorResult, rather than throwing, in four cases: unreadable config, an
    /// undecryptable password, output without the success sentinel, or an exception from the WinRM
    /// call. The token is passed only to that call.
    /// </summary>
    public async System.Threading.Tasks.Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, System.Threading.CancellationToken ct = default)
    {
        RdSessionHostDeploymentConfig cfg;
        // Config errors end the run before the password is touched or any remote work starts.
        try { cfg = DeploymentConfigSerializer.Deserialize<RdSessionHostDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        string password;
        // The decrypted password goes straight into the WinRM call. A protector key mismatch or
        // damaged ciphertext surfaces as this failure.
        try   { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail("Failed to decrypt WinRM password: " + ex.Message); }

        // Null becomes empty, so the IsNullOrEmpty and Equals checks below and the var block get a
        // defined value.
        string oldThumb = target.LastDeployedThumbprint ?? string.Empty;
        // Removal is requested only when the target allows it, a previous thumbprint exists, and
        // that thumbprint differs from the new one ignoring case. For example, old "ab12…" against
        // new "AB12…" gives false, so redeploying the same certificate does not delete it. The
        // script repeats the comparison against the imported $thumb.
        bool removeOld  = target.RemoveOldCertFromStore
            && !string.IsNullOrEmpty(oldThumb)
            && !string.Equals(oldThumb, material.Thumbprint, StringComparison.OrdinalIgnoreCase);

        // The var block must come first because the scripts run under Set-StrictMode -Version
        // Latest, where reading an undefined variable throws. The scripts read $StoreLocation,
        // $StoreName, $ChainPemB64, $PfxB64, $PfxPwd, $RemoveOldCert and $OldThumbprint and expect
        // them to be defined. The appended line is plain text, so RequireTls = true yields the
        // PowerShell line $RequireTls = $true.
        string varBlock = RdsScriptParts.BuildVarBlock(
            cfg.StoreName, cfg.StoreLocation, material, oldThumb, removeOld, "", "")
            + $"\n$RequireTls = ${(cfg.RequireTls ? "true" : "false")}";

        // Installs the CA chain, imports the PFX and selects the leaf as $leaf / $thumb.
        const string importScript = @"
Set-StrictMode -Version Latest
$ErrorActionPreference = 'Stop'

$loc = [System.Security.Cryptography.X509Certificates.StoreLocation]::$StoreLocation

# Install the issuing CA chain into the machine trusted stores first, so the leaf
# chains to trust. Self-signed certs → Root; the rest → intermediate CA store.
if ($ChainPemB64) {
    $chainPem = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($ChainPemB64))
    $pattern  = '(?s)-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----'
    foreach ($m in [regex]::Matches($chainPem, $pattern)) {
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
        Write-Output ""CA:${caStoreN}:$($caCert.Thumbprint)""
    }
}

# Import PFX (leaf + key) via Import-PfxCertificate so the private key is persisted
# into a machine-accessible CNG container (HTTP.SYS / AD FS read it later).
$pfxBytes = [Convert]::FromBase64String($PfxB64)
$pfxPath  = Join-Path $env:TEMP (""teldabex-"" + [Guid]::NewGuid().ToString(""N"") + "".pfx"")
[System.IO.File]::WriteAllBytes($pfxPath, $pfxBytes)
try {
    $storePath = ""Cert:\$StoreLocation\$StoreName""
    if ($PfxPwd) {
        $securePwd = ConvertTo-SecureString -String $PfxPwd -AsPlainText -Force
    } else {
        $securePwd = New-Object System.Security.SecureString
    }
    $imported = Import-PfxCertificate -FilePath $pfxPath -CertStoreLocation $storePath -Password $securePwd -Exportable
} finally {
    Remove-Item $pfxPath -Force -ErrorAction SilentlyContinue
}

# The PFX may carry the chain too — select the leaf (the only entry with a private key)
# and take its SHA-1 thumbprint as a scalar. This is the store/netsh thumbprint format.
$leaf  = @($imported) | Where-Object { $_.HasPrivateKey } | Select-Object -First 1
if (-not $leaf) { $leaf = @($imported) | Select-Object -First 1 }
$thumb = [string]$leaf.Thumbprint
if (-not $leaf.HasPrivateKey) { throw ""Imported certificate $thumb has no private key."" }
";

        // Appended after the common import script has produced $thumb. Everything here is
        // about making the RDP listener actually use — and keep using — this certificate;
        // none of it is conditional on $RequireTls beyond SecurityLayer.
        const string bindAppend = @"
# ── Private-key read for the RDP listener ─────────────────────────────────────────
# TermService runs as NT AUTHORITY\NetworkService. Grant-TeldaBexKeyRead treats that as a
# built-in that ""already has access"" and skips it, so grant it here explicitly: a machine
# key's default ACL is SYSTEM + Administrators, and without read access the listener
# quietly reverts to a self-signed certificate.
$rdpAccount = 'NT AUTHORITY\NetworkService'
$uniqueName = $null
$rsaKey = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($leaf)
if ($rsaKey) {
    if ($rsaKey.PSObject.Properties['Key'] -and $rsaKey.Key) { $uniqueName = $rsaKey.Key.UniqueName }
    elseif ($rsaKey.PSObject.Properties['CspKeyContainerInfo']) { $uniqueName = $rsaKey.CspKeyContainerInfo.UniqueKeyContainerName }
}
if (-not $uniqueName) {
    $ecKey = [System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions]::GetECDsaPrivateKey($leaf)
    if ($ecKey -and $ecKey.PSObject.Properties['Key'] -and $ecKey.Key) { $uniqueName = $ecKey.Key.UniqueName }
}
if ($uniqueName) {
    $granted = $false
    foreach ($d in @((Join-Path $env:ProgramData 'Microsoft\Crypto\Keys'),
                     (Join-Path $env:ProgramData 'Microsoft\Crypto\RSA\MachineKeys'))) {
        $kf = Join-Path $d $uniqueName
        if (Test-Path $kf) {
            $acl  = Get-Acl $kf
            $rule = New-Object System.Security.AccessControl.FileSystemAccessRule($rdpAccount, 'Read', 'Allow')
            $acl.AddAccessRule($rule)
            Set-Acl -Path $kf -AclObject $acl
            Write-Output ""RDPKEYACL:granted:$rdpAccount""
            $granted = $true
            break
        }
    }
    if (-not $granted) { Write-Output ""RDPKEYACL:key_file_not_found:$uniqueName"" }
} else {
    Write-Output 'RDPKEYACL:no_unique_name'
}

# ── Point the RDP listener at the certificate ─────────────────────────────────────
# SSLCertificateSHA1Hash is the one writable property on Win32_TSGeneralSetting (verified
# on 2022); the class exposes no SetCertificate method, unlike the RD Gateway class.
$tsNs = 'root\cimv2\TerminalServices'
$ts   = Get-CimInstance -Namespace $tsNs -ClassName Win32_TSGeneralSetting `
            -Filter ""TerminalName='RDP-Tcp'"" -ErrorAction Stop
Write-Output ""RDPCERT_BEFORE:$($ts.SSLCertificateSHA1Hash)""

Set-CimInstance -InputObject $ts -Property @{ SSLCertificateSHA1Hash = $thumb } -ErrorAction Stop

# Read back rather than trusting the write.
$ts2 = Get-CimInstance -Namespace $tsNs -ClassName Win32_TSGeneralSetting `
           -Filter ""TerminalName='RDP-Tcp'"" -ErrorAction Stop
Write-Output ""RDPCERT_AFTER:$($ts2.SSLCertificateSHA1Hash)""
if (($ts2.SSLCertificateSHA1Hash -replace '[^0-9A-Fa-f]','').ToUpper() -ne $thumb.ToUpper()) {
    throw ""The RDP listener still reports certificate '$($ts2.SSLCertificateSHA1Hash)' after the write (expected $thumb).""
}

if ($RequireTls) {
    # SecurityLayer is read-only as a property; it has to go through the method.
    # Do NOT gate on ReturnValue: the method is declared UInt32 but Invoke-CimMethod
    # returned an empty ReturnValue here even though the change applied, so checking it
    # turned a working deployment into a failure. Read the value back instead — the same
    # rule as everywhere else in these executors.
    Invoke-CimMethod -InputObject $ts2 -MethodName 'SetSecurityLayer' `
        -Arguments @{ SecurityLayer = [uint32]2 } -ErrorAction Stop | Out-Null
    $ts3 = Get-CimInstance -Namespace $tsNs -ClassName Win32_TSGeneralSetting `
               -Filter ""TerminalName='RDP-Tcp'"" -ErrorAction Stop
    if ([int]$ts3.SecurityLayer -ne 2) {
        throw ""RDP security layer is still $($ts3.SecurityLayer) after SetSecurityLayer(2).""
    }
    Write-Output 'RDPTLS:required'
} else {
    Write-Output ""RDPTLS:unchanged:$($ts2.SecurityLayer)""
}

Write-Output ""OK:$thumb""
";

        // Removes the previously deployed certificate once the new one is bound.
        const string removeOldAppend = @"if ($RemoveOldCert -and $OldThumbprint -and $OldThumbprint -ne $thumb) {
    try {
        $oldPath = ""Cert:\$StoreLocation\$StoreName\$OldThumbprint""
        if (Test-Path $oldPath) {
            Remove-Item $oldPath -Force -ErrorAction Stop
            Write-Output ""REMOVED_OLD:$OldThumbprint""
        } else {
            Write-Output ""REMOVE_SKIP:not_found:$OldThumbprint""
        }
    } catch {
        Write-Output ""REMOVE_WARN:$($_.Exception.Message)""
    }
}";

        // The import stage defines $leaf and $thumb, and the bind stage uses both. Removal runs
        // last, so the old certificate leaves the store only after the listener has been switched
        // and read back. Removal errors are caught in the script and written as REMOVE_WARN lines,
        // so they do not fail the deployment.
        string script = varBlock + importScript + bindAppend + removeOldAppend;

        // Any exception thrown by WinRmHelper ends as the Fail result in the catch below rather
        // than propagating.
        try
        {
            // Long timeout: Import-PfxCertificate can be slow. 180s comfortably covers it.
            string output = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, script, TimeSpan.FromSeconds(180), ct);

            // The script writes OK:<thumb> as the last line of the bind stage, after the
            // thumbprint read-back and, when $RequireTls is set, the security-layer read-back.
            // With $ErrorActionPreference 'Stop', a throw before that point stops the script, so
            // no sentinel is written. The match ignores case.
            if (!output.Contains("OK:", StringComparison.OrdinalIgnoreCase))
            {
                // The full trimmed output is logged and echoed in the result, so the CA:,
                // RDPKEYACL:, RDPCERT_BEFORE/AFTER and RDPTLS lines show how far the script got.
                _logger.LogError("RD Session Host deployment to {Host} did not return the success sentinel. Output: {Output}", cfg.Host, output.Trim());
                return Fail("RD Session Host deployment did not confirm success — no OK sentinel. Output: " + output.Trim());
            }

            _logger.LogInformation("RD Session Host deployment to {Host} succeeded: {Output}", cfg.Host, output.Trim());
            // The TLS change is reported only when it was requested. The script itself throws
            // unless the read-back security layer is 2.
            string tlsNote = cfg.RequireTls ? " RDP now requires TLS (security layer 2)." : string.Empty;
            return new ExecutorResult(true, null,
                "Deployed the RDP-TLS certificate to " + cfg.Host
                + " (imported, private-key read granted to the RDP listener, thumbprint set on RDP-Tcp and read back)."
                + tlsNote);
        }
        catch (Exception ex)
        {
            // The log gets the exception object, while the result carries only its message.
            _logger.LogError(ex, "RD Session Host deployment to {Host} failed", cfg.Host);
            return Fail("RD Session Host deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Every failure uses the two-argument constructor with false as its first argument.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg);
}
