/*
 * Deploys a certificate to one RD Web Access or RD Gateway server in a single remote PowerShell
 * run. ExecuteAsync reads the target's JSON config, decrypts the WinRM password, and builds one
 * script. The script is a variable block, then the shared import and helper code, the subclass's
 * ApplyLocallyScript and an optional deployment-registration fragment. It runs through WinRmHelper
 * and reports progress as tagged output lines. The C# side counts the run as a success only if an
 * OK: sentinel appears, then reads the DEPLOYMENT_REG: line to word the result.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Shared machinery for <b>RD Web Access</b> and <b>RD Gateway</b> — the per-server RDS roles that
/// present an HTTPS certificate directly and so are bound to one server.
///
/// <para><b>Machinery, not sites.</b> How HTTPS is presented differs per role — RD Web Access
/// rebinds an IIS site, the gateway rewrites its own certificate hash — and hard-coding either is
/// what made every first draft of this wrong. So this class owns everything role-blind (import,
/// CA chain, key ACLs, the local-account task) and asks the subclass for the role-specific part:
/// which RDS role to register and a fragment that applies the certificate locally.</para>
/// </summary>
internal abstract class RdsPerServerExecutorBase : IDeploymentExecutor
{
    /// <summary>
    /// Decrypts the stored WinRM password. It is created once in the constructor, so every
    /// deployment by this instance uses the same purpose-scoped protector.
    /// </summary>
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _protector;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>The RDS role name for <c>Set-RDCertificate</c> — e.g. <c>RDWebAccess</c>, <c>RDGateway</c>.</summary>
    protected abstract string RdsRole { get; }

    /// <summary>Human-readable role name, used in messages and logs.</summary>
    protected abstract string RoleLabel { get; }

    /// <summary>
    /// PowerShell that applies the imported certificate in this role's own way, writing
    /// <c>APPLIED:&lt;thumb&gt;</c> on success. Runs after the cert is in the store and before any
    /// displaced certificate is removed.
    ///
    /// It sees these variables: <c>$thumb</c> (new thumbprint), <c>$StoreName</c>,
    /// <c>$StoreLocation</c>, and <c>$OldThumbprint</c>. Throw on anything short of success — a throw
    /// stops the script before the <c>OK:</c> sentinel the caller checks for.
    /// </summary>
    protected abstract string ApplyLocallyScript { get; }

    public abstract DeploymentTargetType TargetType { get; }

    protected RdsPerServerExecutorBase(Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dp, Microsoft.Extensions.Logging.ILogger logger)
    {
        // The purpose string scopes these ciphertexts. A value protected under any other purpose
        // string or key ring makes Unprotect throw, and ExecuteAsync turns that into a failed
        // result.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    /// <summary>
    /// Config, decryption and remote errors never escape as exceptions; each becomes a failed
    /// ExecutorResult. The token reaches only the WinRM call, and an OperationCanceledException
    /// from it lands in the general catch and is reported as a failure.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        RdsDeploymentConfig cfg;
        // A malformed ConfigJson stops the run here with nothing sent to the server, and the
        // parser's message is returned as it is.
        try { cfg = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        string password;
        // This runs before any network call, so a ciphertext that cannot be decrypted never
        // produces a connection attempt.
        try { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // A target never deployed to has no last thumbprint. The empty string makes removeOld
        // false below, and it reaches the script as an empty $OldThumbprint, which PowerShell
        // treats as false.
        var oldThumb = target.LastDeployedThumbprint ?? string.Empty;
        // Removal needs three things: the target opts in, a previous thumbprint exists, and it
        // differs from the new one ignoring case. For example, old 'ab12…' and new 'AB12…' count
        // as the same certificate, so redeploying an unchanged certificate never deletes the one
        // just imported. The script repeats the check with PowerShell's case-insensitive -ne.
        var removeOld = target.RemoveOldCertFromStore
                        && !string.IsNullOrEmpty(oldThumb)
                        && !string.Equals(oldThumb, material.Thumbprint, StringComparison.OrdinalIgnoreCase);

        // The WinRM username and decrypted password also become $TaskUser and $TaskPassword, so
        // the registration scheduled task runs as that same account. This places the plain
        // password inside the script text, which is why output and exception messages are redacted
        // further down.
        var varBlock = RdsScriptParts.BuildVarBlock(
            cfg.StoreName, cfg.StoreLocation, material, oldThumb, removeOld, cfg.Username, password);

        // Register with the deployment only when we know which broker it is — a server with no
        // broker (standalone RDWA, or a gateway deployment we have not been pointed at) is a
        // legitimate thing to deploy to, and treating that as an error would make the card
        // permanently red for no real reason.
        var registration = string.IsNullOrWhiteSpace(cfg.ConnectionBroker)
            ? "Write-Output 'DEPLOYMENT_REG:skipped:no ConnectionBroker configured'\n"
            : RdsScriptParts.RegisterWithDeploymentScript(RdsRole, cfg.ConnectionBroker);

        // The script's order matters. The CA chain and PFX import come first so that $thumb
        // exists. The helper functions are defined before ApplyLocallyScript and the registration
        // fragment call them. With $ErrorActionPreference 'Stop', a throw in any of those parts
        // ends the run before OK: is written. OK: comes before old-certificate removal, so a
        // removal problem only yields REMOVE_WARN and never fails the target.
        var script = varBlock + """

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

            function ConvertTo-TeldaBexHashBytes([string] $hex) {
                $clean = ($hex -replace '[^0-9A-Fa-f]','')
                $bytes = [byte[]]::new($clean.Length / 2)
                for ($i = 0; $i -lt $bytes.Length; $i++) {
                    $bytes[$i] = [Convert]::ToByte($clean.Substring($i * 2, 2), 16)
                }
                return $bytes
            }

            function ConvertFrom-TeldaBexHashBytes($value) {
                if ($null -eq $value) { return '' }
                if ($value -is [string]) { return ($value -replace '[^0-9A-Fa-f]','').ToUpper() }
                return (($value | ForEach-Object { $_.ToString('X2') }) -join '')
            }


            function Get-TeldaBexGatewayHash {
                $gw = Get-CimInstance -Namespace 'root\cimv2\TerminalServices' `
                          -ClassName Win32_TSGatewayServerSettings -ErrorAction SilentlyContinue
                if (-not $gw) { return $null }   # no gateway role on this host
                return (ConvertFrom-TeldaBexHashBytes $gw.CertHash)
            }

            function Sync-TeldaBexGatewayCertificate {
                param([string] $Prior, [Parameter(Mandatory)][string] $Deployed)

                $now = Get-TeldaBexGatewayHash
                if ($null -eq $now) { return }                                  # no gateway role
                if ($now -eq $Deployed) { Write-Output 'RDGW_UNAFFECTED'; return }
                if ($now -eq $Prior) { Write-Output "RDGW_INDEPENDENT:$Prior"; return }

                # Displaced by our rebind, and they share the endpoint — so make the gateway's record
                # agree with the certificate http.sys is now serving.
                try {
                    $fresh = Get-CimInstance -Namespace 'root\cimv2\TerminalServices' `
                                 -ClassName Win32_TSGatewayServerSettings -ErrorAction Stop
                    Invoke-CimMethod -InputObject $fresh -MethodName 'SetCertificate' `
                        -Arguments @{ CertHash = (ConvertTo-TeldaBexHashBytes $Deployed) } -ErrorAction Stop | Out-Null
                    $check = Get-TeldaBexGatewayHash
                    if ($check -eq $Deployed) {
                        Restart-Service TSGateway -Force -ErrorAction SilentlyContinue
                        Write-Output "RDGW_ALIGNED:$Deployed"
                    } else {
                        Write-Output "RDGW_ALIGN_FAILED:wanted=$Deployed got=$check"
                    }
                } catch {
                    Write-Output "RDGW_ALIGN_FAILED:$($_.Exception.Message)"
                }
            }


            function Invoke-TeldaBexLocalTask {
                param(
                    [Parameter(Mandatory)][string] $ScriptPath,
                    [Parameter(Mandatory)][string] $DonePath,
                    [int] $TimeoutSeconds = 150
                )

                $tn     = 'TeldaBexLocal-' + [Guid]::NewGuid().ToString('N')
                $action = New-ScheduledTaskAction -Execute 'powershell.exe' `
                              -Argument ('-NoProfile -ExecutionPolicy Bypass -File "' + $ScriptPath + '"')
                try {
                    if ($TaskPassword) {
                        Register-ScheduledTask -TaskName $tn -Action $action -User $TaskUser `
                            -Password $TaskPassword -RunLevel Highest -Force -ErrorAction Stop | Out-Null
                        Write-Output "LOCALTASK:as=$TaskUser"
                    } else {
                        $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' `
                                         -LogonType ServiceAccount -RunLevel Highest
                        Register-ScheduledTask -TaskName $tn -Action $action -Principal $principal `
                            -Force -ErrorAction Stop | Out-Null
                        Write-Output 'LOCALTASK:as=SYSTEM'
                    }

                    Start-ScheduledTask -TaskName $tn -ErrorAction Stop

                    $waited = 0
                    while (-not (Test-Path $DonePath) -and $waited -lt $TimeoutSeconds) {
                        Start-Sleep -Seconds 3
                        $waited += 3
                    }
                    if (-not (Test-Path $DonePath)) {
                        throw "The local helper task did not finish within $waited seconds."
                    }
                } finally {
                    Unregister-ScheduledTask -TaskName $tn -Confirm:$false -ErrorAction SilentlyContinue
                }
            }


            """ + ApplyLocallyScript + "\n" + registration + """

            Write-Output "OK:$thumb"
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

        try
        {
            // The whole script gets 240 seconds. That must cover import, rebinding, any TSGateway
            // restart and the registration task's own wait of up to 150 seconds.
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, script,
                TimeSpan.FromSeconds(240), ct);

            // Every occurrence of the embedded password is replaced with <redacted> before the
            // text is logged or returned. An empty password leaves the text unchanged.
            output = Redact(output, password);

            // The sentinel counts only as a line that starts with OK:. A missing
            // sentinel means the script stopped early, for example on a throw in the import step
            // or in ApplyLocallyScript.
            if (!WinRmHelper.HasOkLine(output))
            {
                // The full output is logged (already redacted) because its tagged lines, such as
                // CA:, REBOUND: or RDGW_AFTER:, show how far the script got.
                _logger.LogError("{Role} deployment to {Host} did not return the success sentinel. Output: {Output}",
                    RoleLabel, cfg.Host, output.Trim());
                return Fail($"{RoleLabel} deployment did not confirm success — no OK sentinel. Output: {output.Trim()}");
            }

            // Registration is non-fatal. Whatever DEPLOYMENT_REG reported, the result below is a
            // success and only its closing sentence changes.
            var regNote = DescribeRegistration(output);
            _logger.LogInformation("{Role} deployment to {Host} succeeded: {Output}", RoleLabel, cfg.Host, output.Trim());
            return new ExecutorResult(true, null,
                $"Deployed to {RoleLabel} on {cfg.Host} (certificate imported and applied on the server; CA chain installed). {regNote}");
        }
        catch (Exception ex)
        {
            _logger.LogError("{Role} deployment to {Host} failed ({ExceptionType}): {Error}",
                             RoleLabel, cfg.Host, ex.GetType().Name, Redact(ex.Message, password));
            // Exception text can quote the script and therefore the password, so it is redacted
            // the same way as normal output.
            return Fail($"{RoleLabel} deployment failed: {Redact(ex.Message, password)}");
        }
    }

    /// <summary>
    /// This is an ordinal replace of every occurrence. For example, password 'p@ss' and text 'login
    /// p@ss failed' give 'login &lt;redacted&gt; failed'; null or empty text comes back unchanged.
    /// </summary>
    private static string Redact(string text, string password) =>
        !string.IsNullOrEmpty(password) && !string.IsNullOrEmpty(text)
            ? text.Replace(password, "<redacted>", StringComparison.Ordinal)
            : text;

    private static string DescribeRegistration(string output)
    {
        // Only the first DEPLOYMENT_REG: line counts. Trimming each piece also removes the
        // carriage return left when CRLF output is split on '\n'.
        var line = output.Split('\n', StringSplitOptions.None)
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("DEPLOYMENT_REG:", StringComparison.Ordinal));

        // With no registration line the note is empty, and the success message simply ends without
        // a registration sentence.
        if (line is null) return string.Empty;
        // This is checked before the skipped case. For example, 'DEPLOYMENT_REG:ok' contains ':ok'
        // and reads as registered, while 'DEPLOYMENT_REG:skipped:no ConnectionBroker configured'
        // fails this test and matches the next one.
        if (line.Contains(":ok", StringComparison.OrdinalIgnoreCase))
            return "Also registered with the RDS deployment.";
        if (line.Contains(":skipped", StringComparison.OrdinalIgnoreCase))
            return "Server configured only — no RD Connection Broker is set on this target, so no RDS deployment record was touched.";

        // Anything else is failure text from the registration step. For example,
        // 'DEPLOYMENT_REG:failed: Access is denied.' gives the detail 'failed: Access is denied.'
        // once the prefix is sliced off.
        return "⚠ The server is serving the new certificate, but registering it with the RDS deployment failed, "
               + "so Server Manager and Get-RDCertificate will still show the previous one. "
               + "This step runs as the credential configured on this target, and that account must be an "
               + "administrator on the RD Connection Broker as well as on this server — registering a role "
               + "the broker does not own itself means the broker has to reach back to this server. "
               + $"Detail: {line["DEPLOYMENT_REG:".Length..].Trim()}";
    }

    /// <summary>
    /// Failures put the message in the second slot and nothing in the third, the reverse of the
    /// success result built above.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
