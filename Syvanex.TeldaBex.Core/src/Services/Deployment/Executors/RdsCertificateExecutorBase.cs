/*
 * Applies a certificate to Remote Desktop Services roles; subclasses supply only the role names, a
 * log label and the target type. ExecuteAsync parses the config, unprotects the WinRM password and
 * builds one PowerShell script that runs in this order: variables, CA chain install, PFX import
 * and leaf selection, the local-task runner, the Set-RDCertificate apply step, and optional
 * removal of the previous certificate. The script is sent once through WinRmHelper. The decrypted
 * password is redacted from the returned output. Success requires the OK sentinel in that output.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Shared base for Remote Desktop Services role executors.
/// Imports the cert PFX over WinRM, adding the CA chain to LocalMachine first so the
/// cert chains to trust, then applies it with Set-RDCertificate via a local scheduled task.
/// </summary>
internal abstract class RdsCertificateExecutorBase : IDeploymentExecutor
{
    /// <summary>
    /// Same purpose string as the other executors; it must match the one the credentials were
    /// protected under.
    /// </summary>
    private readonly IDataProtector          _protector;
    private readonly ILogger                 _logger;

    /// <summary>
    /// The role names to pass to Set-RDCertificate -Role, e.g. ["RDRedirector","RDPublishing"].
    /// </summary>
    protected abstract IReadOnlyList<string> RdsRoles { get; }

    /// <summary>Human-readable label for log messages and summaries, e.g. "RD Connection Broker".</summary>
    protected abstract string RoleLabel { get; }

    /// <inheritdoc />
    public abstract DeploymentTargetType TargetType { get; }

    /// <summary>Initializes the base executor with the shared data-protection provider and logger.</summary>
    protected RdsCertificateExecutorBase(IDataProtectionProvider dp, ILogger logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger    = logger;
    }

    /// <inheritdoc />
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        RdsDeploymentConfig cfg;
        try
        {
            // A malformed config fails before any password is decrypted or any connection is made.
            cfg = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex) { return Fail($"Invalid config JSON: {ex.Message}"); }

        string password;
        try
        {
            // The decrypted password is used twice: for the WinRM session, and embedded in the
            // script as $TaskPassword to register the scheduled task under the deployment account.
            password = _protector.Unprotect(cfg.EncryptedPassword);
        }
        catch (Exception ex) { return Fail($"Failed to decrypt WinRM password: {ex.Message}"); }

        // In the script this is decoded to a randomly named .pfx under $env:TEMP and imported with
        // Import-PfxCertificate. The file is deleted in a finally even if the import throws. An
        // empty PfxPassword becomes an empty SecureString. The leaf is the first imported entry
        // with a private key, and its thumbprint, $thumb, drives both the apply and removal steps.
        var pfxB64              = Convert.ToBase64String(material.PfxBytes);
        // The PEM text is UTF-8 encoded and then Base64'd so its newlines embed as a single-line
        // literal. The script splits it into BEGIN/END CERTIFICATE blocks and puts a block with
        // Subject equal to Issuer into LocalMachine\Root and any other block into LocalMachine\CA,
        // skipping one whose thumbprint is already present. An empty result gives '' and the
        // install step is skipped.
        var chainPemB64         = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ChainRootResolver.BuildChainPlusRootPem(material)));
        // A target that has never been deployed has a null thumbprint, which becomes empty and so
        // rules out removal.
        var oldThumbprint       = target.LastDeployedThumbprint ?? string.Empty;

        // Removal needs the flag, a previous thumbprint, and a thumbprint that differs from the
        // new one ignoring case. For example, old "ab12" against new "AB12" gives false. The
        // script repeats the check against the thumbprint it actually imported, so a PFX yielding
        // the old certificate is never deleted.
        var willRemove = target.RemoveOldCertFromStore
                      && !string.IsNullOrEmpty(oldThumbprint)
                      && !string.Equals(oldThumbprint, material.Thumbprint, StringComparison.OrdinalIgnoreCase);
        // An empty old thumbprint is logged as "(none)" so the line is not ambiguous.
        _logger.LogDebug("{Role} target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            RoleLabel, target.Id, target.RemoveOldCertFromStore,
            oldThumbprint.Length > 0 ? oldThumbprint : "(none)", material.Thumbprint, willRemove);

        // Pre-escape per-role strings for the PowerShell array literal below
        var rolesInline = string.Join(", ", RdsRoles.Select(r => $"'{PsEscape(r)}'"));

        // Set-RDCertificate runs inside a scheduled task on the host rather than in the WinRM
        // session. The here-string payload is written to a .ps1 file: backticked $ stay literal
        // for the task, while $rolesInline, $thumb, $brokerArg and the file paths expand when the
        // payload is built. The task appends ROLE_OK or ROLE_ERR lines per role and writes a .done
        // file. Any ROLE_ERR, or no ROLE_OK at all, throws. The closing "@ must begin its line,
        // which holds here because the previous piece ends in \n.
        var apply =
            "\n# ── Apply the cert to each RDS role, LOCALLY on the broker ────────────────────────\n" +
            "#\n" +
            "# Set-RDCertificate cannot be called directly from this session. It is a deployment-wide\n" +
            "# operation and internally calls `Get-RDServer -ConnectionBroker …` (RemoteDesktop\\\n" +
            "# Certificate.psm1), which is an OUTBOUND call — and this script arrived over WinRM\n" +
            "# authenticated with an explicit username/password, so that second hop has no usable\n" +
            "# credential. Measured on a healthy 2022 farm: every role failed with\n" +
            "#   Get-RDServer : The RD Connection Broker server is not available.\n" +
            "#   Set-RDCertificate : A Remote Desktop Services deployment does not exist on RDB01…\n" +
            "# while the identical cmdlets run locally on that same broker listed the deployment,\n" +
            "# the collection and all four role certificates without complaint. It is the classic\n" +
            "# double hop, not a broken farm — the same shape as Set-AdfsSslCertificate under a gMSA.\n" +
            "#\n" +
            "# So hand the RDS work to a one-shot scheduled task on this host: it executes locally,\n" +
            "# needs no delegation, and requires no CredSSP or per-host Kerberos delegation setup. It\n" +
            "# runs as the deployment credential so it also has NETWORK credentials for the role servers\n" +
            "# Set-RDCertificate reaches; as SYSTEM it would be the computer account and could not.\n" +
            "#\n" +
            "# Deliberately -Thumbprint only, and deliberately no PFX: the certificate is already in\n" +
            "# LocalMachine\\My from the import above, so the task needs no key material on disk. The\n" +
            "# old -ImportPath fallback would have had to write the PFX *and its password* into a\n" +
            "# script file readable while the task exists.\n" +
            "Import-Module RemoteDesktop -ErrorAction Stop\n" +
            "if (-not (Get-Command Set-RDCertificate).Parameters.ContainsKey('Thumbprint')) {\n" +
            "    throw \"This server's Set-RDCertificate has no -Thumbprint parameter (pre-WS2019). Apply the certificate from Server Manager instead.\"\n" +
            "}\n\n" +
            "$tag        = [Guid]::NewGuid().ToString('N')\n" +
            "$tmpDir     = Join-Path $env:windir 'Temp'\n" +
            "$rdsScript  = Join-Path $tmpDir \"teldabex-rds-$tag.ps1\"\n" +
            "$rdsResult  = Join-Path $tmpDir \"teldabex-rds-$tag.out\"\n" +
            "$rdsDone    = Join-Path $tmpDir \"teldabex-rds-$tag.done\"\n\n" +
            "# Built here rather than in C# so $thumb is the thumbprint of the cert actually imported.\n" +
            "# Backticked $ stays literal (evaluated inside the task); bare $ interpolates now.\n" +
            "$brokerArg = ''\n" +
            "if ($ConnectionBroker) { $brokerArg = \" -ConnectionBroker '$ConnectionBroker'\" }\n" +
            "# Precomputed so the here-string contains no nested subexpression or nested quoting.\n" +
            "$rolesInline = ($RdsRoles | ForEach-Object { \"'\" + $_ + \"'\" }) -join ','\n" +
            "# NOTE the indentation: this is inside a C# raw string literal, which strips the closing\n" +
            "# delimiter's indentation from every line. Keeping these lines at the same indent as the\n" +
            "# surrounding script means the emitted PowerShell has them at column 0 — which the\n" +
            "# here-string terminator \"@ requires.\n" +
            "$payload = @\"\n" +
            "`$ErrorActionPreference = 'Stop'\n" +
            "Import-Module RemoteDesktop -ErrorAction Stop\n" +
            "foreach (`$role in @($rolesInline)) {\n" +
            "    try {\n" +
            "        Set-RDCertificate -Role `$role -Thumbprint '$thumb' -Force$brokerArg -ErrorAction Stop\n" +
            "        \"ROLE_OK:`$(`$role)\" | Add-Content -LiteralPath '$rdsResult'\n" +
            "    } catch {\n" +
            "        \"ROLE_ERR:`$(`$role):`$(`$_.Exception.Message)\" | Add-Content -LiteralPath '$rdsResult'\n" +
            "    }\n" +
            "}\n" +
            "'FINISHED' | Set-Content -LiteralPath '$rdsDone'\n" +
            "\"@\n" +
            "Set-Content -LiteralPath $rdsScript -Value $payload -Encoding UTF8\n\n" +
            "try {\n" +
            "    # Runs as the deployment credential when one is supplied, else SYSTEM. That matters on a\n" +
            "    # multi-server farm: Set-RDCertificate reaches every role server it is configuring, and\n" +
            "    # SYSTEM is the computer account, which has no rights on the others. Allow well over a\n" +
            "    # minute for that fan-out.\n" +
            "    Invoke-TeldaBexLocalTask -ScriptPath $rdsScript -DonePath $rdsDone -TimeoutSeconds 150\n\n" +
            "    $rdsOut = if (Test-Path $rdsResult) { Get-Content -LiteralPath $rdsResult } else { @() }\n" +
            "    $rdsOut | ForEach-Object { Write-Output $_ }\n" +
            "    $failed = @($rdsOut | Where-Object { $_ -like 'ROLE_ERR:*' })\n" +
            "    if ($failed.Count -gt 0) { throw ($failed -join ' | ') }\n" +
            "    if (@($rdsOut | Where-Object { $_ -like 'ROLE_OK:*' }).Count -eq 0) {\n" +
            "        throw 'The local Set-RDCertificate task produced no result for any role.'\n" +
            "    }\n" +
            "} finally {\n" +
            "    # No task cleanup here: Invoke-TeldaBexLocalTask registers its own task under its own\n" +
            "    # name and unregisters it in its own finally. Deleting $taskName (never created since\n" +
            "    # this moved to the shared runner) made schtasks write to stderr and exit non-zero,\n" +
            "    # which WinRmHelper correctly reported as a failed deployment even though every role\n" +
            "    # had already applied.\n" +
            "    Remove-Item $rdsScript, $rdsResult, $rdsDone -Force -ErrorAction SilentlyContinue\n" +
            "}\n\n" +
            "Write-Output \"OK:$thumb\"\n";

        // The C# values are injected first as single-quoted literals escaped with PsEscape;
        // $RemoveOldCert becomes $true or $false. Set-StrictMode Latest then makes a reference to
        // an unassigned variable an error, so each fragment may use only variables assigned
        // earlier. Invoke-TeldaBexLocalTask is defined before the apply text because a PowerShell
        // script can call a function only after its definition has run. Removal comes last, so a
        // throw during apply ends the script while the old certificate is still in the store.
        var script =
            $"$StoreName        = '{PsEscape(cfg.StoreName)}'\n" +
            $"$StoreLocation    = '{PsEscape(cfg.StoreLocation)}'\n" +
            $"$PfxB64           = '{pfxB64}'\n" +
            $"$ChainPemB64      = '{chainPemB64}'\n" +  // chain PEM including the trusted root
            $"$PfxPwd           = '{PsEscape(material.PfxPassword)}'\n" +
            $"$RdsRoles         = @({rolesInline})\n" +
            $"$ConnectionBroker = '{PsEscape(cfg.ConnectionBroker ?? string.Empty)}'\n" +
            $"$OldThumbprint    = '{PsEscape(oldThumbprint)}'\n" +
            $"$RemoveOldCert    = ${(willRemove ? "true" : "false")}\n" +
            $"$TaskUser         = '{PsEscape(cfg.Username)}'\n" +
            $"$TaskPassword     = '{PsEscape(password)}'" +
            "\nSet-StrictMode -Version Latest\n$ErrorActionPreference = 'Stop'\n\n" +
            "$loc = [System.Security.Cryptography.X509Certificates.StoreLocation]::$StoreLocation\n\n" +

            // Install the issuing CA chain into LocalMachine's trusted stores before the leaf.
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

            // Import PFX (leaf + key) via Import-PfxCertificate.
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

            // Select the leaf and take its SHA-1 thumbprint.
            "# The PFX may carry the chain too — select the leaf (the only entry with a private key)\n" +
            "# and take its SHA-1 thumbprint as a scalar. This is the store/netsh thumbprint format.\n" +
            "$leaf  = @($imported) | Where-Object { $_.HasPrivateKey } | Select-Object -First 1\n" +
            "if (-not $leaf) { $leaf = @($imported) | Select-Object -First 1 }\n" +
            "$thumb = [string]$leaf.Thumbprint\n" +
            "if (-not $leaf.HasPrivateKey) { throw \"Imported certificate $thumb has no private key.\" }\n\n" +

            // ── Shared local-task runner ──────────────────────────────────────────────
            // Runs a script on this host as a scheduled task and waits for its .done file;
            // the function's `finally` always unregisters the task.
            "function Invoke-TeldaBexLocalTask {\n" +
            "    param(\n" +
            "        [Parameter(Mandatory)][string] $ScriptPath,\n" +
            "        [Parameter(Mandatory)][string] $DonePath,\n" +
            "        [int] $TimeoutSeconds = 150\n" +
            "    )\n\n" +
            "    $tn     = 'TeldaBexLocal-' + [Guid]::NewGuid().ToString('N')\n" +
            "    $action = New-ScheduledTaskAction -Execute 'powershell.exe' `\n" +
            "                  -Argument ('-NoProfile -ExecutionPolicy Bypass -File \"' + $ScriptPath + '\"')\n" +
            "    try {\n" +
            "        if ($TaskPassword) {\n" +
            "            Register-ScheduledTask -TaskName $tn -Action $action -User $TaskUser `\n" +
            "                -Password $TaskPassword -RunLevel Highest -Force -ErrorAction Stop | Out-Null\n" +
            "            Write-Output \"LOCALTASK:as=$TaskUser\"\n" +
            "        } else {\n" +
            "            $principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' `\n" +
            "                             -LogonType ServiceAccount -RunLevel Highest\n" +
            "            Register-ScheduledTask -TaskName $tn -Action $action -Principal $principal `\n" +
            "                -Force -ErrorAction Stop | Out-Null\n" +
            "            Write-Output 'LOCALTASK:as=SYSTEM'\n" +
            "        }\n\n" +
            "        Start-ScheduledTask -TaskName $tn -ErrorAction Stop\n\n" +
            "        $waited = 0\n" +
            "        while (-not (Test-Path $DonePath) -and $waited -lt $TimeoutSeconds) {\n" +
            "            Start-Sleep -Seconds 3\n" +
            "            $waited += 3\n" +
            "        }\n" +
            "        if (-not (Test-Path $DonePath)) {\n" +
            "            throw \"The local helper task did not finish within $waited seconds.\"\n" +
            "        }\n" +
            "    } finally {\n" +
            "        Unregister-ScheduledTask -TaskName $tn -Confirm:$false -ErrorAction SilentlyContinue\n" +
            "    }\n" +
            "}\n\n" +

            apply +

            // Remove the previous cert from the store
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
            "}";

        // The runner registers a task named TeldaBexLocal-<guid> as $TaskUser when $TaskPassword is
        // non-empty, and as SYSTEM otherwise. It starts the task and polls for the .done file
        // every 3 s. With TimeoutSeconds 150 it sleeps at most 50 times before throwing. The task
        // is unregistered in a finally. A removal failure only writes REMOVE_WARN, and a missing
        // old certificate writes REMOVE_SKIP, so neither fails the deployment.
        try
        {
            // The fixed 180 s WinRM timeout exceeds the script's 150 s task wait, so a stuck task
            // is reported by the script's own message rather than a WinRM timeout.
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host,
                cfg.WinRmPort,
                cfg.IgnoreCertErrors,
                cfg.Username,
                password,
                script,
                TimeSpan.FromSeconds(180),
                ct);

            // Redact the decrypted WinRM password from the log/error path before we look for
            // success — it can appear anywhere in the captured output stream.
            if (password.Length > 0)
                output = output.Replace(password, "<redacted>", StringComparison.Ordinal);

            // The OK sentinel is the only proof that Set-RDCertificate actually bound the cert.
            if (!WinRmHelper.HasOkLine(output))
            {
                // A throw anywhere in the script stops it before the final OK line is written.
                // This check therefore rejects partial runs even when WinRmHelper returns
                // normally. Both the log and the result carry the redacted output.
                _logger.LogError("{Role} deployment to {Host} did not return success sentinel. Output: {Output}",
                                 RoleLabel, cfg.Host, output.Trim());
                return Fail($"{RoleLabel} deployment did not confirm success — no OK sentinel. Output: {output.Trim()}");
            }

            // The full output, including CA:, LOCALTASK:, ROLE_OK: and REMOVED_OLD: lines, is kept
            // in the success log for diagnosis.
            _logger.LogInformation("{Role} deployment to {Host} succeeded: {Output}",
                                   RoleLabel, cfg.Host, output.Trim());
            return new ExecutorResult(true, null, $"Deployed to {RoleLabel} on {cfg.Host} via Set-RDCertificate (CA chain installed).");
        }
        catch (Exception ex)
        {
            var errorText = password.Length > 0 ? ex.Message.Replace(password, "<redacted>", StringComparison.Ordinal) : ex.Message;
            _logger.LogError("{Role} deployment to {Host} failed ({ExceptionType}): {Error}",
                             RoleLabel, cfg.Host, ex.GetType().Name, errorText);
            // The returned message goes through the same password replacement as the output,
            // because the script text carries the password as a literal.
            return Fail($"{RoleLabel} deployment failed: {errorText}");
        }
    }

    /// <summary>
    /// Failure results carry only the error text.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg);

    /// <summary>
    /// Doubles single quotes so a value fits inside a PowerShell single-quoted literal; for
    /// example, "O'Neil" becomes "O''Neil". Other characters, including $ and backticks, are not
    /// expanded in such literals and need no escaping.
    /// </summary>
    internal static string PsEscape(string s) => s.Replace("'", "''");
}
