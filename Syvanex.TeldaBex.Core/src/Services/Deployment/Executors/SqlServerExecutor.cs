using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Installs a certificate on a Windows machine running Microsoft SQL Server over
/// WinRM/PowerShell, updating the SuperSocketNetLib registry thumbprint and
/// restarting the SQL Server service so TLS encryption uses the new certificate.
///
/// <para>
/// The flow is bespoke: install the CA chain into the machine stores, import the PFX
/// into the configured store, grant the SQL Server service account read access to
/// the private key, write the registry thumbprint, optionally force encryption,
/// and restart. Those steps are SQL/Win32-specific.
/// </para>
///
/// <para>
/// Registry path pattern:
/// <c>HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL&lt;ver&gt;.&lt;InstanceId&gt;\MSSQLServer\SuperSocketNetLib</c>
/// where <c>&lt;InstanceId&gt;</c> is resolved at runtime from the instance-name map
/// <c>HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL</c>
/// (instance name → internal registry ID).
/// </para>
///
/// <para>
/// The thumbprint is written in the lowercase, space-free format that
/// Configuration Manager uses; no <c>ForceEncryption</c>
/// change is made unless the operator explicitly sets it in the config.
/// </para>
///
/// <para>
/// Contract:
/// ONLY the rendered script runs on the remote host. The script imports the PFX,
/// installs the chain into machine stores when one is supplied, grants the service account
/// read on the key, writes the thumbprint to the registry, optionally sets
/// ForceEncryption, restarts, optionally removes the previously deployed certificate,
/// and emits "OK:&lt;thumbprint&gt;" on success.
/// A failed remote call or missing sentinel produces a clear failure.
/// </para>
/// </summary>
internal sealed class SqlServerExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<SqlServerExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.SqlServer;

    public SqlServerExecutor(IDataProtectionProvider dp, ILogger<SqlServerExecutor> logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target,
        CertMaterial material,
        CancellationToken ct = default)
    {
        // ── Deserialize config ────────────────────────────────────────────────
        SqlServerDeploymentConfig cfg;
        try   { cfg = DeploymentConfigSerializer.Deserialize<SqlServerDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        // ── Decrypt WinRM password ────────────────────────────────────────────
        string password;
        try   { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // ── Base64-encode PFX and chain-plus-root PEM ─────────────────────────
        var pfxB64      = Convert.ToBase64String(material.PfxBytes);
        var chainPemB64 = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(ChainRootResolver.BuildChainPlusRootPem(material)));

        // ── Removal guard: only remove the OLD cert if it differs from the new one,
        //    and only when the operator enabled the removal flag. ──────────────
        var oldThumbprint = target.LastDeployedThumbprint ?? string.Empty;
        var removeOldCert = target.RemoveOldCertFromStore
                            && !string.IsNullOrEmpty(oldThumbprint)
                            && !string.Equals(oldThumbprint, material.Thumbprint, StringComparison.OrdinalIgnoreCase);

        _logger.LogDebug(
            "SQL Server target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            target.Id, target.RemoveOldCertFromStore, oldThumbprint.Length > 0 ? oldThumbprint : "(none)",
            material.Thumbprint, removeOldCert);

        // ── Render PowerShell script ──────────────────────────────────────────
        // The execution body is entirely fixed; only the inline escaped literals
        // below vary per config.
        //
        // Ordering details enforced by the body:
        //   1. PEM intermediate/root imported into Root or CA machine store via X509Store.
        //   2. PFX leaf imported as exportable via Import-PfxCertificate.
        //   3. The leaf's HasPrivateKey property is used to select the right entry.
        //   4. Service account resolved from Win32_Service; grant Read via Set-Acl.
        //   5. Private key found under ProgramData, both CNG Key Storage Provider
        //      ('crypto\Keys\') and legacy CryptoAPI / RSACryptoServiceProvider
        //      ('crypto\RSA\MachineKeys\') stores are checked.
        //   6. Registry SuperSocketNetLib\Certificate written (lowercase, no spaces).
        //   7. If ForceEncryption requested, ForceEncryption DWORD = 1 is written.
        //   8. Service restarted via Restart-Service $svcName -Force.
        //   9. "OK:<thumbprint>" emitted on full success.
        string escStoreName   = EscapePs(cfg.StoreName);
        string escStoreLoc    = EscapePs(cfg.StoreLocation);
        string escPfxPwd      = EscapePs(material.PfxPassword);
        string escInstance    = EscapePs(cfg.InstanceName);
        string boolForceEnc   = cfg.ForceEncryption ? "$true" : "$false";
        string escOldThumb    = EscapePs(oldThumbprint);
        string boolRemoveOld  = removeOldCert ? "$true" : "$false";

        // Env block — injected as literal assignments at the top of the script.
        var envBlock =
            $"$StoreName       = '{escStoreName}'\n" +
            $"$StoreLocation   = '{escStoreLoc}'\n" +
            $"$PfxB64          = '{pfxB64}'\n" +
            $"$ChainPemB64     = '{chainPemB64}'\n" +
            $"$PfxPwd          = '{escPfxPwd}'\n" +
            $"$InstanceName    = '{escInstance}'\n" +
            $"$ForceEncryption = {boolForceEnc}\n" +
            $"$OldThumbprint   = '{escOldThumb}'\n" +
            $"$RemoveOldCert   = {boolRemoveOld}";

        // Registry resolution block
        const string registryBlock = """

# Resolve the Windows service name: default instance uses 'MSSQLSERVER',
# named instances use 'MSSQL$<InstanceName>'.
if ($InstanceName -eq 'MSSQLSERVER') {
    $svcName = 'MSSQLSERVER'
} else {
    $svcName = 'MSSQL$' + $InstanceName
}
Write-Output "SQLSVC:$svcName"

# Resolve the internal instance registry ID (e.g. MSSQL16.MSSQLSERVER) from the
# instance-name map. This is the key segment SQL Server reads its network config from.
$instMapPath = 'HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL'
$instMap = Get-ItemProperty -Path $instMapPath -ErrorAction SilentlyContinue
if (-not $instMap -or -not $instMap.$InstanceName) {
    throw "SQL Server instance '$InstanceName' not found under $instMapPath. Installed instances: " +
          ((Get-Item $instMapPath -ErrorAction SilentlyContinue).Property -join ', ')
}
$instId = $instMap.$InstanceName
$regPath = "HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\$instId\MSSQLServer\SuperSocketNetLib"
if (-not (Test-Path $regPath)) { throw "Registry key not found: $regPath" }
Write-Output "SQLREG:$regPath"

# Grant the SQL Server service account read access to the new private key
# (required — a non-privileged service account otherwise fails to start after the switch).
Grant-TeldaBexKeyRead -Cert $leaf -ServiceName $svcName

# Write the thumbprint (lowercase, no spaces — the format Configuration Manager uses).
$regThumb = $thumb.ToLowerInvariant()
Set-ItemProperty -Path $regPath -Name 'Certificate' -Value $regThumb -Type String
Write-Output "SQLCERT:$regThumb"

if ($ForceEncryption) {
    Set-ItemProperty -Path $regPath -Name 'ForceEncryption' -Value 1 -Type DWord
    Write-Output "SQLFORCE:1"
}

# Restart the SQL Server service (-Force also restarts dependents, e.g. SQL Agent).
Restart-Service $svcName -Force
Write-Output "SQLRESTART:$svcName"

Write-Output "OK:$regThumb"

""";

        // Full script: env + body + registry + removal guard
        var script = envBlock + "\n" + """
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
        Write-Output "CA:${caStoreN}:$($caCert.Thumbprint)"
    }
}

# Import PFX (leaf + key) via Import-PfxCertificate so the private key is persisted
# into a machine-accessible CNG container (HTTP.SYS / AD FS read it later).
$pfxBytes = [Convert]::FromBase64String($PfxB64)
$pfxPath  = Join-Path $env:TEMP ("teldabex-" + [Guid]::NewGuid().ToString("N") + ".pfx")
[System.IO.File]::WriteAllBytes($pfxPath, $pfxBytes)
try {
    $storePath = "Cert:\$StoreLocation\$StoreName"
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
if (-not $leaf.HasPrivateKey) { throw "Imported certificate $thumb has no private key." }

function Grant-TeldaBexKeyRead {
    param(
        [Parameter(Mandatory)] $Cert,
        [Parameter(Mandatory)] [string] $ServiceName
    )

    $svc = Get-CimInstance Win32_Service -Filter "Name='$ServiceName'" -ErrorAction SilentlyContinue
    if (-not $svc) { Write-Output "KEYACL_SKIP:service_not_found:$ServiceName"; return }
    $account = $svc.StartName
    if (-not $account) { Write-Output "KEYACL_SKIP:no_account:$ServiceName"; return }

    # Built-in service accounts already have key access — nothing to grant.
    $builtin = @('localsystem','.\localsystem','nt authority\system',
                 'nt authority\localservice','nt authority\networkservice')
    if ($builtin -contains $account.Trim().ToLowerInvariant()) {
        Write-Output "KEYACL_SKIP:builtin:$account"; return
    }

    # Resolve the private key's unique container file name (CNG or CAPI, RSA or ECDSA).
    $uniqueName = $null
    $rsa = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($Cert)
    if ($rsa) {
        if ($rsa.PSObject.Properties['Key'] -and $rsa.Key) { $uniqueName = $rsa.Key.UniqueName }                              # RSACng
        elseif ($rsa.PSObject.Properties['CspKeyContainerInfo']) { $uniqueName = $rsa.CspKeyContainerInfo.UniqueKeyContainerName } # RSACryptoServiceProvider
    }
    if (-not $uniqueName) {
        $ec = [System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions]::GetECDsaPrivateKey($Cert)
        if ($ec -and $ec.PSObject.Properties['Key'] -and $ec.Key) { $uniqueName = $ec.Key.UniqueName }
    }
    if (-not $uniqueName) { Write-Output "KEYACL_WARN:no_unique_name"; return }

    # Locate the key file under the machine key stores.
    $dirs = @(
        (Join-Path $env:ProgramData 'Microsoft\Crypto\Keys'),
        (Join-Path $env:ProgramData 'Microsoft\Crypto\RSA\MachineKeys')
    )
    $keyFile = $null
    foreach ($d in $dirs) {
        $candidate = Join-Path $d $uniqueName
        if (Test-Path $candidate) { $keyFile = $candidate; break }
    }
    if (-not $keyFile) { Write-Output "KEYACL_WARN:key_file_not_found:$uniqueName"; return }

    try {
        $acl  = Get-Acl $keyFile
        $rule = New-Object System.Security.AccessControl.FileSystemAccessRule($account, 'Read', 'Allow')
        $acl.AddAccessRule($rule)
        Set-Acl -Path $keyFile -AclObject $acl
        Write-Output "KEYACL_GRANTED:${account}:$ServiceName"
    } catch {
        Write-Output "KEYACL_WARN:$($_.Exception.Message)"
    }
}

""" + registryBlock + """
if ($RemoveOldCert -and $OldThumbprint -and $OldThumbprint -ne $thumb) {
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

        // ── Execute over WinRM ────────────────────────────────────────────────
        try
        {
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, script, TimeSpan.FromSeconds(180), ct);

            if (!WinRmHelper.HasOkLine(output))
            {
                _logger.LogError(
                    "SQL Server deployment to {Host} did not return success sentinel. Output: {Output}",
                    cfg.Host, output.Trim());
                return Fail($"SQL Server deployment did not confirm success — no OK sentinel. Output: {output.Trim()}");
            }

            _logger.LogInformation("SQL Server deployment to {Host} succeeded: {Output}", cfg.Host, output.Trim());
            var forceNote = cfg.ForceEncryption ? " ForceEncryption enabled." : string.Empty;
            return new ExecutorResult(true, null,
                $"Deployed to SQL Server instance '{cfg.InstanceName}' on {cfg.Host}: " +
                $"certificate imported, private-key ACL granted, thumbprint set in SuperSocketNetLib, " +
                $"service restarted (CA chain installed).{forceNote}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SQL Server deployment to {Host} failed", cfg.Host);
            return Fail($"SQL Server deployment failed: {ex.Message}");
        }
    }

    private static ExecutorResult Fail(string msg) => new(false, msg, null);

    /// <summary>Escapes a string for safe embedding inside a PowerShell single-quoted literal.</summary>
    internal static string EscapePs(string s) => s
        .Replace("'", "''")
        .Replace("\u2018", "\u2018\u2018")
        .Replace("\u2019", "\u2019\u2019")
        .Replace("\u201A", "\u201A\u201A")
        .Replace("\u201B", "\u201B\u201B");
}
