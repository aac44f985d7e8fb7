/*
 * Pushes a renewed certificate to a remote IIS server over WinRM and turns the remote run's text
 * output into a per-site result. ExecuteAsync reads the target's config and decrypts the WinRM
 * password. It then builds one PowerShell script from three pieces: literal variable assignments,
 * gateway helper functions, and the main body that installs the chain, imports the PFX and rebinds
 * each site. The script reports through tagged output lines (OK:, SITE_OK:, SITE_FAIL:, RDGW_*,
 * REMOVED_OLD: and similar), which the C# side scans after the call returns. Site outcomes are
 * matched back by their index in the serialized site list, so that list and the script's loop must
 * keep the same order.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Imports a certificate into the IIS certificate store via WinRM.
/// Uses Import-PfxCertificate to add the cert to the configured store, then re-creates
/// the HTTPS binding of every configured site and assigns the new certificate to it
/// via the binding's AddSslCertificate method.
/// </summary>
internal sealed class IisExecutor(
    IDataProtectionProvider dp,
    ILogger<IisExecutor> logger) : IDeploymentExecutor
{
    /// <summary>
    /// The purpose string must match the one used when EncryptedPassword was protected, because
    /// Data Protection isolates payloads by purpose. A different string makes Unprotect throw,
    /// which ExecuteAsync reports as a decryption failure rather than as a deployment error.
    /// </summary>
    private readonly IDataProtector _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");

    /// <summary>
    /// Reports Iis as the only target kind this executor handles.
    /// </summary>
    public DeploymentTargetType TargetType => DeploymentTargetType.Iis;

    /// <summary>
    /// Every failure path returns an ExecutorResult instead of throwing. That covers bad config, no
    /// sites, a decryption error, a missing sentinel, no site outcomes and any exception from the
    /// remote call. The first three return before the server is contacted at all, so nothing on the
    /// host has changed when they fire.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        // Declared outside the try so the parsed config stays in scope for the rest of the method
        // after the catch has returned on error.
        IisDeploymentConfig cfg;
        // Any deserialization exception becomes a failure whose message carries the parser's text,
        // so a malformed ConfigJson is reported without any WinRM connection being opened.
        try { cfg = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        // Accepts both the current multi-site shape (Sites[]) and legacy single-site
        // configs — see ResolveSites()'s migration note.
        IReadOnlyList<IisSiteBinding> sites = cfg.ResolveSites();
        // Checked before the password is decrypted and before any remote work, so a target with
        // zero sites fails fast and the server's certificate store is left untouched.
        if (sites.Count == 0)
            return Fail("No IIS site is configured for this target — use \"Read from IIS\" to pick one, or add one manually.");

        // Holds the plaintext WinRM password only in memory; it is passed to WinRmHelper as an
        // argument and is never written into the script text or the sites JSON.
        string password;
        // Unprotect throws on a payload protected under another key ring or purpose, or one that
        // has been altered; the catch turns that into a failure naming the decryption step.
        try { password = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return Fail("Failed to decrypt WinRM password: " + ex.Message); }

        // Base64-encode the PFX bytes to avoid PS injection
        string pfxB64   = Convert.ToBase64String(material.PfxBytes);

        // Build a chain-only PEM (intermediates + root) for installing the CA chain on
        // the IIS server — the leaf is imported separately as PFX. Without this, the
        // server cannot build the chain for the uploaded cert.
        string chainB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(ChainRootResolver.BuildChainPlusRootPem(material)));

        // Each site is rebound in its own try/catch, reporting success or failure
        // individually — a single site's binding is NOT required to succeed for certificate
        // import itself to succeed, and the final status must say exactly which sites
        // landed and which didn't, not just one combined "OK" or "FAILED".
        string ps = """
            Set-StrictMode -Version Latest
            $ErrorActionPreference = 'Stop'

            # Resolve the StoreLocation string to the enum (passing a bare string can bind the
            # wrong X509Store overload and silently target the wrong store).
            $loc = [System.Security.Cryptography.X509Certificates.StoreLocation]::$StoreLocation

            # Install the issuing CA chain into the machine trusted stores first, so the leaf
            # chains to trust. Self-signed certs → Root; the rest → intermediate CA store.
            if ($ChainPemB64) {
                $chainPem = [System.Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($ChainPemB64))
                $pattern  = '(?s)-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----'
                foreach ($m in [regex]::Matches($chainPem, $pattern)) {
                    $caCert = [System.Security.Cryptography.X509Certificates.X509Certificate2]::new(
                        [System.Text.Encoding]::ASCII.GetBytes($m.Value))
                    $isRoot   = $caCert.Subject -eq $caCert.Issuer
                    $caStoreN = if ($isRoot) { 'Root' } else { 'CA' }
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

            # Import PFX (leaf + key) into the LocalMachine store via Import-PfxCertificate.
            # We do NOT hand-roll X509Certificate2(...) + X509Store.Add: a manually-constructed
            # cert's private key is not reliably persisted into a machine-accessible CNG container,
            # so HTTP.sys later fails AddSslCertificate with 0x80070520 "A specified logon session
            # does not exist" (the key is tied to the now-gone WinRM logon session). Import-PfxCertificate
            # persists the key to the machine key store with correct ACLs so HTTP.sys can read it.
            $pfxBytes = [Convert]::FromBase64String($PfxB64)
            $pfxPath  = Join-Path $env:TEMP ("teldabex-" + [Guid]::NewGuid().ToString("N") + ".pfx")
            [System.IO.File]::WriteAllBytes($pfxPath, $pfxBytes)
            try {
                $storePath = "Cert:\$StoreLocation\$StoreName"
                if ($PfxPwd) {
                    $securePwd = ConvertTo-SecureString -String $PfxPwd -AsPlainText -Force
                    $imported  = Import-PfxCertificate -FilePath $pfxPath -CertStoreLocation $storePath -Password $securePwd -Exportable
                } else {
                    # Empty-password PFX (as stored by AcmeService): pass an empty SecureString.
                    $securePwd = New-Object System.Security.SecureString
                    $imported  = Import-PfxCertificate -FilePath $pfxPath -CertStoreLocation $storePath -Password $securePwd -Exportable
                }
            } finally {
                Remove-Item $pfxPath -Force -ErrorAction SilentlyContinue
            }

            # Import-PfxCertificate returns one object per cert in the PKCS#12 (the PFX may carry
            # the leaf AND chain certs), so $imported can be an array. Select the leaf — the only
            # entry with a private key — and take its single thumbprint as a scalar. (Comparing a
            # scalar thumbprint to an array later would fail the -eq match → spurious "not found".)
            $leaf  = @($imported) | Where-Object { $_.HasPrivateKey } | Select-Object -First 1
            if (-not $leaf) { $leaf = @($imported) | Select-Object -First 1 }
            $thumb = [string]$leaf.Thumbprint

            # Update IIS bindings
            Import-Module WebAdministration -ErrorAction Stop

            # Confirm the imported cert is present in the store before binding.
            $storeObj = [System.Security.Cryptography.X509Certificates.X509Store]::new($StoreName, $loc)
            $storeObj.Open([System.Security.Cryptography.X509Certificates.OpenFlags]::ReadOnly)
            $found    = $storeObj.Certificates | Where-Object { $_.Thumbprint -eq $thumb }
            $storeObj.Close()
            if (!$found) { throw "Cert $thumb not found in store after import" }

            Write-Output "OK:$thumb"

            # Rebind the imported certificate onto every selected site, independently — one site
            # failing (a typo'd name, a binding that no longer exists) must not stop the rest from
            # being applied, and the operator needs to know exactly which sites landed and which
            # didn't, not just "something failed".
            # @(...) forces array context — ConvertFrom-Json on a single-element JSON array can
            # otherwise return a bare PSCustomObject rather than a one-element array, which would
            # make $sites.Count and $sites[$i] silently do the wrong thing for exactly one site.
            # Measured live: @($SitesJson | ConvertFrom-Json) — @() wrapping the WHOLE pipeline in
            # one expression — silently collapses a multi-element JSON array into a SINGLE merged
            # object whose properties are themselves arrays (e.g. $sites[0].SiteName becomes an
            # Object[] of every site name concatenated), which is exactly what produced "Cannot
            # convert 'System.Object[]' to the type 'System.String'" against a real 6-site target.
            # Splitting into two statements — parse first, THEN wrap the resulting variable — does
            # not trigger it and reliably returns a real N-element array either way.
            $sitesRaw = $SitesJson | ConvertFrom-Json
            $sites = @($sitesRaw)
            for ($i = 0; $i -lt $sites.Count; $i++) {
                $s = $sites[$i]
                try {
                    $siteName = $s.SiteName
                    $bindIp   = $s.BindingIp
                    $port     = $s.BindingPort
                    $sniHost  = $s.SniHostHeader

                    # If an RD Gateway is co-located on this server, note its certificate BEFORE
                    # touching the IIS binding. Rebinding CLEARS it: they share the http.sys endpoint
                    # and rewriting the IIS binding invalidates the gateway's own record. Measured on
                    # a 2022 host running RD Web + RD Gateway — a plain IIS deployment to :443
                    # reported Success while the gateway's CertHash came back EMPTY, so RD Gateway
                    # Manager showed no certificate at all.
                    $gwPrior = Get-TeldaBexGatewayHash

                    # Remove existing HTTPS binding on same IP:Port (and SNI host, if any) so the
                    # re-create below picks up the new cert cleanly.
                    # Exact split-based match, not -like "*:${port}:*" — that wildcard matches ANY
                    # host header (or none) as long as the port appears somewhere in the string, so
                    # a site with BOTH a plain *:443: binding and an SNI *:443:host binding (a real,
                    # common shape — "keep every site's own binding" plus a catch-all default) can't
                    # be told apart by it. Measured live: this is exactly what let the plain binding's
                    # AddSslCertificate call below silently land on the WRONG binding object further
                    # down, leaving the non-SNI binding on its old certificate while every SNI binding
                    # correctly moved to the new one.
                    $existing = Get-WebBinding -Name $siteName -Protocol 'https' | Where-Object {
                        $parts = $_.bindingInformation -split ':', 3
                        $parts[1] -eq [string]$port -and $parts[2] -eq $sniHost
                    }
                    if ($existing) {
                        if ($sniHost) {
                            Remove-WebBinding -Name $siteName -Protocol 'https' -Port $port -IPAddress $bindIp -HostHeader $sniHost
                        } else {
                            Remove-WebBinding -Name $siteName -Protocol 'https' -Port $port -IPAddress $bindIp
                        }
                    }

                    # Create the new binding. With an SNI host header, SslFlags=1 (SNI); otherwise 0.
                    $sniFlag = if ($sniHost) { 1 } else { 0 }
                    if ($sniHost) {
                        New-WebBinding -Name $siteName -Protocol 'https' -Port $port -IPAddress $bindIp -HostHeader $sniHost -SslFlags $sniFlag | Out-Null
                    } else {
                        New-WebBinding -Name $siteName -Protocol 'https' -Port $port -IPAddress $bindIp -SslFlags $sniFlag | Out-Null
                    }

                    # Assign the certificate to the binding. Use the WebConfiguration binding object's
                    # AddSslCertificate(thumbprint, storeName) method rather than piping the cert into
                    # New-Item on the IIS:\SslBindings provider — that pipe throws a
                    # NullReferenceException ("Object reference not set to an instance of an object")
                    # on New-Item, and is fragile with SNI and 0.0.0.0 IPs. AddSslCertificate is
                    # SNI-aware and binds directly.
                    # Same exact-match reasoning as $existing above — this is the lookup that was
                    # actually landing on the wrong binding object for a plain (non-SNI) site entry
                    # sharing a port with an SNI one.
                    $binding = Get-WebBinding -Name $siteName -Protocol 'https' | Where-Object {
                        $parts = $_.bindingInformation -split ':', 3
                        $parts[1] -eq [string]$port -and $parts[2] -eq $sniHost
                    } | Select-Object -First 1
                    if (!$binding) { throw "HTTPS binding on port $port not found after creation" }
                    $binding.AddSslCertificate($thumb, $StoreName)

                    # Keep a co-located gateway's record consistent with what http.sys now serves.
                    # Aligns to $thumb rather than restoring $gwPrior: one endpoint serves one
                    # certificate, and restoring the old value made the wire serve the PREVIOUS cert —
                    # a deployment that reverts itself while reporting Success.
                    Sync-TeldaBexGatewayCertificate -Prior $gwPrior -Deployed $thumb

                    Write-Output "SITE_OK:${i}"
                } catch {
                    Write-Output "SITE_FAIL:${i}:$($_.Exception.Message)"
                }
            }

            # Remove old certificate from store once, after every site has been attempted (best-effort,
            # non-fatal). Whatever sites succeeded are already bound — removal of the old cert cannot
            # break them, and this must not depend on every site having succeeded.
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

        // Pass the old thumbprint so the script can remove the now-replaced cert.
        string oldThumb  = target.LastDeployedThumbprint ?? string.Empty;
        // All three conditions must hold. The flag must be on, a previous thumbprint must be
        // known, and it must differ from the new one, ignoring case. For example, an old value of
        // ab12 against a new value of AB12 gives false, so redeploying the same certificate never
        // deletes it. A null LastDeployedThumbprint has become empty above, which also gives
        // false.
        bool removeOld   = target.RemoveOldCertFromStore
                           && !string.IsNullOrEmpty(oldThumb)
                           && !string.Equals(oldThumb, material.Thumbprint, StringComparison.OrdinalIgnoreCase);

        // Logs each input to the removal decision alongside the result, so a run that kept or
        // removed the old certificate can be explained afterwards; an empty old thumbprint is
        // shown as (none).
        logger.LogDebug("IIS target {TargetId} removal: flag={Flag} oldThumb={Old} newThumb={New} willRemove={Will}",
            target.Id, target.RemoveOldCertFromStore, oldThumb.Length > 0 ? oldThumb : "(none)", material.Thumbprint, removeOld);

        // Serialize only the fields the script needs — the full config carries an
        // encrypted password that must never be written into plain remote script text.
        string sitesJson = JsonSerializer.Serialize(sites.Select(s => new
        {
            SiteName      = s.SiteName,
            BindingIp     = s.BindingIp,
            BindingPort   = s.BindingPort,
            SniHostHeader = s.SniHostHeader ?? string.Empty,
        }));

        // Literal variable assignments prepended to the script, each value written
        // as a single-quoted PowerShell string.
        string scriptParams =
            $"$PfxB64        = '{EscapePsLiteral(pfxB64)}'\n" +
            $"$ChainPemB64   = '{EscapePsLiteral(chainB64)}'\n" +
            $"$PfxPwd        = '{EscapePsLiteral(material.PfxPassword)}'\n" +
            $"$StoreName     = '{EscapePsLiteral(cfg.StoreName)}'\n" +
            $"$StoreLocation = '{EscapePsLiteral(cfg.StoreLocation)}'\n" +
            $"$SitesJson     = '{EscapePsLiteral(sitesJson)}'\n" +
            $"$Thumbprint    = '{EscapePsLiteral(material.Thumbprint ?? string.Empty)}'\n" +
            $"$OldThumbprint = '{EscapePsLiteral(oldThumb)}'\n" +
            $"$RemoveOldCert = ${(removeOld ? "true" : "false")}";

        // Gateway helpers are defined before the main script so the per-site loop can
        // read and align the certificate of a co-located RD Gateway.
        string gwHelpers = """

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


            """;

        // The order matters because PowerShell runs the text top to bottom. The parameter
        // assignments must exist before the helpers and main body read them, and the helper
        // functions must be defined before the per-site loop calls Get-TeldaBexGatewayHash and
        // Sync-TeldaBexGatewayCertificate. The newline keeps the final $RemoveOldCert assignment,
        // which has no trailing newline, off the first helper line.
        string fullScript = scriptParams + "\n" + gwHelpers + ps;

        // Wraps the remote call and all output parsing, so an exception from either ends in the
        // catch below as a single failure rather than a partial result.
        try
        {
            // Runs the whole script in one session with a 120-second limit, passing the config's
            // host, port and certificate-error setting together with the decrypted password. The
            // returned text is the script's combined output, which everything below parses line by
            // line.
            var output = await WinRmHelper.InvokeAsync(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors,
                cfg.Username, password, fullScript,
                TimeSpan.FromSeconds(120), ct);

            // Require the thumbprint sentinel or an OK: line in the output.
            var expected = $"OK:{material.Thumbprint}";
            // Passes when the output holds the exact OK:<thumbprint> line or any text containing
            // OK:. The comparison ignores case, so a thumbprint printed in another case still
            // matches. Only output with neither is treated as the import never being confirmed.
            if (!output.Contains(expected, StringComparison.OrdinalIgnoreCase)
                && !output.Contains("OK:", StringComparison.OrdinalIgnoreCase))
            {
                // Logs the full trimmed output at error level, because the remote markers in it
                // are the only record of how far the script got.
                logger.LogError("IIS import to {Host} did not return success sentinel. Output: {Output}", cfg.Host, output.Trim());
                // The returned message also carries the raw output, so the operator sees the
                // remote error text without needing the server log.
                return Fail("IIS deployment did not confirm success — remote script produced no OK sentinel. Output: " + output.Trim());
            }

            // Holds the DescribeSite text of each site that reported SITE_OK, kept in output
            // order.
            var succeeded = new List<string>();
            // Pairs each failed site's description with the exception message the script printed
            // after its index.
            var failed    = new List<(string Site, string Reason)>();
            // Splitting on '\n' alone leaves a trailing '\r' on lines from CRLF output; the Trim
            // on the next line removes it, so the prefix and index parsing work either way.
            foreach (var raw in output.Split('\n'))
            {
                // Trimming also drops leading whitespace, so a marker still matches when the
                // remote host indents its output.
                var line = raw.Trim();
                // The number after SITE_OK: is the loop index into the serialized sites array,
                // which was built from sites in the same order. A line whose index does not parse
                // or falls outside 0..Count-1 is ignored, not counted as a success.
                if (line.StartsWith("SITE_OK:", StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(line["SITE_OK:".Length..], out var okIdx)
                    && okIdx >= 0 && okIdx < sites.Count)
                {
                    // Maps the index back to the configured site, so the report names the site,
                    // IP, port and SNI host rather than a bare number.
                    succeeded.Add(DescribeSite(sites[okIdx]));
                }
                else if (line.StartsWith("SITE_FAIL:", StringComparison.OrdinalIgnoreCase))
                {
                    // For SITE_FAIL:2:Cannot find site, rest is 2:Cannot find site.
                    var rest = line["SITE_FAIL:".Length..];
                    // Takes the first colon only, so a reason that itself contains colons stays
                    // whole in the text after it.
                    var colon = rest.IndexOf(':');
                    // colon > 0 requires at least one character of index. In the example the colon
                    // is at 1, failIdx parses to 2, and the index must be in range or the line is
                    // dropped.
                    if (colon > 0
                        && int.TryParse(rest[..colon], out var failIdx)
                        && failIdx >= 0 && failIdx < sites.Count)
                    {
                        // Records the reason as everything after the first colon; in the example
                        // that is Cannot find site.
                        failed.Add((DescribeSite(sites[failIdx]), rest[(colon + 1)..]));
                    }
                }
            }

            // Every site produced no outcome at all — not even a SITE_OK/SITE_FAIL line —
            // which means the site-binding phase of the script never got as far as reporting
            // anything (e.g. a failure before the loop was reached). Report that as a genuine
            // deployment failure rather than as "partial success with 0 sites".
            if (succeeded.Count == 0 && failed.Count == 0)
            {
                // An OK: line may already have been seen here, meaning the certificate was
                // imported but no site loop outcome was printed, so the log records the site count
                // and raw output for diagnosis.
                logger.LogError("IIS deployment to {Host} produced no per-site outcome for {Count} site(s). Output: {Output}", cfg.Host, sites.Count, output.Trim());
                // Returned as a hard failure, so a run whose loop never reported is not mistaken
                // for a partial success with zero sites.
                return Fail($"IIS deployment did not report an outcome for any of the {sites.Count} configured site(s). Output: {output.Trim()}");
            }

            // Logs only site descriptions for failures; the reasons go into the returned message
            // below.
            logger.LogInformation(
                "IIS deployment to {Host} — succeeded: {Succeeded}; failed: {Failed}",
                cfg.Host, string.Join(", ", succeeded), string.Join(", ", failed.Select(f => f.Site)));

            // Success is all-or-nothing per run: a deployment where any one site failed is
            // reported as failed, even if the rest succeeded — the detailed message still
            // spells out exactly which sites landed and which didn't.
            var sb = new StringBuilder();
            // The wording depends on whether any site succeeded. With sites A, B and C where C
            // fails, the message is Deployed to IIS site(s) on host: A, B (CA chain installed to
            // trusted stores). followed by the FAILED clause for C, and the result is still a
            // failure. With none succeeding, the message instead says the certificate was imported
            // but no binding landed.
            sb.Append(succeeded.Count > 0
                ? $"Deployed to IIS site(s) on {cfg.Host}: {string.Join(", ", succeeded)} (CA chain installed to trusted stores)."
                : $"Certificate imported on {cfg.Host}, but no site binding succeeded.");
            // Reasons are joined with semicolons, since each reason may itself contain commas.
            if (failed.Count > 0)
                sb.Append($" {failed.Count} site binding(s) FAILED: {string.Join("; ", failed.Select(f => $"{f.Site}: {f.Reason}"))}.");

            // RD Gateway shares this HTTPS endpoint. Reaching here with RDGW_ALIGNED is
            // the "Success" that the WIRE contradicted: http.sys had moved to our deployed
            // certificate while the gateway's record still named the old one. Say so.
            if (output.Contains("RDGW_ALIGNED:", StringComparison.OrdinalIgnoreCase))
            {
                // RDGW_ALIGNED: is printed only after SetCertificate succeeded and a re-read of
                // CertHash matched the deployed thumbprint. RDGW_ALIGN_FAILED does not contain
                // this substring, so the two checks cannot both match the same marker. When
                // several sites produced different outcomes, this branch wins.
                sb.Append(" A co-located RD Gateway shares this HTTPS endpoint, so its certificate record was moved onto the deployed certificate — one endpoint can only serve one certificate.");
            }
            else if (output.Contains("RDGW_ALIGN_FAILED", StringComparison.OrdinalIgnoreCase))
            {
                // Logged as a warning with the full output, since that output holds either the
                // wanted and actual hashes or the exception text from the helper.
                logger.LogWarning("IIS deployment to {Host} displaced a co-located RD Gateway certificate and could not align it. Output: {Output}", cfg.Host, output.Trim());
                // The gateway's record is left as the rebind left it, so the message tells the
                // operator how to set it again by hand.
                sb.Append(" WARNING: a co-located RD Gateway's certificate record was displaced by the IIS rebind and could NOT be updated — set it again in RD Gateway Manager, or re-run the RD Gateway deployment target.");
            }

            // Success means no site failed. The error slot stays null here even on failure,
            // because the per-site detail in the message already names what went wrong.
            return new ExecutorResult(failed.Count == 0, null, sb.ToString());
        }
        catch (Exception ex)
        {
            // Catches everything, including timeouts, remote errors and a cancellation from ct.
            // Each is logged with its exception and returned as a failure instead of being
            // rethrown.
            logger.LogError(ex, "IIS deployment to {Host} failed", cfg.Host);
            // Only ex.Message reaches the result; the stack trace stays in the log.
            return Fail("IIS deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Human-readable identifier for a target IIS site binding, used in success/failure
    /// reporting: site name, IP:port, and SNI host header if one is configured.
    /// </summary>
    private static string DescribeSite(IisSiteBinding s)
    {
        // Null and empty are treated alike, matching the sites JSON where a null SniHostHeader is
        // sent as empty and the script treats an empty host as no SNI. For example, site Shop on *
        // port 443 with SNI host h1 becomes 'Shop' (*:443, SNI h1).
        if (!string.IsNullOrEmpty(s.SniHostHeader))
            return $"'{s.SiteName}' ({s.BindingIp}:{s.BindingPort}, SNI {s.SniHostHeader})";
        // Without a host header, the same site is described as 'Shop' (*:443).
        return $"'{s.SiteName}' ({s.BindingIp}:{s.BindingPort})";
    }

    /// <summary>
    /// Failure results carry the message in the error slot and null details, the reverse of the
    /// success path, which puts its text in the details slot.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);

    // Internal so the unit tests can verify PowerShell string escaping directly — any value
    // that reaches this helper is interpolated into a single-quoted PS string literal on a
    // remote machine, so a missed quote here is a remote-code-execution vector.
    internal static string EscapePsLiteral(string s) => s.Replace("'", "''");
}
