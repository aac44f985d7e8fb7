/*
 * Deploys a renewed certificate to a Web Application Proxy by building one PowerShell script and
 * running it over WinRM. ExecuteAsync reads the target's JSON config and decrypts the WinRM
 * password. It then embeds the PFX, the CA chain, the store names and the old-thumbprint decision
 * as single-quoted script variables. The script fragments run in a fixed order: the chain install
 * and PFX import set $leaf and $thumb, the helper functions are defined, and then the proxy
 * rebind, key grant, restart and optional removal run inside one try whose catch emits
 * diagnostics. Success is judged only by the OK: sentinel in the returned output, and every
 * failure becomes a failed ExecutorResult instead of an exception.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys a certificate to an AD FS Web Application Proxy via WinRM. The remote script installs
/// the CA chain into the machine trusted stores, imports the PFX into the configured store, points
/// the WebApplicationProxy configuration at the new certificate and repairs the AD FS-owned
/// <c>netsh http</c> SSL bindings.
/// </summary>
/// <remarks>
/// <c>Set-WebApplicationProxySslCertificate</c> rebinds with the new cert hash but drops
/// <c>sslctlstorename=AdfsTrustedDevices</c> and <c>clientcertnegotiation=enable</c>, without which
/// <c>appproxysvc</c> refuses to start. Every binding that names the AD FS application id
/// (<c>{5d89a20c-beab-4389-9447-324788eb944a}</c>) is therefore deleted and re-added with those
/// options restored. The proxy service account is then granted read on the private key, the
/// service is restarted and, if requested, the previously deployed certificate is removed.
/// </remarks>
internal sealed class AdfsWebProxyExecutor(
    IDataProtectionProvider dp,
    ILogger<AdfsWebProxyExecutor> logger) : IDeploymentExecutor
{
    /// <summary>
    /// The purpose string isolates these ciphertexts: a password protected under a different
    /// purpose cannot be unprotected here, so it must match the purpose used when the WinRM
    /// password was stored.
    /// </summary>
    private readonly IDataProtector _protector =
        dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
    private readonly ILogger<AdfsWebProxyExecutor> _logger = logger;

    /// <summary>
    /// Marks this executor as the one for AdfsWebProxy targets.
    /// </summary>
    public DeploymentTargetType TargetType => DeploymentTargetType.AdfsWebProxy;

    /// <summary>
    /// Config, decryption and remote failures are each turned into a failed result with a message
    /// rather than thrown, and only the sentinel path yields success.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        // cfg.StoreLocation must name a StoreLocation enum member such as LocalMachine, since the
        // import script casts it with [StoreLocation]::$StoreLocation and also builds Cert:\ paths
        // from it.
        AdfsWebProxyDeploymentConfig cfg;
        // Bad JSON stops the deployment here, before any password decryption or remote call.
        try { cfg = DeploymentConfigSerializer.Deserialize<AdfsWebProxyDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        string password;
        // Unprotect throws when the ciphertext was made under another key ring or purpose or was
        // altered; that is reported as a failure rather than propagated.
        try { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // Base64 output uses only letters, digits, '+', '/' and '=', so it can sit inside a
        // single-quoted PowerShell literal unescaped, unlike the store names and password, which
        // go through EscapeSingleQuotes (it's becomes it''s).
        var pfxB64 = Convert.ToBase64String(material.PfxBytes);
        // Chain+Root PEM, base64 wrapped: CA certs (incl. self-signed roots) are imported into
        // the machine trusted stores BEFORE the PFX, so the leaf chains and the private key persists.
        var chainB64 = Convert.ToBase64String(
            System.Text.Encoding.UTF8.GetBytes(ChainRootResolver.BuildChainPlusRootPem(material)));

        // Remove-old-after-rebind: the previously deployed cert (if any). Removed in the remote
        // script only AFTER the new cert is imported and rebound, so there is no window where
        // the proxy has nothing valid. Skipped when there is no prior thumbprint, or when it
        // would remove the cert we just deployed (same thumbprint redeployed — nothing to prune).
        var oldThumbprint = target.LastDeployedThumbprint ?? string.Empty;
        // Example: with the flag set, a last deployed "AB12…" and a new "ab12…" compare equal
        // ignoring case, so removeOld is false and the just-imported cert is left alone. The
        // script receives this as $true or $false and repeats the check against the thumbprint it
        // actually imported.
        var removeOld = target.RemoveOldCertFromStore
            && oldThumbprint.Length > 0
            && !string.Equals(oldThumbprint, material.Thumbprint, StringComparison.OrdinalIgnoreCase);
        // Logs "(none)" instead of an empty string so that a missing prior thumbprint is visible
        // in the debug line.
        _logger.LogDebug(
            "ADFS Web Proxy target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            target.Id, target.RemoveOldCertFromStore,
            oldThumbprint.Length > 0 ? oldThumbprint : "(none)", material.Thumbprint, removeOld);

        // After Import-PfxCertificate the leaf IS the imported store cert — its Thumbprint is the
        // SHA-1 the service repair steps need.
        var inputs =
            $"$StoreName     = '{EscapeSingleQuotes(cfg.StoreName)}'\n" +
            $"$StoreLocation = '{EscapeSingleQuotes(cfg.StoreLocation)}'\n" +
            $"$PfxB64        = '{pfxB64}'\n" +
            $"$ChainPemB64   = '{chainB64}'\n" +
            $"$PfxPwd        = '{EscapeSingleQuotes(material.PfxPassword)}'\n" +
            $"$OldThumbprint = '{EscapeSingleQuotes(oldThumbprint)}'\n" +
            $"$RemoveOldCert = ${(removeOld ? "true" : "false")}";

        // Relies on $thumb, $leaf and $StoreName from the inputs and import fragments, so it must
        // come after them. The netsh output is split with a lookahead on each "Hostname:port" or
        // "IP:port" header, so every block keeps its header; a block headed "Hostname:port :
        // host:443" yields bindingKey "hostnameport=host:443". Blocks not mentioning the AD FS app
        // id are skipped, and the block's own Application ID is reused when present. Each binding
        // is deleted and then re-added. A failing add, or zero rebound bindings, throws, which
        // skips the restart and the OK: line.
        const string WapScript =
            "\n# The AD FS application GUID that owns the federation HTTP.SYS SSL binding(s) on a WAP.\n" +
            "$adfsAppId = '{5d89a20c-beab-4389-9447-324788eb944a}'\n\n" +

            "# 1) Point the Web Application Proxy config at the new SSL certificate.\n" +
            "Import-Module WebApplicationProxy -ErrorAction Stop\n" +
            "Set-WebApplicationProxySslCertificate -Thumbprint $thumb\n\n" +

            "# 2) Repair the HTTP.SYS SSL binding(s) the WAP uses. Set-WebApplicationProxySslCertificate\n" +
            "#    rebinds with the new cert hash but drops sslctlstorename=AdfsTrustedDevices and\n" +
            "#    clientcertnegotiation=enable — without them appproxysvc refuses to start\n" +
            "#    (StartServiceFailed). Rebind every AD FS-owned binding with those options restored.\n" +
            "$showAll = netsh http show sslcert | Out-String\n" +
            "$rebound = 0\n" +
            "foreach ($block in ($showAll -split '(?=Hostname:port\\s*:|IP:port\\s*:)')) {\n" +
            "    if ($block -notmatch [regex]::Escape($adfsAppId)) { continue }\n\n" +
            "    $bindingKey = $null\n" +
            "    if     ($block -match 'Hostname:port\\s*:\\s*(\\S+)') { $bindingKey = \"hostnameport=$($Matches[1])\" }\n" +
            "    elseif ($block -match 'IP:port\\s*:\\s*(\\S+)')       { $bindingKey = \"ipport=$($Matches[1])\" }\n" +
            "    if (-not $bindingKey) { continue }\n\n" +
            "    $blockAppId = $adfsAppId\n" +
            "    if ($block -match 'Application ID\\s*:\\s*(\\{[0-9a-fA-F-]+\\})') { $blockAppId = $Matches[1] }\n\n" +
            "    netsh http delete sslcert $bindingKey | Out-Null\n" +
            "    $add = netsh http add sslcert $bindingKey certhash=$thumb appid=\"$blockAppId\" certstorename=$StoreName sslctlstorename=AdfsTrustedDevices clientcertnegotiation=enable 2>&1 | Out-String\n" +
            "    if ($LASTEXITCODE -ne 0) { throw \"netsh add sslcert for $bindingKey failed: $add\" }\n" +
            "    Write-Output \"REBOUND:$bindingKey\"\n" +
            "    $rebound++\n" +
            "}\n" +
            "if ($rebound -eq 0) {\n" +
            "    throw \"No AD FS SSL bindings (appid $adfsAppId) found to rebind. Inspect with: netsh http show sslcert\"\n" +
            "}\n\n" +

            // Grant read on the new cert's private key to the proxy service account
            // so it can load the cert (gMSA / domain account / local user alike).
            "# 3) Ensure the proxy service account can read the new private key (gMSA / domain / local user).\n" +
            "Grant-TeldaBexKeyRead -Cert $leaf -ServiceName 'appproxysvc'\n\n" +

            // A restart failure is reported separately from the certificate step, with detail
            // appended from the WAP admin event log.
            "# 4) Restart the proxy service so the new cert + bindings take effect.\n" +
            "#\n" +
            "# A restart failure here is reported SEPARATELY from the certificate work, because by\n" +
            "# this point the certificate is fully applied: the WAP configuration has been pointed at\n" +
            "# it and every AD FS-owned binding has been rebound and confirmed above. Reporting a\n" +
            "# bare \"Restart-Service failed\" made a successful certificate deployment look like it\n" +
            "# had done nothing, when the actual cause was unrelated to certificates — observed on a\n" +
            "# proxy whose trust with the federation service was stale, where appproxysvc could not\n" +
            "# start at all (0x80075213, \"could not connect to the AD FS configuration storage\")\n" +
            "# and had been failing long before the deployment ran.\n" +
            "try {\n" +
            "    Restart-Service appproxysvc -Force -ErrorAction Stop\n" +
            "    Write-Output \"SVCRESTART:ok\"\n" +
            "}\n" +
            "catch {\n" +
            "    $detail = $_.Exception.Message\n" +
            "    $evt = ''\n" +
            "    try {\n" +
            "        $e = Get-WinEvent -LogName 'Microsoft-Windows-WebApplicationProxy/Admin' -MaxEvents 5 -ErrorAction Stop |\n" +
            "             Where-Object { $_.LevelDisplayName -eq 'Error' } | Select-Object -First 1\n" +
            "        if ($e) { $evt = ' Last proxy error: ' + (($e.Message -split \"`n\")[0]).Trim() }\n" +
            "    } catch { }\n" +
            "    throw (\"The certificate was installed and every Web Application Proxy SSL binding was \" +\n" +
            "           \"rebound to it successfully, but the Web Application Proxy service could not be \" +\n" +
            "           \"restarted, so the new certificate is not yet in service. This is usually a proxy \" +\n" +
            "           \"trust problem rather than a certificate problem - re-establish the proxy trust \" +\n" +
            "           \"with Install-WebApplicationProxy and start appproxysvc. Restart error: \" +\n" +
            "           $detail + $evt)\n" +
            "}\n\n" +

            "Write-Output \"OK:$thumb\"\n";

        // The WAP script runs inside a try block: a REMOVAL failure only emits a warning and
        // never fails the deployment, while any other failure emits AD FS diagnostics and rethrows.
        const string RemoveAndReport =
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

        // The try opened here is closed by the "}" and catch at the end of RemoveAndReport, so the
        // two fragments only parse when concatenated in this order. OK: is written before removal
        // runs, so a removal failure only adds REMOVE_WARN and cannot cancel success; REMOVE_SKIP
        // marks an old thumbprint that is no longer in the store. Any throw from the rebind, key
        // grant or restart lands in the catch, which prints DIAG lines and rethrows. A restart
        // failure's message says the certificate was applied and appends the first line of the
        // latest error among the five newest proxy admin events, when readable.
        var withCatch = "try {\n" + WapScript + RemoveAndReport;

        // Installs the CA chain, imports the PFX and resolves the leaf and its thumbprint.
        const string ImportScript =
            "Set-StrictMode -Version Latest\n" +
            "$ErrorActionPreference = 'Stop'\n\n" +
            "$loc = [System.Security.Cryptography.X509Certificates.StoreLocation]::$StoreLocation\n\n" +
            "# Install the issuing CA chain into the machine trusted stores first, so the leaf\n" +
            "# chains to trust. Self-signed certs → Root; the rest → intermediate CA store.\n" +
            "if ($ChainPemB64) {\n" +
            "    $chainPem = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($ChainPemB64))\n" +
            "    $pattern  = '(?s)-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----'\n" +
            "    foreach ($m in [regex]::Matches($chainPem, $pattern)) {\n" +
            "        $caCert = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new(\n" +
            "            [System.Text.Encoding]::ASCII.GetBytes($m.Value))\n" +
            "        $caStoreN = if ($caCert.Subject -eq $caCert.Issuer) { 'Root' } else { 'CA' }\n" +
            "        $caStore  = [System.Security.Cryptography.X509Certificates.X509Store]::new(\n" +
            "            $caStoreN, [System.Security.Cryptography.X509Certificates.StoreLocation]::LocalMachine)\n" +
            "        $caStore.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadWrite)\n" +
            "        if (-not ($caStore.Certificates | Where-Object { $_.Thumbprint -eq $caCert.Thumbprint })) {\n" +
            "            $caStore.Add($caCert)\n" +
            "        }\n" +
            "        $caStore.Close()\n" +
            "        Write-Output \"CA:${caStoreN}:$($caCert.Thumbprint)\"\n" +
            "    }\n" +
            "}\n\n" +
            "# Import PFX (leaf + key) via Import-PfxCertificate so the private key is persisted\n" +
            "# into a machine-accessible CNG container (HTTP.SYS / AD FS read it later).\n" +
            "$pfxBytes = [Convert]::FromBase64String($PfxB64)\n" +
            "$pfxPath  = Join-Path $env:TEMP (\"teldabex-\" + [Guid]::NewGuid().ToString(\"N\") + \".pfx\")\n" +
            "[System.IO.File]::WriteAllBytes($pfxPath, $pfxBytes)\n" +
            "try {\n" +
            "    $storePath = \"Cert:\\$StoreLocation\\$StoreName\"\n" +
            "    if ($PfxPwd) {\n" +
            "        $securePwd = ConvertTo-SecureString -String $PfxPwd -AsPlainText -Force\n" +
            "    } else {\n" +
            "        $securePwd = New-Object System.Security.SecureString\n" +
            "    }\n" +
            "    $imported = Import-PfxCertificate -FilePath $pfxPath -CertStoreLocation $storePath -Password $securePwd -Exportable\n" +
            "} finally {\n" +
            "    Remove-Item $pfxPath -Force -ErrorAction SilentlyContinue\n" +
            "}\n\n" +
            "# The PFX may carry the chain too — select the leaf (the only entry with a private key)\n" +
            "# and take its SHA-1 thumbprint as a scalar. This is the store/netsh thumbprint format.\n" +
            "$leaf  = @($imported) | Where-Object { $_.HasPrivateKey } | Select-Object -First 1\n" +
            "if (-not $leaf) { $leaf = @($imported) | Select-Object -First 1 }\n" +
            "$thumb = [string]$leaf.Thumbprint\n" +
            "if (-not $leaf.HasPrivateKey) { throw \"Imported certificate $thumb has no private key.\" }\n\n";

        // Grants a service's account read on a PFX-imported cert's private key so the
        // service can load it.
        const string GrantKeyReadFunction =
            "function Grant-TeldaBexKeyRead {\n" +
            "    param(\n" +
            "        [Parameter(Mandatory)] $Cert,\n" +
            "        [Parameter(Mandatory)] [string] $ServiceName\n" +
            "    )\n\n" +
            "    $svc = Get-CimInstance Win32_Service -Filter \"Name='$ServiceName'\" -ErrorAction SilentlyContinue\n" +
            "    if (-not $svc) { Write-Output \"KEYACL_SKIP:service_not_found:$ServiceName\"; return }\n" +
            "    $account = $svc.StartName\n" +
            "    if (-not $account) { Write-Output \"KEYACL_SKIP:no_account:$ServiceName\"; return }\n\n" +
            "    # Built-in service accounts already have key access — nothing to grant.\n" +
            "    $builtin = @('localsystem','.\\localsystem','nt authority\\system',\n" +
            "                 'nt authority\\localservice','nt authority\\networkservice')\n" +
            "    if ($builtin -contains $account.Trim().ToLowerInvariant()) {\n" +
            "        Write-Output \"KEYACL_SKIP:builtin:$account\"; return\n" +
            "    }\n\n" +
            "    # Resolve the private key's unique container file name (CNG or CAPI, RSA or ECDSA).\n" +
            "    $uniqueName = $null\n" +
            "    $rsa = [System.Security.Cryptography.X509Certificates.RSACertificateExtensions]::GetRSAPrivateKey($Cert)\n" +
            "    if ($rsa) {\n" +
            "        if ($rsa.PSObject.Properties['Key'] -and $rsa.Key) { $uniqueName = $rsa.Key.UniqueName }                              # RSACng\n" +
            "        elseif ($rsa.PSObject.Properties['CspKeyContainerInfo']) { $uniqueName = $rsa.CspKeyContainerInfo.UniqueKeyContainerName } # RSACryptoServiceProvider\n" +
            "    }\n" +
            "    if (-not $uniqueName) {\n" +
            "        $ec = [System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions]::GetECDsaPrivateKey($Cert)\n" +
            "        if ($ec -and $ec.PSObject.Properties['Key'] -and $ec.Key) { $uniqueName = $ec.Key.UniqueName }\n" +
            "    }\n" +
            "    if (-not $uniqueName) { Write-Output \"KEYACL_WARN:no_unique_name\"; return }\n\n" +
            "    # Locate the key file under the machine key stores.\n" +
            "    $dirs = @(\n" +
            "        (Join-Path $env:ProgramData 'Microsoft\\Crypto\\Keys'),\n" +
            "        (Join-Path $env:ProgramData 'Microsoft\\Crypto\\RSA\\MachineKeys')\n" +
            "    )\n" +
            "    $keyFile = $null\n" +
            "    foreach ($d in $dirs) {\n" +
            "        $candidate = Join-Path $d $uniqueName\n" +
            "        if (Test-Path $candidate) { $keyFile = $candidate; break }\n" +
            "    }\n" +
            "    if (-not $keyFile) { Write-Output \"KEYACL_WARN:key_file_not_found:$uniqueName\"; return }\n\n" +
            "    try {\n" +
            "        $acl  = Get-Acl $keyFile\n" +
            "        $rule = New-Object System.Security.AccessControl.FileSystemAccessRule($account, 'Read', 'Allow')\n" +
            "        $acl.AddAccessRule($rule)\n" +
            "        Set-Acl -Path $keyFile -AclObject $acl\n" +
            "        Write-Output \"KEYACL_GRANTED:${account}:$ServiceName\"\n" +
            "    } catch {\n" +
            "        Write-Output \"KEYACL_WARN:$($_.Exception.Message)\"\n" +
            "    }\n" +
            "}\n";

        // Emits service state, farm role, proxy trust, certificate presence and recent
        // AD FS / proxy error events after a failure.
        const string AdfsDiagnosticsFunction =
            "function Write-TeldaBexAdfsDiagnostics {\n" +
            "    param([string]$Thumbprint)\n" +
            "    try {\n" +
            "        foreach ($svcName in @('adfssrv','appproxysvc')) {\n" +
            "            $s = Get-CimInstance Win32_Service -Filter \"Name='$svcName'\" -ErrorAction SilentlyContinue\n" +
            "            if ($s) { Write-Output (\"DIAG:service:\" + $svcName + \"=\" + $s.State + \" account=\" + $s.StartName) }\n" +
            "        }\n\n" +
            "        # Farm role: configuration writes are only accepted on the primary.\n" +
            "        try {\n" +
            "            Import-Module ADFS -ErrorAction Stop\n" +
            "            $sync = Get-AdfsSyncProperties -ErrorAction Stop\n" +
            "            Write-Output (\"DIAG:farmRole:\" + $sync.Role +\n" +
            "                          $(if ($sync.PrimaryComputerName) { \" primary=\" + $sync.PrimaryComputerName } else { \"\" }))\n" +
            "        } catch { }\n\n" +
            "        # Proxy trust: when this cannot be read, appproxysvc will not start at all.\n" +
            "        try {\n" +
            "            Import-Module WebApplicationProxy -ErrorAction Stop\n" +
            "            $cfg = Get-WebApplicationProxyConfiguration -ErrorAction Stop\n" +
            "            Write-Output (\"DIAG:proxyTrust:ok connectedTo=\" + ($cfg.ConnectedServersName -join ','))\n" +
            "        } catch {\n" +
            "            if ($_.Exception.Message -match 'configuration storage|0x80075213') {\n" +
            "                Write-Output (\"DIAG:proxyTrust:BROKEN \" + (($_.Exception.Message -split \"`n\")[0]).Trim())\n" +
            "            }\n" +
            "        }\n\n" +
            "        # Is the certificate actually usable by the service?\n" +
            "        if ($Thumbprint) {\n" +
            "            $c = Get-Item (\"Cert:\\LocalMachine\\My\\\" + $Thumbprint) -ErrorAction SilentlyContinue\n" +
            "            if ($c) { Write-Output (\"DIAG:cert:present hasPrivateKey=\" + $c.HasPrivateKey + \" notAfter=\" + $c.NotAfter.ToString('yyyy-MM-dd')) }\n" +
            "            else    { Write-Output \"DIAG:cert:MISSING from LocalMachine\\My\" }\n" +
            "        }\n\n" +
            "        foreach ($log in @('AD FS/Admin','Microsoft-Windows-WebApplicationProxy/Admin')) {\n" +
            "            try {\n" +
            "                $e = Get-WinEvent -LogName $log -MaxEvents 40 -ErrorAction Stop |\n" +
            "                     Where-Object { $_.LevelDisplayName -eq 'Error' -and $_.TimeCreated -gt (Get-Date).AddMinutes(-10) } |\n" +
            "                     Select-Object -First 2\n" +
            "                foreach ($x in $e) {\n" +
            "                    Write-Output (\"DIAG:event:\" + $log + \": \" + (($x.Message -split \"`n\")[0]).Trim())\n" +
            "                }\n" +
            "            } catch { }\n" +
            "        }\n" +
            "    } catch { }\n" +
            "}\n";

        // The order is required: the inputs define the variables ImportScript reads, ImportScript
        // sets $leaf and $thumb, and both functions are defined before the try block calls them.
        // ImportScript runs outside the try, so a chain or import failure throws under
        // $ErrorActionPreference Stop but prints no DIAG lines. It adds each chain PEM to
        // LocalMachine Root when subject equals issuer, or to CA otherwise, skipping thumbprints
        // already present. It writes the PFX to a temp file that is deleted in finally, picks the
        // first imported entry with a private key, and throws if the chosen entry has none.
        var remoteScript =
            inputs + "\n" +
            ImportScript +
            GrantKeyReadFunction +
            AdfsDiagnosticsFunction +
            withCatch;

        // The key grant never throws. Grant-TeldaBexKeyRead takes appproxysvc's StartName and skips
        // built-in system and service accounts. It reads the key's unique container name from an
        // RSA CNG or CSP key, or from an ECDsa CNG key, and looks for that file under ProgramData
        // Crypto\Keys and then RSA\MachineKeys. It then adds a Read allow rule, and each miss or
        // ACL error only emits a KEYACL_SKIP or KEYACL_WARN line. The diagnostics function wraps
        // every probe in try/catch as well, so it cannot replace the error being rethrown.
        try
        {
            // The remote run is capped at 180 seconds and also honours the caller's cancellation
            // token. The decrypted password is passed only to this call.
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host,
                cfg.WinRmPort,
                cfg.IgnoreCertErrors,
                cfg.Username,
                password,
                remoteScript,
                TimeSpan.FromSeconds(180),
                ct);
            // A script that throws before the last WapScript line never writes "OK:<thumbprint>",
            // so output without a line that starts with the sentinel is treated as failure.
            if (!WinRmHelper.HasOkLine(output))
            {
                _logger.LogError("ADFS Web Proxy deployment to {Host} did not return success sentinel. Output: {Output}",
                    cfg.Host, output.Trim());
                // The full trimmed output goes into both the log and the message, so the REBOUND,
                // KEYACL and DIAG lines stay visible to the operator.
                return Fail($"ADFS Web Proxy deployment did not confirm success — no OK sentinel. Output: {output.Trim()}");
            }
            // The success log keeps the script output, including REBOUND, KEYACL and any
            // REMOVED_OLD or REMOVE_ lines.
            _logger.LogInformation("ADFS Web Proxy deployment to {Host} succeeded: {Output}", cfg.Host, output.Trim());
            // The summary text is fixed and does not show whether the old certificate was removed
            // or the key grant was skipped.
            return new ExecutorResult(true, null,
                $"Deployed to AD FS Web Application Proxy on {cfg.Host}: WAP SSL cert set, appproxysvc restarted (CA chain installed).");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ADFS Web Proxy deployment to {Host} failed", cfg.Host);
            // Exceptions from the WinRM call, including cancellation, end here and are turned into
            // a failure result by WindowsCertImportScript.DescribeAdfsFailure rather than
            // rethrown.
            return Fail(WindowsCertImportScript.DescribeAdfsFailure("AD FS Web Application Proxy", cfg.Host, ex));
        }
    }

    /// <summary>
    /// Failure results carry the message and no output summary.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);

    /// <summary>Escapes a value for single-quoted PowerShell string literals.</summary>
    internal static string EscapeSingleQuotes(string s) => s.Replace("'", "''");
}
