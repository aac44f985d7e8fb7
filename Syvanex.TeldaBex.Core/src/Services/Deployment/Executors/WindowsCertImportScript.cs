/*
 * Holds PowerShell script text that certificate-store executors splice into a remote script, plus
 * C# helpers that turn a failed AD FS run into a readable message. The import preamble reads
 * $StoreLocation, $StoreName, $PfxB64, $PfxPwd and an optional $ChainPemB64, which the caller must
 * assign first, and leaves $loc and $thumb behind. The old-certificate epilogue compares against
 * $thumb, so it must come after the preamble. The two functions only define commands, so their
 * text must come before any call to them. DescribeAdfsFailure reads the DIAG: lines that
 * Write-TeldaBexAdfsDiagnostics prints, once they appear in the exception message.
 */
namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// PowerShell fragments for the agent-less certificate-store executors (such as
/// <see cref="AdfsExecutor"/>). Using <c>Import-PfxCertificate</c> places the private key into a
/// machine key container that SYSTEM services (HTTP.SYS via <c>netsh</c>, AD FS) can be granted
/// access to.
///
/// Pure string builders (no state), kept here so the store and ADFS paths stay in lock-step.
/// </summary>
internal static class WindowsCertImportScript
{
    /// <summary>
    /// Preamble that installs the CA chain (when supplied) into the machine trusted stores,
    /// imports the PFX via <c>Import-PfxCertificate</c>, and resolves the leaf thumbprint.
    /// Emits <c>CA:&lt;store&gt;:&lt;thumbprint&gt;</c> lines for each chain CA installed (self-signed
    /// → <c>Root</c>, the rest → <c>CA</c> intermediate store), then sets <c>$loc</c>,
    /// <c>$pfxPath</c>, and <c>$thumb</c> (the leaf's <c>Thumbprint</c> property, so callers can
    /// interpolate it as a scalar into store paths and echoed output). Leaf-only callers leave
    /// <c>$ChainPemB64</c> empty and the CA block is skipped.
    ///
    /// Required PowerShell variables: <c>$StoreLocation</c>, <c>$StoreName</c>, <c>$PfxB64</c>,
    /// <c>$PfxPwd</c>, and optionally <c>$ChainPemB64</c>. Lines are not indented —
    /// interpolation is applied to this raw string and leading spaces would be preserved.
    /// </summary>
    public const string ImportPreamble = """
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
        """;

    /// <summary>
    /// <c>Grant-TeldaBexKeyRead</c> function: resolves the running service's account and the
    /// imported certificate's private-key unique name, then grants that account Read on the
    /// key file (CNG <c>Keys</c> or CAPI <c>RSA\MachineKeys</c>).
    ///
    /// Private key ACLs do not inherit from the certificate store, so a service running under
    /// its own account (for example a gMSA) can find the certificate but not read its key
    /// unless it is granted access. Built-in service accounts are skipped.
    ///
    /// <c>$Cert</c> must be an <c>X509Certificate2</c> with a private key attached.
    /// Emits <c>KEYACL_GRANTED:account:service</c> / <c>KEYACL_SKIP:reason</c> /
    /// <c>KEYACL_WARN:message</c>. Lines are not indented (raw string).
    /// </summary>
    public const string PrivateKeyGrantFunction = """

        function Grant-TeldaBexKeyRead {
            param(
                [Parameter(Mandatory)] $Cert,
                [Parameter(Mandatory)] [string] $ServiceName
            )

            $svc = Get-CimInstance Win32_Service -Filter ("Name='" + ($ServiceName -replace '\\','\\' -replace "'","\'") + "'") -ErrorAction SilentlyContinue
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
        """;

    /// <summary>
    /// Epilogue that removes the previously-deployed certificate (when <c>$RemoveOldCert</c> is
    /// set) after a successful import. Best-effort and non-fatal: the new cert is already
    /// imported, so a failed removal (cert in use, already gone) is reported via a
    /// <c>REMOVED_OLD:</c> / <c>REMOVE_SKIP:</c> / <c>REMOVE_WARN:</c> line but never fails the
    /// deployment. Lines are not indented (raw string).
    /// </summary>
    public const string RemoveOldCertEpilogue = """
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

    /// <summary>
    /// <c>Write-TeldaBexAdfsDiagnostics</c> function: collects the state that decides
    /// whether an AD FS / Web Application Proxy management call can succeed, so the deployment
    /// row explains itself instead of reporting a bare PowerShell error.
    ///
    /// What it reports:
    ///   - state and account of the adfssrv / appproxysvc services;
    ///   - farm role (Primary/Secondary) — config writes are rejected on a secondary;
    ///   - proxy trust — when the WAP configuration cannot be read the appproxysvc
    ///     service cannot start;
    ///   - certificate presence and private key on the target;
    ///   - recent AD FS / WAP error events, when those channels can be read.
    ///
    /// Emits <c>DIAG:</c> lines. Best-effort throughout; never throws.
    /// </summary>
    public const string AdfsDiagnosticsFunction = """
        function Write-TeldaBexAdfsDiagnostics {
            param([string]$Thumbprint)
            try {
                foreach ($svcName in @('adfssrv','appproxysvc')) {
                    $s = Get-CimInstance Win32_Service -Filter "Name='$svcName'" -ErrorAction SilentlyContinue
                    if ($s) { Write-Output ("DIAG:service:" + $svcName + "=" + $s.State + " account=" + $s.StartName) }
                }

                # Farm role: configuration writes are only accepted on the primary.
                try {
                    Import-Module ADFS -ErrorAction Stop
                    $sync = Get-AdfsSyncProperties -ErrorAction Stop
                    Write-Output ("DIAG:farmRole:" + $sync.Role +
                                  $(if ($sync.PrimaryComputerName) { " primary=" + $sync.PrimaryComputerName } else { "" }))
                } catch { }

                # Proxy trust: when this cannot be read, appproxysvc will not start at all.
                try {
                    Import-Module WebApplicationProxy -ErrorAction Stop
                    $cfg = Get-WebApplicationProxyConfiguration -ErrorAction Stop
                    Write-Output ("DIAG:proxyTrust:ok connectedTo=" + ($cfg.ConnectedServersName -join ','))
                } catch {
                    if ($_.Exception.Message -match 'configuration storage|0x80075213') {
                        Write-Output ("DIAG:proxyTrust:BROKEN " + (($_.Exception.Message -split "`n")[0]).Trim())
                    }
                }

                # Is the certificate actually usable by the service?
                if ($Thumbprint) {
                    $c = Get-Item ("Cert:\LocalMachine\My\" + $Thumbprint) -ErrorAction SilentlyContinue
                    if ($c) { Write-Output ("DIAG:cert:present hasPrivateKey=" + $c.HasPrivateKey + " notAfter=" + $c.NotAfter.ToString('yyyy-MM-dd')) }
                    else    { Write-Output "DIAG:cert:MISSING from LocalMachine\My" }
                }

                foreach ($log in @('AD FS/Admin','Microsoft-Windows-WebApplicationProxy/Admin')) {
                    try {
                        $e = Get-WinEvent -LogName $log -MaxEvents 40 -ErrorAction Stop |
                             Where-Object { $_.LevelDisplayName -eq 'Error' -and $_.TimeCreated -gt (Get-Date).AddMinutes(-10) } |
                             Select-Object -First 2
                        foreach ($x in $e) {
                            Write-Output ("DIAG:event:" + $log + ": " + (($x.Message -split "`n")[0]).Trim())
                        }
                    } catch { }
                }
            } catch { }
        }
        """;

    /// <summary>
    /// Converts a raw PowerShell failure into a specific, actionable explanation informed by
    /// the target diagnostics emitted as <c>DIAG:</c> lines.
    /// </summary>
    public static string DescribeAdfsFailure(string what, string host, Exception ex)
    {
        // A null message becomes empty, so the split below yields one blank line and no DIAG
        // entries. The method then returns the heading followed by an empty error summary.
        var raw = ex.Message ?? string.Empty;
        // Keeps only lines that begin with DIAG: after trimming, and drops the five-character
        // prefix. For example, 'DIAG:cert:MISSING from LocalMachine\My' becomes 'cert:MISSING from
        // LocalMachine\My'. Trimming also removes the carriage return that Windows line endings
        // leave behind, because only '\n' is split on.
        var diag = raw.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("DIAG:", StringComparison.Ordinal))
            .Select(l => l[5..])
            .ToList();

        var sb = new System.Text.StringBuilder();
        // The message always opens with this heading; for example, what 'AD FS' and host 'srv1'
        // give 'AD FS deployment to srv1 failed.'. The reason, the error and the target state are
        // appended after it, in that order.
        sb.Append($"{what} deployment to {host} failed.");

        // Most specific signal first.
        string? reason = null;
        // The checks run from most to least specific, and only the first match supplies the
        // reason. A broken proxy trust beats a PS0316/PS0317 code in the raw text, which beats a
        // secondary farm role, then a missing certificate, then a certificate without a key. All
        // tests are ordinal, except the farm-role and private-key tests, which ignore case.
        if (diag.Any(d => d.StartsWith("proxyTrust:BROKEN", StringComparison.Ordinal)))
        {
            // Matches the proxyTrust:BROKEN line. The diagnostics print it only when reading the
            // proxy configuration fails with a message that mentions configuration storage or
            // 0x80075213.
            reason = "The Web Application Proxy cannot read its configuration from the federation "
                   + "service, so its service cannot start. Re-establish the proxy trust with "
                   + "Install-WebApplicationProxy, then retry.";
        }
        else if (raw.Contains("PS0316", StringComparison.Ordinal)
              || raw.Contains("PS0317", StringComparison.Ordinal))
        {
            // These codes are searched for in the whole raw message, not only in DIAG lines, so
            // they count wherever PowerShell printed them.
            reason = "AD FS rejected its own management call, which is expected when the AD FS "
                   + "service runs as a gMSA - the certificate is applied by the direct binding "
                   + "path instead.";
        }
        else if (diag.Any(d => d.Contains("farmRole:SecondaryComputer", StringComparison.OrdinalIgnoreCase)))
        {
            // The diagnostics print 'farmRole:' followed by the Role from Get-AdfsSyncProperties,
            // so a line such as 'farmRole:SecondaryComputer primary=NODE1' triggers this branch.
            // Contains is used rather than StartsWith.
            reason = "This node is a SECONDARY member of the farm and does not accept configuration "
                   + "changes. Point the deployment target at the primary node.";
        }
        else if (diag.Any(d => d.StartsWith("cert:MISSING", StringComparison.Ordinal)))
        {
            // Matches the line printed when a thumbprint was passed but no certificate with it
            // exists in LocalMachine\My. When no thumbprint is passed, no cert line is printed and
            // this branch cannot fire.
            reason = "The certificate is not present in LocalMachine\\My on the target, so nothing "
                   + "could be bound to it.";
        }
        else if (diag.Any(d => d.Contains("hasPrivateKey=False", StringComparison.OrdinalIgnoreCase)))
        {
            // Matches a 'cert:present hasPrivateKey=False notAfter=...' line in any letter case.
            // It is reached only when no cert:MISSING line exists; the two cannot both appear,
            // since the diagnostics print exactly one cert line.
            reason = "The certificate on the target has no private key, so AD FS cannot use it. "
                   + "Re-deploy so the PFX (private key included) is imported.";
        }

        // When nothing matched, the heading is followed directly by the error, so the message
        // still carries the error and the target state without a diagnosis.
        if (reason is not null)
        {
            sb.Append(' ').Append(reason);
        }

        // Always include the underlying error.
        var failedLine = diag.FirstOrDefault(d => d.StartsWith("failed:", StringComparison.Ordinal));
        // If a DIAG:failed: line is present, its trimmed text after the prefix is used as the
        // error; otherwise Summarise condenses the raw message. For example, 'DIAG:failed: Access
        // is denied.' appends ' Error: Access is denied.'.
        sb.Append(" Error: ").Append(failedLine is not null ? failedLine["failed:".Length..].Trim() : Summarise(raw));

        // The failed: line is left out here because its text was already used as the error. Every
        // other DIAG line is listed, including the ones that chose the reason.
        var state = diag.Where(d => !d.StartsWith("failed:", StringComparison.Ordinal)).ToList();
        if (state.Count > 0)
        {
            // State entries are joined with '; ', for example ' | Target state:
            // service:adfssrv=Running account=LocalSystem; farmRole:PrimaryComputer'.
            sb.Append(" | Target state: ").Append(string.Join("; ", state));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Picks the first non-blank trimmed line that does not start with '+' or 'at '. These skip the
    /// position lines of PowerShell error records and the frames of .NET stack traces. For example,
    /// 'Access denied\n+ CategoryInfo ...' returns 'Access denied'.
    /// </summary>
    private static string Summarise(string raw)
    {
        // PowerShell error envelopes are long; keep the first meaningful line.
        var first = raw.Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0 && !l.StartsWith("+", StringComparison.Ordinal)
                                && !l.StartsWith("at ", StringComparison.Ordinal));
        // If every line is blank or filtered out, the whole trimmed message is used instead, and
        // it may then span several lines.
        var line = first ?? raw.Trim();
        // Longer text is cut to its first 400 characters with '...' appended, so the result is at
        // most 403 characters long. For example, a 1,000-character line keeps characters 0 to 399.
        return line.Length > 400 ? line[..400] + "..." : line;
    }
}
