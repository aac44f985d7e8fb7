/*
 * Pushes a renewed certificate to a remote AD FS server by building one PowerShell script and
 * running it over WinRM with credentials decrypted through ASP.NET Core Data Protection.
 * ExecuteAsync reads the target's JSON config and decrypts the password. It embeds the PFX, the CA
 * chain and the removal decision as single-quoted script parameters. It then joins three script
 * pieces (prelude, diagnostics function, wrapped deploy body) in that fixed order and runs them
 * remotely. The result is judged from the script's text output, which must contain the OK
 * sentinel. Every error, local or remote, becomes a failed ExecutorResult instead of an exception
 * reaching the caller.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to AD FS. Two things must both succeed:
///  1. Every AD FS HTTP.SYS SSL binding is rebound — {name}:443, {name}:49443 (device
///     registration / certificate authentication), certauth.{name}:443, localhost:443.
///  2. The Service-Communications certificate is assigned and read back.
/// A partial AD FS deployment is reported as a failure, never as a success.
/// </summary>
internal sealed class AdfsExecutor : IDeploymentExecutor
{
    /// <summary>
    /// Built from a fixed purpose string in the constructor and used only to unprotect the stored
    /// WinRM password; it is never used to protect anything here.
    /// </summary>
    private readonly IDataProtector _protector;
    /// <summary>
    /// Receives the removal decision at debug level, the full remote output on success or missing
    /// sentinel, and the exception on failure; the decrypted password and PFX password are never
    /// passed to it.
    /// </summary>
    private readonly ILogger<AdfsExecutor> _logger;

    /// <summary>
    /// Ties this executor to targets whose type is Adfs.
    /// </summary>
    public DeploymentTargetType TargetType => DeploymentTargetType.Adfs;

    /// <summary>
    /// Both dependencies come from dependency injection; no remote work starts until ExecuteAsync
    /// runs.
    /// </summary>
    public AdfsExecutor(IDataProtectionProvider dp, ILogger<AdfsExecutor> logger)
    {
        // The purpose string must match the one used when the password was encrypted, because Data
        // Protection isolates payloads by purpose and Unprotect rejects a payload protected under
        // a different purpose.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        // Stored as given; the class keeps no other state, so one instance can serve several
        // deployments.
        _logger = logger;
    }

    /// <summary>
    /// Returns a result for every outcome instead of throwing: a bad config, a failed decrypt, a
    /// missing sentinel, a remote error or a cancellation all go through Fail. The cancellation
    /// token only reaches the WinRM call, so config parsing and script building always run to
    /// completion.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        // Declared outside the try so that later steps, including the final catch's log line, can
        // read the host and credentials.
        AdfsDeploymentConfig cfg;
        // Any deserialization exception stops the run before any remote contact, and its message
        // is carried into the failure text.
        try { cfg = DeploymentConfigSerializer.Deserialize<AdfsDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        // Held only in memory and passed straight to the WinRM call; it is never written into the
        // script text.
        string password;
        // Unprotect throws when the payload is tampered with, was made under a different purpose,
        // or its key is unavailable; each case becomes a failure here rather than an exception.
        try { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // Base64 keeps the PFX bytes free of quotes, so they go into the script literal without
        // escaping. Remotely they are written to a temp .pfx file, imported exportable with
        // Import-PfxCertificate, and the file is deleted in a finally block even when the import
        // fails. The leaf is the first imported entry that has a private key, or else the first
        // entry. The script throws if that entry has no key, so no later step ever runs against a
        // keyless certificate.
        var pfxB64   = Convert.ToBase64String(material.PfxBytes);
        // The resolved chain plus root is what the remote script installs before the leaf.
        // Self-signed entries (Subject equal to Issuer) go to LocalMachine Root and all others go
        // to LocalMachine CA. A certificate whose thumbprint is already in the target store is not
        // added again, and each one handled prints a CA:<store>:<thumbprint> line.
        var chainPem = ChainRootResolver.BuildChainPlusRootPem(material);
        // Encoded as UTF-8 and then Base64, so the PEM's line breaks and dashes survive inside a
        // single-quoted literal; the script reverses both steps before it matches each BEGIN/END
        // CERTIFICATE block.
        var chainB64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(chainPem));

        // The thumbprint recorded from the last successful deployment; a null value becomes an
        // empty string so both the comparison below and the script parameter stay well-defined.
        var oldThumb       = target.LastDeployedThumbprint ?? string.Empty;
        // Removal needs all three conditions: the flag is set, there is a previous thumbprint, and
        // it differs from the new one ignoring case. For example, old "ab12…" and new "AB12…"
        // count as the same certificate, so nothing is removed. Redeploying the same certificate
        // can therefore never delete the certificate it just bound.
        var removeOldCert  = target.RemoveOldCertFromStore
                             && !string.IsNullOrEmpty(oldThumb)
                             && !string.Equals(oldThumb, material.Thumbprint, StringComparison.OrdinalIgnoreCase);

        // SAFETY DIAGNOSTIC: always log the removal decision so a run where the
        // certificate is left behind in the store can be diagnosed from the log.
        _logger.LogDebug("ADFS target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            target.Id, target.RemoveOldCertFromStore,
            oldThumb.Length > 0 ? oldThumb : "(none)", material.Thumbprint, removeOldCert);

        // Script parameters. Every free-text value is embedded in a single-quoted literal.
        var header =
            $"$StoreName     = '{EscapeSingleQuotes(cfg.StoreName)}'\n" +
            $"$StoreLocation = '{EscapeSingleQuotes(cfg.StoreLocation)}'\n" +
            $"$PfxB64        = '{pfxB64}'\n" +
            $"$ChainPemB64   = '{chainB64}'\n" +
            $"$PfxPwd        = '{EscapeSingleQuotes(material.PfxPassword)}'\n" +
            $"$ProvidedAdfsName = '{EscapeSingleQuotes(cfg.AdfsName ?? string.Empty)}'\n" +
            $"$HttpsPort     = '{cfg.HttpsPort}'\n" +
            $"$OldThumbprint = '{EscapeSingleQuotes(oldThumb)}'\n" +
            $"$RemoveOldCert = ${(removeOldCert ? "true" : "false")}";

        // Installs the CA chain, imports the PFX, selects the leaf and defines the
        // helper that grants the service account read access to the private key.
        var prelude = header + @"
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

function Grant-TeldaBexKeyRead {
    param(
        [Parameter(Mandatory)] $Cert,
        [Parameter(Mandatory)] [string] $ServiceName
    )

    $svc = Get-CimInstance Win32_Service -Filter ""Name='$ServiceName'"" -ErrorAction SilentlyContinue
    if (-not $svc) { Write-Output ""KEYACL_SKIP:service_not_found:$ServiceName""; return }
    $account = $svc.StartName
    if (-not $account) { Write-Output ""KEYACL_SKIP:no_account:$ServiceName""; return }

    # Built-in service accounts already have key access — nothing to grant.
    $builtin = @('localsystem','.\localsystem','nt authority\system',
                 'nt authority\localservice','nt authority\networkservice')
    if ($builtin -contains $account.Trim().ToLowerInvariant()) {
        Write-Output ""KEYACL_SKIP:builtin:$account""; return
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
    if (-not $uniqueName) { Write-Output ""KEYACL_WARN:no_unique_name""; return }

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
    if (-not $keyFile) { Write-Output ""KEYACL_WARN:key_file_not_found:$uniqueName""; return }

    try {
        $acl  = Get-Acl $keyFile
        $rule = New-Object System.Security.AccessControl.FileSystemAccessRule($account, 'Read', 'Allow')
        $acl.AddAccessRule($rule)
        Set-Acl -Path $keyFile -AclObject $acl
        Write-Output ""KEYACL_GRANTED:${account}:$ServiceName""
    } catch {
        Write-Output ""KEYACL_WARN:$($_.Exception.Message)""
    }
}
";

        // Body of the deploy script. Replays every AD FS SSL binding onto the new
        // certificate.
        //
        // The supported cmdlet is used where it works, with a fallback to netsh — which
        // has no remoting dependency — for anything it does not cover. The fallback
        // rebinds EVERY AD FS binding and preserves each one's original ctl store and
        // client-certificate negotiation setting rather than assuming :443's values apply
        // to the others.
        var deployBody =
            @"
# Resolve the AD FS federation service name.
Import-Module ADFS -ErrorAction Stop
$adfsName = $ProvidedAdfsName
if (-not $adfsName) { $adfsName = (Get-AdfsProperties).HostName }
if (-not $adfsName) {
    throw ""Could not determine the AD FS federation service name; set it explicitly in the target config.""
}
$hostNamePort = ""${adfsName}:${HttpsPort}""
Write-Output ""ADFSNAME:$adfsName""

# Ensure the AD FS service account can read the new private key (gMSA / domain / local
# user) BEFORE rebinding — Set-AdfsSslCertificate needs the key readable to succeed.
Grant-TeldaBexKeyRead -Cert $leaf -ServiceName 'adfssrv'

# -----------------------------------------------------------------------------
# Rebind every AD FS SSL binding, not just :443.
#
# AD FS owns SEVERAL HTTP.SYS bindings, and rebinding only {name}:443 leaves the
# others on the OLD certificate: {name}:49443 (device registration / certificate
# authentication), certauth.{name}:443 on AD FS 2019, and localhost:443. Device
# registration then fails once the old cert expires while :443 looks healthy — the
# exact split-brain this used to produce.
#
# Preferred path is Set-AdfsSslCertificate, which is the supported cmdlet and updates
# the whole set (farm-wide on a WID/SQL farm node) with the right per-binding options.
# On any failure — or if it silently leaves a binding on the old hash — fall back to
# rebinding each binding by hand with netsh, preserving each one's own appid / CTL
# store / client-cert negotiation rather than assuming :443's flags apply to all.
#
# The gMSA case is CONFIRMED, not hypothetical. With adfssrv running as a gMSA on
# Server 2022, Set-AdfsSslCertificate fails because it performs its own PowerShell
# remoting call back to the farm node:
#
#   PS0317: ... Error information: PS0316: AD FS Server: 'localhost',
#   Error: 'Connecting to remote server localhost failed ... Access is denied.'
#
# The netsh path below has no such dependency and completed the deployment.
# -----------------------------------------------------------------------------

# The AD FS application GUID that owns the federation HTTP.SYS SSL bindings.
$adfsAppId = '{5d89a20c-beab-4389-9447-324788eb944a}'

function Get-TeldaBexAdfsBindings {
    # Returns one object per AD FS-owned SSL binding, carrying the options that must
    # survive a rebind. netsh output is localised on non-English hosts; that is a
    # pre-existing constraint of this executor (the appid GUID itself is not localised,
    # which is why it is the primary selector).
    $showAll = netsh http show sslcert | Out-String
    $result  = @()
    foreach ($block in ($showAll -split '(?=Hostname:port\s*:|IP:port\s*:)')) {
        $isAdfsApp = $block -match [regex]::Escape($adfsAppId)
        $isAdfsHost = ($block -match [regex]::Escape($adfsName)) -or ($block -match '(?m)^\s*Hostname:port\s*:\s*localhost:')
        if (-not ($isAdfsApp -or $isAdfsHost)) { continue }

        $key = $null
        if     ($block -match 'Hostname:port\s*:\s*(\S+)') { $key = ""hostnameport=$($Matches[1])"" }
        elseif ($block -match 'IP:port\s*:\s*(\S+)')       { $key = ""ipport=$($Matches[1])"" }
        if (-not $key) { continue }

        $bAppId = $adfsAppId
        if ($block -match 'Application ID\s*:\s*(\{[0-9a-fA-F-]+\})') { $bAppId = $Matches[1] }

        $bHash = ''
        if ($block -match 'Certificate Hash\s*:\s*([0-9a-fA-F]+)') { $bHash = $Matches[1] }

        # Preserve the CTL store (AdfsTrustedDevices on the device-registration
        # bindings) and the client-cert negotiation flag exactly as found.
        $bCtl = $null
        if ($block -match 'Ctl Store Name\s*:\s*(\S+)' -and $Matches[1] -notmatch '^\(null\)$') { $bCtl = $Matches[1] }
        $bNeg = 'disable'
        if ($block -match 'Negotiate Client Certificate\s*:\s*Enabled') { $bNeg = 'enable' }

        $result += [pscustomobject]@{
            Key = $key; AppId = $bAppId; Hash = $bHash; Ctl = $bCtl; Negotiate = $bNeg
        }
    }
    return $result
}

$before = Get-TeldaBexAdfsBindings
if (-not $before -or $before.Count -eq 0) {
    throw ""Could not find any AD FS SSL binding for '$adfsName' (appid $adfsAppId). Inspect with: netsh http show sslcert""
}
Write-Output (""BINDINGS:"" + (($before | ForEach-Object { $_.Key }) -join ','))

# 1) Preferred: the supported cmdlet.
$cmdletOk = $false
if (Get-Command Set-AdfsSslCertificate -ErrorAction SilentlyContinue) {
    try {
        Set-AdfsSslCertificate -Thumbprint $thumb -ErrorAction Stop
        $cmdletOk = $true
        Write-Output ""SSLBIND:Set-AdfsSslCertificate""
    }
    catch {
        # Expected under a gMSA service account. Not fatal — netsh below does the work.
        Write-Output (""SSLBIND-FALLBACK:Set-AdfsSslCertificate failed: "" + $_.Exception.Message)
    }
} else {
    Write-Output ""SSLBIND-FALLBACK:Set-AdfsSslCertificate not available on this AD FS version""
}

# 2) Verify. The cmdlet can report success and still leave a binding behind, so trust
#    the bindings themselves rather than the cmdlet's exit.
$stale = @(Get-TeldaBexAdfsBindings | Where-Object { $_.Hash -ne $thumb })
if ($cmdletOk -and $stale.Count -eq 0) {
    Write-Output ""REBOUND:all bindings updated by Set-AdfsSslCertificate""
}
else {
    if ($cmdletOk) {
        Write-Output (""SSLBIND-FALLBACK:cmdlet left "" + $stale.Count + "" binding(s) on the old hash"")
    }
    $reboundCount = 0
    foreach ($b in $stale) {
        netsh http delete sslcert $b.Key | Out-Null
        $args = @($b.Key, ""certhash=$thumb"", ""certstorename=$StoreName"", ""appid=$($b.AppId)"",
                  ""clientcertnegotiation=$($b.Negotiate)"")
        if ($b.Ctl) { $args += ""sslctlstorename=$($b.Ctl)"" }
        $add = netsh http add sslcert @args 2>&1 | Out-String

        if ($LASTEXITCODE -ne 0) {
            # Error 183 (""Cannot create a file when that file already exists"") means the
            # binding is present despite the delete above — either the delete did not
            # take, or something re-created it in between. A concurrent deployment to
            # the same host does exactly this: an automatic post-renewal run and a
            # manual run started 30ms apart, and the loser aborted the WHOLE deployment
            # even though the winner had already applied the very certificate we want.
            #
            # So re-read the binding instead of trusting the exit code: if it already
            # carries the target thumbprint the desired state is satisfied and there is
            # nothing to fail about. Anything else is a genuine error.
            $after = @(Get-TeldaBexAdfsBindings | Where-Object { $_.Key -eq $b.Key })
            if ($after.Count -gt 0 -and $after[0].Hash -eq $thumb) {
                Write-Output (""ALREADY-BOUND:"" + $b.Key)
                $reboundCount++
                continue
            }
            throw ""netsh add sslcert for $($b.Key) failed: $add""
        }

        Write-Output (""REBOUND:"" + $b.Key)
        $reboundCount++
    }
    $stillStale = @(Get-TeldaBexAdfsBindings | Where-Object { $_.Hash -ne $thumb })
    if ($stillStale.Count -gt 0) {
        throw (""These AD FS SSL bindings still carry the old certificate after rebinding: "" +
               (($stillStale | ForEach-Object { $_.Key }) -join ', '))
    }
}

# ── Service-Communications certificate ───────────────────────────────────────
# Set it, then READ IT BACK. Set-AdfsCertificate reports failures as NON-TERMINATING
# errors, so without -ErrorAction Stop the script sailed past a failed assignment and
# still printed OK: — the deployment showed ""success"" while Get-AdfsCertificate still
# returned the previous thumbprint. Observed on a live AD FS server.
#
# Common real causes, all of which this now surfaces instead of hiding:
#   • the AD FS service account cannot read the new private key
#   • run against a SECONDARY node of a WID farm (only the primary accepts config writes)
#   • the certificate is not present in LocalMachine\My on this node
$scError = $null
try {
    Set-AdfsCertificate -CertificateType Service-Communications -Thumbprint $thumb -ErrorAction Stop
}
catch {
    $scError = $_.Exception.Message
}

# Verify against what AD FS actually holds, not against the cmdlet's silence.
$scNow = $null
try {
    $scNow = (Get-AdfsCertificate -CertificateType Service-Communications |
              Where-Object { $_.IsPrimary } |
              Select-Object -First 1).Thumbprint
} catch { }

if ($scNow -and ($scNow -replace '\s','') -ieq ($thumb -replace '\s','')) {
    Write-Output ""SVCCOMM:updated""
}
else {
    $detail = if ($scError) { $scError } else { ""the cmdlet reported no error"" }
    throw (""Service-Communications certificate was NOT updated: AD FS still reports "" +
           ""'$scNow' instead of '$thumb' ($detail). The SSL bindings were updated. "" +
           ""Check that the AD FS service account can read the new certificate's private "" +
           ""key, and that this is the PRIMARY node of the farm — only the primary "" +
           ""accepts configuration changes."")
}

Restart-Service adfssrv -Force

Write-Output ""OK:$thumb""
";

        // The deploy body and the optional removal of the old certificate share one try block.
        // Removal runs only after the body has printed OK:, and all its errors become REMOVE_WARN
        // lines, so a failed cleanup never fails a deployment that already succeeded. The removal
        // check compares against $thumb, the thumbprint actually imported. The catch prints
        // DIAG:failed, runs the diagnostics function and rethrows, so the script ends in error
        // without printing OK:. Every throw in the body therefore gets read-only diagnostics added
        // to the output.
        var deployBodyWrapped =
            "try {\n" + deployBody +
            "if ($RemoveOldCert -and $OldThumbprint -and $OldThumbprint -ne $thumb) {\n" +
            "    try {\n" +
            "        $oldPath = \"Cert:\\$StoreLocation\\$StoreName\\$OldThumbprint\"\n" +
            "        if (Test-Path $oldPath) {\n" +
            "            Remove-Item $oldPath -Force -ErrorAction Stop\n" +
            "            Write-Output \"REMOVED_OLD:$OldThumbprint\"\n" +
            "        } else {\n" +
            "            Write-Output \"REMOVE_SKIP:not_found:$OldThumbprint\"\n" +
            "        }\n" +
            "    } catch {\n" +
            "        Write-Output \"REMOVE_WARN:$($_.Exception.Message)\"\n" +
            "    }\n" +
            "}\n" +
            "}\n" +
            "catch {\n" +
            "    Write-Output \"DIAG:failed: $($_.Exception.Message)\"\n" +
            "    Write-TeldaBexAdfsDiagnostics -Thumbprint $thumb\n" +
            "    throw\n" +
            "}\n";

        // ── AD FS diagnostics ────────────────────────────────────────────────────
        // Emitted when the deployment fails. These are all read-only snapshots;
        // nothing here changes state.
        var diagnostics = @"function Write-TeldaBexAdfsDiagnostics {
    param([string]$Thumbprint)
    try {
        foreach ($svcName in @('adfssrv','appproxysvc')) {
            $s = Get-CimInstance Win32_Service -Filter ""Name='$svcName'"" -ErrorAction SilentlyContinue
            if ($s) { Write-Output (""DIAG:service:"" + $svcName + ""="" + $s.State + "" account="" + $s.StartName) }
        }

        # Farm role: configuration writes are only accepted on the primary.
        try {
            Import-Module ADFS -ErrorAction Stop
            $sync = Get-AdfsSyncProperties -ErrorAction Stop
            Write-Output (""DIAG:farmRole:"" + $sync.Role +
                          $(if ($sync.PrimaryComputerName) { "" primary="" + $sync.PrimaryComputerName } else { """" }))
        } catch { }

        # Proxy trust: when this cannot be read, appproxysvc will not start at all.
        try {
            Import-Module WebApplicationProxy -ErrorAction Stop
            $cfg = Get-WebApplicationProxyConfiguration -ErrorAction Stop
            Write-Output (""DIAG:proxyTrust:ok connectedTo="" + ($cfg.ConnectedServersName -join ','))
        } catch {
            if ($_.Exception.Message -match 'configuration storage|0x80075213') {
                Write-Output (""DIAG:proxyTrust:BROKEN "" + (($_.Exception.Message -split ""`n"")[0]).Trim())
            }
        }

        # Is the certificate actually usable by the service?
        if ($Thumbprint) {
            $c = Get-Item (""Cert:\LocalMachine\My\"" + $Thumbprint) -ErrorAction SilentlyContinue
            if ($c) { Write-Output (""DIAG:cert:present hasPrivateKey="" + $c.HasPrivateKey + "" notAfter="" + $c.NotAfter.ToString('yyyy-MM-dd')) }
            else    { Write-Output ""DIAG:cert:MISSING from LocalMachine\My"" }
        }

        foreach ($log in @('AD FS/Admin','Microsoft-Windows-WebApplicationProxy/Admin')) {
            try {
                $e = Get-WinEvent -LogName $log -MaxEvents 40 -ErrorAction Stop |
                     Where-Object { $_.LevelDisplayName -eq 'Error' -and $_.TimeCreated -gt (Get-Date).AddMinutes(-10) } |
                     Select-Object -First 2
                foreach ($x in $e) {
                    Write-Output (""DIAG:event:"" + $log + "": "" + (($x.Message -split ""`n"")[0]).Trim())
                }
            } catch { }
        }
    } catch { }
}
";

        // The order matters because PowerShell functions must be defined before they run. The
        // prelude sets the parameters, strict mode and Stop error handling, imports the
        // certificate into $leaf and $thumb, and defines the key-read grant. The diagnostics
        // function comes next, so the wrapper's catch can call it. The body comes last and uses
        // $leaf, $thumb, $StoreName and the grant function from the prelude.
        var fullScript = prelude + diagnostics + deployBodyWrapped;

        // The body first grants adfssrv's account read access to the private key file. Built-in
        // accounts are skipped, and every other outcome prints a KEYACL_ line instead of throwing.
        // It then collects the AD FS HTTP.SYS bindings from netsh, selecting them by the AD FS
        // appid, the federation name or localhost. It throws when it finds none. It tries
        // Set-AdfsSslCertificate, then rebinds any binding whose hash still differs via netsh,
        // keeping that binding's own appid, CTL store and negotiation flag. It throws if any
        // binding stays stale.
        try
        {
            // Runs the whole script as one remote invocation capped at 180 seconds, honoring the
            // target's port and certificate-validation setting. The returned text is the script's
            // standard output, which carries the marker lines used below.
            var stdout = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, fullScript, TimeSpan.FromSeconds(180), ct);

            // OK: is printed only after the bindings are verified, the Service-Communications
            // certificate reads back equal (whitespace removed, case ignored), and adfssrv has
            // restarted. Each failure path throws before it, so a line that starts with it stands
            // in for success.
            if (!WinRmHelper.HasOkLine(stdout))
            {
                // The full output is logged so that the CA, KEYACL, BINDINGS, SSLBIND and DIAG
                // lines show how far the script got.
                _logger.LogError("ADFS deployment to {Host} did not return success sentinel. Output: {Output}", cfg.Host, stdout.Trim());
                // The trimmed remote output is also put into the error message, so the caller sees
                // the same markers without reading the log.
                return Fail($"ADFS deployment did not confirm success — no OK sentinel. Output: {stdout.Trim()}");
            }

            // The log keeps the detailed markers, such as ALREADY-BOUND, SVCCOMM:updated and
            // REMOVED_OLD or REMOVE_WARN, that the fixed result message below leaves out.
            _logger.LogInformation("ADFS deployment to {Host} succeeded: {Output}", cfg.Host, stdout.Trim());
            // The output message is fixed text and does not echo the remote output. It describes
            // only the steps that the presence of OK: implies, and it says nothing about whether
            // the old certificate was removed.
            return new ExecutorResult(Succeeded: true, ErrorMessage: null,
                Notes: $"Deployed to AD FS on {cfg.Host}: all AD FS SSL bindings rebound and verified, Service-Communications certificate updated and read back, adfssrv restarted (CA chain installed).");
        }
        catch (Exception ex)
        {
            // Catches everything, including cancellation from the token, so a cancelled run is
            // reported as a failed deployment.
            _logger.LogError(ex, "ADFS deployment to {Host} failed", cfg.Host);
            // The exception is turned into the failure text by the shared helper, which receives
            // the "AD FS" label and the target host.
            return Fail(WindowsCertImportScript.DescribeAdfsFailure("AD FS", cfg.Host, ex));
        }
    }

    /// <summary>
    /// Every failure carries a message and no output text, which keeps the two result fields
    /// mutually exclusive across all the return paths above.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(Succeeded: false, ErrorMessage: msg, Notes: null);

    /// <summary>Escapes single quotes for embedding a value inside a single-quoted PowerShell string literal.</summary>
    internal static string EscapeSingleQuotes(string s) => s.Replace("'", "''");
}
