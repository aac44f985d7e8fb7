/*
 * Supplies the two role-specific executors and the script fragments their shared base uses.
 * RdWebAccessExecutor rebinds the HTTPS bindings of the IIS site serving /RDWeb, then brings a
 * co-located gateway's record in line. RdGatewayExecutor sets the gateway certificate through a
 * WMI method, reads it back to confirm and restarts the service. Each subclass only names its
 * target type, RDS role and label, and hands over an apply script that runs after the import.
 * RdsScriptParts builds the quoted variable block and the fragment that runs Set-RDCertificate
 * from a scheduled task and reports a DEPLOYMENT_REG: line.
 */
using Microsoft.AspNetCore.DataProtection;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// <b>RD Web Access.</b> Binds the imported certificate to the HTTPS binding of the IIS site that
/// hosts the RD Web Access application (normally <c>/RDWeb</c>), then registers it with the
/// deployment.
///
/// <para><b>Rebind the binding, don't guess.</b> RD Web Access is just a site under
/// <c>C:\Windows\Web\RDWeb</c>. Its HTTPS listener is an ordinary IIS binding, and the certificate
/// it presents is whatever is attached there — not anything about "RDS". Rebinding the IIS binding is
/// what actually changes what users are served.</para>
/// </summary>
internal sealed class RdWebAccessExecutor : RdsPerServerExecutorBase
{
    /// <summary>
    /// Takes a typed logger so entries are categorised under this executor; all behaviour lives in
    /// the base class.
    /// </summary>
    public RdWebAccessExecutor(Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dp, Microsoft.Extensions.Logging.ILogger<RdWebAccessExecutor> logger)
        : base(dp, logger) { }

    public override DeploymentTargetType TargetType => DeploymentTargetType.RdWebAccess;
    /// <summary>
    /// Passed into the registration fragment as Set-RDCertificate's -Role value, so it has to be a
    /// role name that cmdlet accepts.
    /// </summary>
    protected override string RdsRole => "RDWebAccess";
    protected override string RoleLabel => "RD Web Access";

    /// <summary>
    /// Runs with $thumb and $StoreName already set. A missing /RDWeb application only logs a note
    /// and falls back to the default site, but a site with no https binding throws, so OK: is never
    /// written and the target fails. A binding of '*:443:' splits into '*', '443' and an empty host
    /// header. $gwPrior is $null without a gateway role, and the sync then returns at once. Example
    /// sync: prior 'AB…', deployed 'CD…'. If CertHash comes back empty, '' matches neither value,
    /// so SetCertificate gets 'CD…' and TSGateway restarts only after the read-back matches.
    /// </summary>
    protected override string ApplyLocallyScript => """

        # Rebind the HTTPS binding of the site that hosts /RDWeb. That binding is what a browser is
        # actually offered — the RDS deployment record is bookkeeping on top of it, handled separately
        # below.
        Import-Module WebAdministration -ErrorAction Stop

        $rdwebApp = Get-WebApplication -ErrorAction SilentlyContinue |
                    Where-Object { $_.Path -eq '/RDWeb' } | Select-Object -First 1
        if ($rdwebApp) {
            $siteName = $rdwebApp.GetParentElement()['name']
        } else {
            # No /RDWeb application: fall back to the default site rather than guessing wrongly.
            $siteName = 'Default Web Site'
            Write-Output "RDWEB_APP:not-found:assuming '$siteName'"
        }
        Write-Output "RDWEB_SITE:$siteName"

        $https = @(Get-WebBinding -Name $siteName -Protocol 'https' -ErrorAction SilentlyContinue)
        if ($https.Count -eq 0) {
            throw "Site '$siteName' has no https binding to rebind. Add one (or use an IIS target) first."
        }

        # If an RD Gateway is co-located on this server, note its certificate first. Rebinding the IIS
        # HTTPS binding CLEARS it — reproduced on a 2022 host where the roles share one host: deploy the
        # gateway (CertHash set), then deploy RD Web, and CertHash comes back empty. They share the
        # http.sys :443 endpoint, and rewriting the binding invalidates the gateway's own record.
        $gwPrior = Get-TeldaBexGatewayHash

        foreach ($b in $https) {
            # bindingInformation is ip:port:hostheader.
            $parts  = $b.bindingInformation -split ':'
            $bIp    = $parts[0]; $bPort = $parts[1]; $bHost = $parts[2]
            # Rebinding through the IIS provider keeps SNI/host-header bindings intact, which a bare
            # netsh delete+add does not.
            $b.AddSslCertificate($thumb, $StoreName)
            Write-Output "REBOUND:$bIp`:$bPort`:$bHost"
        }

        # Keep a co-located gateway's record consistent with what http.sys now serves. Aligns to
        # $thumb rather than restoring $gwPrior — see Sync-TeldaBexGatewayCertificate for the
        # measurement that ruled the restore-the-old-value approach out.
        Sync-TeldaBexGatewayCertificate -Prior $gwPrior -Deployed $thumb

        Write-Output "APPLIED:$thumb"

        """;
}

/// <summary>
/// <b>RD Gateway.</b> Sets the gateway's TLS certificate via its WMI settings class, then applies
/// it.
///
/// <para><b>It is a METHOD, not a setting.</b> Verified live on a 2022 gateway: the class
/// <c>Win32_TSGatewayServerSettings</c> has writable properties <i>none</i> — not
/// <c>MaximumConnections</c>, not <c>ServerName</c>, not <c>Hostname</c> — and methods including
/// <c>SetCertificate</c>, <c>SetCertificateACL</c> and <c>RefreshCertContext</c>. So
/// <c>Set-CimInstance</c> is not an option; <c>SetCertificate</c> is.</para>
///
/// <para><b>The return is not trusted on its own</b> — the lesson the AD FS executor learned the hard way,
/// where <c>Set-AdfsCertificate</c> reported success while AD FS kept the old certificate. We read
/// the hash back and compare.</para>
///
/// <para><b>Restart <c>TSGateway</c> afterwards.</b> <c>RefreshCertContext</c> exists for a reason
/// but does not reliably pick up the new certificate for an already-listening gateway; the
/// distributed-configuration examples in the WMI remarks also stop and start the service after
/// changing values. Restarting is brief (in-flight connections drop) and is the documented pattern.</para>
/// </summary>
internal sealed class RdGatewayExecutor : RdsPerServerExecutorBase
{
    public RdGatewayExecutor(Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dp, Microsoft.Extensions.Logging.ILogger<RdGatewayExecutor> logger)
        : base(dp, logger) { }

    public override DeploymentTargetType TargetType => DeploymentTargetType.RdGateway;
    /// <summary>
    /// Used only as Set-RDCertificate's -Role during registration; the per-server SetCertificate
    /// call below does not use it.
    /// </summary>
    protected override string RdsRole => "RDGateway";
    /// <summary>
    /// Appears in log entries and in results such as 'RD Gateway deployment failed: …'.
    /// </summary>
    protected override string RoleLabel => "RD Gateway";

    /// <summary>
    /// This script requires the gateway settings class, so on a host without it the -ErrorAction
    /// Stop lookup throws and the target fails. Example: a 40-hex-digit $thumb '3F9A…' becomes 20
    /// bytes 0x3F, 0x9A and so on. The read-back rebuilds uppercase 'X2' pairs, which is why it is
    /// compared with $thumb.ToUpper(). A $null ReturnValue is tolerated and left to the read-back.
    /// A mismatch or a failed restart throws, so OK: is never written.
    /// </summary>
    protected override string ApplyLocallyScript => """

        # The gateway's certificate is a per-server setting exposed only as a WMI METHOD:
        # Win32_TSGatewayServerSettings has no writable properties, so Set-CimInstance is not an
        # option — SetCertificate is. (Verified on a 2022 gateway: methods include SetCertificate,
        # SetCertificateACL, RefreshCertContext; writable properties: none.)
        $gwNs  = 'root\cimv2\TerminalServices'
        $gw    = Get-CimInstance -Namespace $gwNs -ClassName Win32_TSGatewayServerSettings -ErrorAction Stop

        # CertHash is declared UInt8Array, NOT a string. Passing the hex thumbprint fails with
        # "Unable to cast object of type 'System.String' to type 'System.Collections.IList'", so it is
        # unpacked by the shared ConvertTo/From-TeldaBexHashBytes helpers.
        Write-Output "RDGW_BEFORE:$(ConvertFrom-TeldaBexHashBytes $gw.CertHash)"

        $res = Invoke-CimMethod -InputObject $gw -MethodName 'SetCertificate' `
                   -Arguments @{ CertHash = (ConvertTo-TeldaBexHashBytes $thumb) } -ErrorAction Stop
        if ($null -ne $res.ReturnValue -and $res.ReturnValue -ne 0) {
            throw "Win32_TSGatewayServerSettings.SetCertificate returned $($res.ReturnValue) for thumbprint $thumb."
        }

        # Read back rather than trusting the return code — the same lesson as Set-AdfsCertificate,
        # which reported success while AD FS kept the old certificate.
        $gw2   = Get-CimInstance -Namespace $gwNs -ClassName Win32_TSGatewayServerSettings -ErrorAction Stop
        $after = ConvertFrom-TeldaBexHashBytes $gw2.CertHash
        Write-Output "RDGW_AFTER:$after"
        if ($after -ne $thumb.ToUpper()) {
            throw "RD Gateway still reports certificate '$after' after SetCertificate (expected $($thumb.ToUpper()))."
        }

        # Restart so in-flight RPC/HTTP listeners pick it up. RefreshCertContext exists but does not
        # reliably rebind the HTTPS listener on its own.
        Restart-Service TSGateway -Force -ErrorAction Stop
        Write-Output "RDGW_RESTART:ok"

        Write-Output "APPLIED:$thumb"

        """;
}

/// <summary>
/// Script fragments shared by the RDS executors. Kept in one place so the certificate-import
/// machinery exists exactly once and cannot drift between the two roles.
/// </summary>
internal static class RdsScriptParts
{
    /// <summary>
    /// Converts between the thumbprint <i>string</i> everything else in the product uses and the
    /// <i>byte array</i> that <c>Win32_TSGatewayServerSettings.CertHash</c> and
    /// <c>Set-RDCertificate -Thumbprint</c> actually accept. They are not interchangeable, and
    /// neither accepts the other: <c>CertHash</c> will not cast a string to <c>IList</c>, while
    /// <c>Set-RDCertificate -Thumbprint</c> <i>rejects</i> the 40-byte array. Verified on live 2022
    /// hosts, not inferred.
    /// </summary>
    public const string CertHashHelpers = """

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

        """;

    /// <summary>
    /// Keeps a co-located RD Gateway consistent when something else has rebound the shared HTTPS
    /// endpoint. Needed by the RD Web Access apply script, and harmless elsewhere: with no gateway
    /// role present <c>CertHash</c> is null and this declines.
    ///
    /// Aligns the gateway with the deployed certificate rather than restoring the gateway's
    /// previous value — see <c>Sync-TeldaBexGatewayCertificate</c> for the measurement behind that.
    /// </summary>
    public const string GatewayCoexistenceFunctions = """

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

        """;

    /// <summary>
    /// Runs a script file as a scheduled task under the account configured on the target.
    ///
    /// This exists because WinRM resolves a <i>domain</i> account as <c>domain\user</c> but a
    /// <i>local</i> account as a BARE <c>user</c> — <c>whoami</c> confirms it — and CredSSP only
    /// accepts the computer account for the latter. Supplying <c>.\user</c> does not help either:
    /// WinRM passes the prefixed form straight through to Windows, which reads <c>.</c> as special
    /// only in an interactive logon, so it fails "the user name or password is incorrect" (88005).
    /// A scheduled task with <c>-User</c> accepts the bare ordinary name and starts a real
    /// non-network session, which the filesystem and <c>WebAdministration</c> both need. Proven
    /// on a 2022 host: bare <c>.\owner</c> over WinRM → 88005; the same account through a task →
    /// <c>owner</c>.
    /// </summary>
    public const string LocalTaskRunnerFunction = """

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

        """;

    /// <summary>
    /// The PowerShell variable block: certificate material plus the role-specific bits. Variable
    /// <i>names</i> are kept identical to this executor's original form so the shared import code
    /// below did not have to change.
    /// </summary>
    public static string BuildVarBlock(string storeName, string storeLocation, CertMaterial material,
        string oldThumbprint, bool removeOldCert, string taskUser = "", string taskPassword = "")
    {
        // Doubles single quotes so each value stays one PowerShell single-quoted literal; for
        // example, a'b becomes 'a''b'. The base64 values are not passed through it because the
        // base64 alphabet has no quote.
        static string Ps(string s) => s.Replace("'", "''");
        // The PFX travels as base64 inside the script, and the remote side writes the decoded
        // bytes to a temp file for Import-PfxCertificate.
        var pfx = Convert.ToBase64String(material.PfxBytes);
        // The PEM text from ChainRootResolver is UTF-8 encoded and then base64-encoded so
        // multi-line text fits in one literal. The remote script decodes it and picks out each
        // BEGIN/END CERTIFICATE block. An empty PEM gives an empty $ChainPemB64, which skips the
        // CA step.
        var chain = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
            ChainRootResolver.BuildChainPlusRootPem(material)));

        // A literal '$' followed by the interpolation yields $true or $false, which are
        // PowerShell's boolean variables rather than strings. Empty values become '' and count as
        // false remotely. An empty PFX password imports with an empty SecureString, and an empty
        // task password makes the scheduled task run as SYSTEM.
        return $"""
            $StoreName     = '{Ps(storeName)}'
            $StoreLocation = '{Ps(storeLocation)}'
            $PfxB64        = '{pfx}'
            $ChainPemB64   = '{chain}'
            $PfxPwd        = '{Ps(material.PfxPassword)}'
            $OldThumbprint = '{Ps(oldThumbprint)}'
            $RemoveOldCert = ${(removeOldCert ? "true" : "false")}
            $TaskUser      = '{Ps(taskUser)}'
            $TaskPassword  = '{Ps(taskPassword)}'
            """;
    }

    /// <summary>
    /// Registers the deployed certificate with the RDS deployment, which is what
    /// <c>get-rdcertificate</c> and <c>Set-RDCertificate</c> consult.
    ///
    /// The ordering here is not cosmetic. <c>Set-RDCertificate</c> will not register a certificate
    /// that is not actually issued to every gateway and RD Web server in the deployment: it reads
    /// each server's current certificate <i>remotely</i>, and if any role's certificate is no longer
    /// valid it aborts with "Invalid certificate selected for this deployment" and changes nothing.
    /// So the per-server half (import, CA chain, rebinding IIS/WMI) always runs first inside the
    /// role executor, and this runs after it.
    ///
    /// Deliberately non-fatal. The server is already serving the new certificate by this point;
    /// failing the whole target here would leave it red while the thing that actually matters — the
    /// TLS the users see — had in fact changed. The result is reported as a warning instead.
    /// </summary>
    public static string RegisterWithDeploymentScript(string role, string connectionBroker)
    {
        // Same quoting rule as BuildVarBlock, applied to the role and broker for the outer
        // script's single-quoted literals.
        static string Ps(string s) => s.Replace("'", "''");
        // The broker is quoted twice: here for $regBroker, and again by the Replace inside the
        // here-string, because the payload file holds its own single-quoted literal. Example:
        // broker a'b appears as 'a''b' in the outer script, $regBroker holds a'b, and the written
        // file again reads 'a''b'.
        var broker = Ps(connectionBroker);

        // In a $$ raw string only {{…}} interpolates, so PowerShell's single braces pass through.
        // Backtick-escaped `$ is left for the task to evaluate, while $regRole, $thumb and $regOut
        // expand when the payload is built. The payload lines sit at the raw string's base
        // indentation so the closing "@ starts its line, as PowerShell requires. The task writes
        // 'ok' or 'failed: …' to the .out file, which is also the file the task runner polls for.
        // A timeout or other error reaches the outer catch and is reported, never thrown.
        return $$"""

            # ── Optional: register the certificate with the RDS deployment ─────────────────────
            try {
                $regRole   = '{{Ps(role)}}'
                $regBroker = '{{broker}}'
                $regTag    = [Guid]::NewGuid().ToString('N')
                $regDir    = Join-Path $env:windir 'Temp'
                $regPs1    = Join-Path $regDir "teldabex-rdsreg-$regTag.ps1"
                $regOut    = Join-Path $regDir "teldabex-rdsreg-$regTag.out"
                $regTask   = "TeldaBexRdsRegister-$regTag"

                $regPayload = @"
            `$ErrorActionPreference = 'Stop'
            try {
                Import-Module RemoteDesktop -ErrorAction Stop
                Set-RDCertificate -Role '$regRole' -Thumbprint '$thumb' -ConnectionBroker '$($regBroker.Replace("'", "''"))' -Force -ErrorAction Stop
                'ok' | Set-Content -LiteralPath '$regOut'
            } catch {
                "failed: `$(`$_.Exception.Message)" | Set-Content -LiteralPath '$regOut'
            }
            "@
                Set-Content -LiteralPath $regPs1 -Value $regPayload -Encoding UTF8

                # Runs as the deployment credential, which is the whole point: registering a role the
                # broker does not own itself means the broker has to reach this server, so the identity
                # needs to be a user with rights on both. SYSTEM (the computer account) cannot.
                Invoke-TeldaBexLocalTask -ScriptPath $regPs1 -DonePath $regOut -TimeoutSeconds 150
                Write-Output "DEPLOYMENT_REG:$((Get-Content -LiteralPath $regOut -Raw).Trim())"
                Remove-Item $regPs1, $regOut -Force -ErrorAction SilentlyContinue
            } catch {
                Write-Output "DEPLOYMENT_REG:$($_.Exception.Message)"
            }

            """;
    }
}
