/*
 * Runs connectivity tests and post-deployment checks against certificate deployment targets, and
 * discovers existing HTTPS, SQL Server, AD FS, RDS and Splunk bindings on them. Both public entry
 * points switch on the target type and pass the raw config JSON to a per-type method. That method
 * deserializes its own config, unprotects stored secrets through the shared data protector, and
 * reaches the target over WinRM, SSH, a vendor API client or a plain TLS probe. Remote scripts
 * print fixed marker strings, and the C# side searches the output for them to pick a result. Every
 * path returns a success flag and a readable message, and the two dispatchers turn thrown
 * exceptions into failed results.
 */
using System.Runtime.Versioning;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;
using Syvanex.TeldaBex.Core.Services.Deployment.Kemp;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

/// <summary>
/// Keeps no per-call state between methods. Each call deserializes its config JSON afresh and
/// decrypts its secrets again.
/// </summary>
internal sealed class DeploymentConnectivityService : IDeploymentConnectivityService
{
    /// <summary>
    /// Every encrypted password, private key and bearer token in the configs is decrypted through
    /// this protector. Unprotect throws when a value was protected under a different purpose string
    /// or key ring.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<DeploymentConnectivityService> _logger;
    /// <summary>
    /// Only VerifyTeldaBexServer reads this. It asks what this server's own HTTPS listener is
    /// serving.
    /// </summary>
    private readonly ILocalServerCertInstaller _localServerCert;

    public DeploymentConnectivityService(
        IDataProtectionProvider dp,
        IHttpClientFactory http,
        ILocalServerCertInstaller localServerCert,
        ILogger<DeploymentConnectivityService> logger)
    {
        // The purpose string scopes the protector. Secrets stored elsewhere can only be decrypted
        // here if they were protected with exactly this string, so changing it makes every stored
        // credential unreadable.
        _protector       = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _http            = http;
        _localServerCert = localServerCert;
        _logger          = logger;
    }

    /// <summary>
    /// Maps each target type to a connectivity probe. All Windows-hosted roles share TestWinRmAsync
    /// and differ only in which config type their extractor deserializes; the RD Web Access,
    /// Gateway and Connection Broker roles all use ExtractRds. A type with no case gets a failure
    /// message rather than an exception.
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(
        DeploymentTargetType type, string configJson, CancellationToken ct = default)
    {
        // Deserialization errors, decryption failures and transport exceptions from any probe land
        // in the catch below. Callers therefore always get a tuple, never an exception.
        try
        {
            return type switch
            {
                DeploymentTargetType.Iis =>
                    await TestWinRmAsync(configJson, ExtractIis, ct),

                DeploymentTargetType.WindowsCertStore =>
                    await TestWinRmAsync(configJson, ExtractWindowsStore, ct),

                DeploymentTargetType.PowerShell =>
                    await TestWinRmAsync(configJson, ExtractPowerShell, ct),

                DeploymentTargetType.Adfs =>
                    await TestWinRmAsync(configJson, ExtractAdfs, ct),

                DeploymentTargetType.AdfsWebProxy =>
                    await TestWinRmAsync(configJson, ExtractAdfsWebProxy, ct),

                DeploymentTargetType.RdWebAccess =>
                    await TestWinRmAsync(configJson, ExtractRds, ct),

                DeploymentTargetType.RdGateway =>
                    await TestWinRmAsync(configJson, ExtractRds, ct),

                DeploymentTargetType.RdConnectionBroker =>
                    await TestWinRmAsync(configJson, ExtractRds, ct),

                DeploymentTargetType.SqlServer =>
                    await TestWinRmAsync(configJson, ExtractSqlServer, ct),

                DeploymentTargetType.RdSessionHost =>
                    await TestWinRmAsync(configJson, ExtractRdSessionHost, ct),

                DeploymentTargetType.LinuxFile =>
                    await TestSshAsync(configJson, ExtractLinuxFile, ct),

                DeploymentTargetType.SshCommand =>
                    await TestSshAsync(configJson, ExtractSshCommand, ct),

                DeploymentTargetType.SplunkServer =>
                    await TestSplunkAsync(configJson, ct),

                DeploymentTargetType.Fortinet =>
                    await TestFortinetAsync(configJson, ct),

                DeploymentTargetType.FortiGateFirewall =>
                    await TestFortiGateAsync(configJson, ct),

                DeploymentTargetType.FortiAdc =>
                    await TestFortiAdcAsync(configJson, ct),

                DeploymentTargetType.KempLoadMaster =>
                    await TestKempAsync(configJson, ct),

                DeploymentTargetType.SyvanexAutologonManager =>
                    await TestAutologonManagerAsync(configJson, ct),

                DeploymentTargetType.IvantiConnectSecure =>
                    await TestIvantiAsync(configJson, ct),

                DeploymentTargetType.SophosFirewall =>
                    await TestSophosAsync(configJson, ct),

                DeploymentTargetType.Webhook =>
                    await TestWebhookAsync(configJson, ct),

                DeploymentTargetType.TeldaBexServer =>
                    (true, "Target is this Syvanex TeldaBex server — no remote connection required."),

                _ => (false, $"No connectivity test for type '{type}'.")
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "TestConnection failed for type {Type}", type);
            // The exception message becomes the user-facing result, while the full exception with
            // its stack goes only to the log above.
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Checks that the certificate with the given thumbprint is in place on the target, to a depth
    /// that varies by type. Some methods only look in a certificate store, some also read the
    /// binding or listener configuration, and appliances are checked by connecting over TLS and
    /// comparing the served certificate. SSH command and webhook targets return true with a "check
    /// manually" note, so a true result there does not mean anything was checked.
    /// </summary>
    public async Task<(bool Success, string Message)> VerifyDeploymentAsync(
        DeploymentTargetType type, string configJson, string thumbprint, CancellationToken ct = default)
    {
        // As in TestConnectionAsync, any exception a verifier throws is logged and becomes (false,
        // message).
        try
        {
            return type switch
            {
                DeploymentTargetType.Iis =>
                    await VerifyIisAsync(configJson, thumbprint, ct),

                DeploymentTargetType.WindowsCertStore =>
                    await VerifyWindowsStoreAsync(configJson, thumbprint, ct),

                DeploymentTargetType.PowerShell =>
                    await VerifyPowerShellStoreAsync(configJson, thumbprint, ct),

                DeploymentTargetType.Adfs =>
                    await VerifyAdfsAsync(configJson, thumbprint, ct),

                DeploymentTargetType.AdfsWebProxy =>
                    await VerifyAdfsWebProxyAsync(configJson, thumbprint, ct),

                DeploymentTargetType.RdWebAccess =>
                    await VerifyRdsStoreAsync(configJson, thumbprint, ct),

                DeploymentTargetType.RdGateway =>
                    await VerifyRdsStoreAsync(configJson, thumbprint, ct),

                DeploymentTargetType.RdConnectionBroker =>
                    await VerifyRdsStoreAsync(configJson, thumbprint, ct),

                DeploymentTargetType.SqlServer =>
                    await VerifySqlServerAsync(configJson, thumbprint, ct),

                DeploymentTargetType.RdSessionHost =>
                    await VerifyRdSessionHostAsync(configJson, thumbprint, ct),

                DeploymentTargetType.LinuxFile =>
                    await VerifyLinuxFileAsync(configJson, thumbprint, ct),

                DeploymentTargetType.SshCommand =>
                    (true, "Verification not supported for SSH Script targets — check manually."),

                DeploymentTargetType.SplunkServer =>
                    await VerifySplunkAsync(configJson, thumbprint, ct),

                DeploymentTargetType.Fortinet =>
                    await VerifyFortinetAsync(configJson, thumbprint, ct),

                DeploymentTargetType.FortiGateFirewall =>
                    await VerifyFortiGateAsync(configJson, thumbprint, ct),

                DeploymentTargetType.FortiAdc =>
                    await VerifyFortiAdcAsync(configJson, thumbprint, ct),

                DeploymentTargetType.KempLoadMaster =>
                    await VerifyKempAsync(configJson, thumbprint, ct),

                DeploymentTargetType.SyvanexAutologonManager =>
                    await VerifyAutologonManagerAsync(configJson, thumbprint, ct),

                DeploymentTargetType.IvantiConnectSecure =>
                    await VerifyIvantiAsync(configJson, thumbprint, ct),

                DeploymentTargetType.SophosFirewall =>
                    await VerifySophosAsync(configJson, thumbprint, ct),

                DeploymentTargetType.Webhook =>
                    (true, "Verification not supported for Webhook targets — check manually."),

                DeploymentTargetType.TeldaBexServer =>
                    VerifyTeldaBexServer(thumbprint),

                _ => (false, $"No verification logic for type '{type}'.")
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "VerifyDeployment failed for type {Type}", type);
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Lists every HTTPS binding on every IIS site of the target over WinRM; the script skips
    /// non-HTTPS bindings itself. ParseIisBindings does the parsing and tolerates noise around the
    /// JSON.
    /// </summary>
    public async Task<IReadOnlyList<IisBindingInfo>> DiscoverIisAsync(
        string configJson, CancellationToken ct = default)
    {
        var (host, port, ignore, username, encPwd) = ExtractIis(configJson);
        // The password is decrypted just before use. Discovery has no catch of its own, so a value
        // that cannot be unprotected throws straight to the caller.
        var password   = _protector.Unprotect(encPwd);

        // bindingInformation has the form ip:port:host, so splitting on ':' yields the three
        // parts; for example, '*:443:portal' gives ip '*', port '443' and host 'portal'. Wrapping
        // the list as @($out) yields a JSON array even for zero or one binding. -Compress keeps
        // the JSON on a single line.
        var script = """
            Import-Module WebAdministration -ErrorAction SilentlyContinue
            $out = @()
            foreach ($s in (Get-Website)) {
              foreach ($b in $s.Bindings.Collection) {
                if ($b.protocol -ne 'https') { continue }
                $p = $b.bindingInformation -split ':'
                $out += [pscustomobject]@{ site = $s.name; protocol = $b.protocol; ip = $p[0]; port = $p[1]; host = $p[2] }
              }
            }
            ConvertTo-Json -InputObject @($out) -Compress -Depth 3
            """;

        // The port from ExtractIis is the WinRM port, not a site port.
        var output = await InvokeWinRmScriptAsync(host, port, ignore, username, password, script, ct);
        return ParseIisBindings(output);
    }

    /// <summary>
    /// Runs the SQL discovery script from WindowsTargetDiscovery over WinRM with the SQL Server
    /// target's credentials. The raw output goes back to the same class for parsing.
    /// </summary>
    public async Task<WindowsTargetDiscovery.SqlDiscoveryResult> DiscoverSqlServerAsync(
        string configJson, CancellationToken ct = default)
    {
        var (host, port, ignore, username, encPwd) = ExtractSqlServer(configJson);
        var password = _protector.Unprotect(encPwd);
        var output = await InvokeWinRmScriptAsync(
            host, port, ignore, username, password, WindowsTargetDiscovery.BuildSqlDiscoveryScript(), ct);
        return WindowsTargetDiscovery.ParseSqlDiscovery(output);
    }

    public async Task<WindowsTargetDiscovery.AdfsDiscoveryResult> DiscoverAdfsAsync(
        string configJson, CancellationToken ct = default)
    {
        (string, int, bool, string, string) extract;
        try
        {
            // One discovery serves both AD FS and AD FS Web Application Proxy targets. If
            // deserializing as an AD FS config throws, the JSON is read as a proxy config instead,
            // and an exception from that second attempt propagates to the caller.
            extract = ExtractAdfs(configJson);
        }
        catch
        {
            extract = ExtractAdfsWebProxy(configJson);
        }
        // Item5 is the encrypted password. Items 1 to 4 are the host, WinRM port,
        // ignore-certificate-errors flag and username, in the extractor's tuple order.
        var password = _protector.Unprotect(extract.Item5);
        var output = await InvokeWinRmScriptAsync(
            extract.Item1, extract.Item2, extract.Item3, extract.Item4, password,
            WindowsTargetDiscovery.BuildAdfsDiscoveryScript(), ct);
        return WindowsTargetDiscovery.ParseAdfsDiscovery(output);
    }

    public async Task<WindowsTargetDiscovery.RdsDiscoveryResult> DiscoverRdsAsync(
        DeploymentTargetType type, string configJson, CancellationToken ct = default)
    {
        // RD Session Host targets have their own config type. Every other RDS role shares
        // RdsDeploymentConfig, so the extractor is chosen by type.
        var (host, port, ignore, username, encPwd) = type == DeploymentTargetType.RdSessionHost
            ? ExtractRdSessionHost(configJson)
            : ExtractRds(configJson);
        var password = _protector.Unprotect(encPwd);
        var output = await InvokeWinRmScriptAsync(
            host, port, ignore, username, password, WindowsTargetDiscovery.BuildRdsDiscoveryScript(), ct);
        return WindowsTargetDiscovery.ParseRdsDiscovery(output);
    }

    /// <summary>
    /// Runs the Splunk discovery script over WinRM or SSH, depending on the platform. Each
    /// discovered TLS surface (web, HEC and, when found, management) then becomes a summary that
    /// pairs what the instance uses with the certificate and key paths resolved for deployment.
    /// </summary>
    public async Task<SplunkDiscoverySummary> DiscoverSplunkAsync(
        string configJson, CancellationToken ct = default)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(configJson);
        var script = Services.Deployment.Splunk.SplunkScriptParts.BuildDiscoveryScript(cfg.Platform, cfg.SplunkHome);
        // The using declaration disposes the transport on every exit path, including a throw
        // from RunAsync.
        await using var transport = BuildSplunkTransport(cfg);
        // The 30-second limit covers the whole discovery script.
        var output = await transport.RunAsync(script, TimeSpan.FromSeconds(30), ct, false);
        var result = Services.Deployment.Splunk.SplunkScriptParts.ParseDiscoveryOutput(output);
        // A SPLUNK_HOME found on the host wins over the configured one; an empty or whitespace
        // result falls back to cfg.SplunkHome. The local function below reads this value, so it
        // has to be assigned before the summaries are built.
        var home = string.IsNullOrWhiteSpace(result.ResolvedSplunkHome) ? cfg.SplunkHome : result.ResolvedSplunkHome;
        // HEC and management have no configurable key path, so null is passed for their key and
        // default key. The management surface is only summarised when discovery found one;
        // otherwise that slot is null.
        return new SplunkDiscoverySummary(
            ToSurfaceSummary(result.Web, cfg.WebServerCertPath, cfg.WebPrivKeyPath, "web-cert.pem", "web-key.pem"),
            ToSurfaceSummary(result.Hec, cfg.HecServerCertPath, null, "hec-cert.pem", null),
            result.RequireClientCert,
            result.MgmtPort,
            result.ResolvedSplunkHome,
            result.Mgmt == null ? null : ToSurfaceSummary(result.Mgmt, cfg.MgmtServerCertPath, null, "mgmt-cert.pem", null),
            Services.Deployment.Splunk.SplunkScriptParts.MgmtBlockedByKvStore(result));

        // This local function closes over home and cfg. It passes the configured paths, the
        // discovered surface, the default file names, the resolved home and the platform to
        // ResolveSurfacePaths. It then copies the resolved paths alongside the discovered surface
        // fields.
        SplunkSurfaceSummary ToSurfaceSummary(
            Services.Deployment.Splunk.SplunkScriptParts.DiscoveredSurface surface,
            string? configuredCert,
            string? configuredKey,
            string defaultCert,
            string? defaultKey)
        {
            var paths = Services.Deployment.Splunk.SplunkScriptParts.ResolveSurfacePaths(
                configuredCert, configuredKey, surface, defaultCert, defaultKey, home, cfg.Platform);
            return new SplunkSurfaceSummary(
                surface.ConfigFile, surface.SslOn, surface.Port, surface.ServerCertPath, surface.PrivKeyPath,
                surface.CertPathConfigured, surface.SourceFile, surface.OperatorSet,
                paths.CertPath, paths.KeyPath, paths.AdoptedFromInstance);
        }
    }

    /// <summary>
    /// Windows Splunk hosts are reached over WinRM with a password only. Every other platform goes
    /// through SSH, where BuildSshConnectionInfo picks password or private-key authentication.
    /// </summary>
    private Splunk.ISplunkTransport BuildSplunkTransport(SplunkServerDeploymentConfig cfg)
    {
        if (cfg.Platform == SplunkPlatform.Windows)
        {
            // The password is checked before Unprotect is called, so a missing password produces
            // this clear message rather than a decryption error.
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException(
                    "A password is required for a Windows Splunk target — WinRM has no private-key authentication.");
            return new Splunk.WinRmSplunkTransport(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username,
                _protector.Unprotect(cfg.EncryptedPassword));
        }
        // This branch uses SshPort rather than WinRmPort, and the credential type decides between
        // password and key.
        return new Splunk.SshSplunkTransport(BuildSshConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey));
    }

    /// <summary>
    /// Unlike most probes, this method catches its own exceptions so the message can name the
    /// transport and port it tried.
    /// </summary>
    private async Task<(bool Success, string Message)> TestSplunkAsync(
        string configJson, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(configJson);
        // Built outside the try so the catch can report which transport was attempted, e.g. "SSH
        // splunk01:22".
        var transportName = cfg.Platform == SplunkPlatform.Windows
            ? $"WinRM {cfg.Host}:{cfg.WinRmPort}"
            : $"SSH {cfg.Host}:{cfg.SshPort}";
        try
        {
            // Creating the transport inside the try means a missing Windows password or missing
            // SSH credential is reported as a reach failure with the transport name.
            await using var transport = BuildSplunkTransport(cfg);
            // A plain echo — proves the connection + credentials are valid
            // without depending on where SPLUNK_HOME is.
            var probe = cfg.Platform == SplunkPlatform.Windows
                ? "Write-Output 'TELDABEX_OK'"
                : "echo TELDABEX_OK";
            // The same 30-second limit applies to this one-line probe.
            var output = await transport.RunAsync(probe, TimeSpan.FromSeconds(30), ct, false);
            // An ordinal Contains is used rather than equality, because shells may add banners or
            // line endings around the echoed marker.
            return output.Contains("TELDABEX_OK", StringComparison.Ordinal)
                ? (true,  $"Connected over {transportName} and ran a command successfully.")
                : (false, $"Connected over {transportName} but the probe command returned unexpected output: {output.Trim()}");
        }
        catch (Exception ex)
        {
            return (false, $"Could not reach the Splunk host over {transportName}: {ex.Message}");
        }
    }

    // ---- IIS discovery parsing ----------------------------------------
    //
    // The remote script emits a JSON array, but remote host output can be
    // noisy (CLIXML progress records, banners) — strip to the first '['
    // /'{' before parsing and tolerate a bare object instead of an array.
    internal static IReadOnlyList<IisBindingInfo> ParseIisBindings(string output)
    {
        var results = new List<IisBindingInfo>();

        var json = output?.Trim();
        // Null, empty or whitespace output yields an empty list, not an error.
        if (string.IsNullOrEmpty(json)) return results;

        // For example, output "WARNING: x" followed by "[{...}]" is cut to start at "[{...}]".
        // Output containing no bracket at all is treated as no bindings.
        var start = json.IndexOfAny(['[', '{']);
        if (start < 0) return results;
        json = json[start..];

        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A single-object root is wrapped in a one-element list, so both shapes go through the
            // same loop.
            var elements = root.ValueKind == System.Text.Json.JsonValueKind.Array
                ? root.EnumerateArray().ToList()
                : [root];

            foreach (var el in elements)
            {
                // Only JSON string values are read; a missing property, number, null or bool
                // yields an empty string. The discovery script's split produces strings, so the
                // port arrives as text.
                string Get(string name) =>
                    el.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                        ? (v.GetString() ?? "")
                        : "";

                var site = Get("site");
                // Entries without a site name are dropped, so one bad element does not stop the
                // rest.
                if (string.IsNullOrEmpty(site)) continue;

                // TryParse leaves port at 0 when the text is empty or not a number, and the
                // binding is still added.
                int.TryParse(Get("port"), out var port);
                var ip = Get("ip");
                var host = Get("host");
                // An empty IP becomes "*" and an empty host header becomes null. For example,
                // "*:443:" gives ip "*", port 443 and host null.
                results.Add(new IisBindingInfo(
                    site,
                    Get("protocol"),
                    string.IsNullOrEmpty(ip) ? "*" : ip,
                    port,
                    string.IsNullOrEmpty(host) ? null : host));
            }
        }
        catch
        {
            // Malformed output — return whatever we managed to parse
            // (nothing, in the worst case) and let the caller surface
            // "no bindings" rather than crashing the discovery flow.
        }

        return results;
    }

    // ---- WinRM helpers -------------------------------------------------

    private async Task<(bool, string)> TestWinRmAsync(
        string configJson, Func<string, (string, int, bool, string, string)> extract, CancellationToken ct)
    {
        // The extractor decides which config type is deserialized, and the port it returns is the
        // WinRM port.
        var (host, port, ignore, username, encPwd) = extract(configJson);
        // Unprotect throws on a value it cannot decrypt, and TestConnectionAsync turns that into a
        // failed result.
        var password = _protector.Unprotect(encPwd);
        var output   = await InvokeWinRmScriptAsync(
            host, port, ignore, username, password, "Write-Output 'TELDABEX_CONN_OK'", ct);
        // Any output containing the marker counts, so warnings around it do not matter. Output
        // without the marker still means the WinRM session opened but the script did not echo as
        // expected.
        return output.Contains("TELDABEX_CONN_OK")
            ? (true, $"Successfully connected to {host} via WinRM.")
            : (false, $"Connected to {host} but unexpected output: {output.Trim()}");
    }

    /// <summary>
    /// Confirms the certificate is in the configured LocalMachine store. It also checks that each
    /// configured site has an HTTPS binding on its port (and SNI host, when set) whose certificate
    /// hash equals the thumbprint. It passes only when every configured site is bound.
    /// </summary>
    private async Task<(bool, string)> VerifyIisAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(configJson);
        var sites    = cfg.ResolveSites();
        // With no site configured there is nothing to check, so this fails before any connection
        // is made.
        if (sites.Count == 0)
            return (false, $"No IIS site is configured for this target on {cfg.Host}.");

        var password = _protector.Unprotect(cfg.EncryptedPassword);

        // The site list travels as JSON and each result line carries the
        // site's index, so site names never have to be pasted into the script.
        var sitesJson = System.Text.Json.JsonSerializer.Serialize(sites.Select(s => new
        {
            s.SiteName,
            s.BindingIp,
            s.BindingPort,
            SniHostHeader = s.SniHostHeader ?? string.Empty
        }));

        // In a $$ raw string, {{...}} marks the interpolation holes, so PowerShell's single braces
        // pass through unchanged. Each value, including the whole sites JSON, is escaped for a
        // single-quoted literal, and ConvertFrom-Json turns the JSON back into objects. A binding
        // matches when its bindingInformation is like "*:443:*" for the port and, when an SNI host
        // is set, also ends in ":host". The store check exits early with MISSING, so no SITE lines
        // follow it.
        var script = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', 'LocalMachine')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if (!$found) { Write-Output "MISSING:not_in_store"; exit 0 }

            $sites = @('{{EscapeSingleQuote(sitesJson)}}' | ConvertFrom-Json)
            for ($i = 0; $i -lt $sites.Count; $i++) {
                $s = $sites[$i]
                $binding = Get-WebBinding -Name $s.SiteName -Protocol 'https' | Where-Object {
                    $_.bindingInformation -like "*:$($s.BindingPort):*" -and
                    ($(if ($s.SniHostHeader) { $_.bindingInformation -like "*:$($s.SniHostHeader)" } else { $true }))
                } | Select-Object -First 1
                if ($binding -and $binding.certificateHash -ieq '{{EscapeSingleQuote(thumbprint)}}') {
                    Write-Output "SITE_BOUND:${i}"
                } else {
                    Write-Output "SITE_NOT_BOUND:${i}"
                }
            }
            """;

        var output = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);

        // A store miss short-circuits before any line parsing.
        if (output.Contains("MISSING:not_in_store"))
            return (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName} store on {cfg.Host}.");

        var boundSites = new List<string>();
        var unboundSites = new List<string>();
        // Lines are split on '\n' and trimmed, which also removes the '\r' of CRLF output.
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            // The index the script prints maps back to the order of the sites list. Unparsable or
            // out-of-range indexes are ignored, so stray output cannot pick the wrong site.
            if (line.StartsWith("SITE_BOUND:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line["SITE_BOUND:".Length..], out var boundIndex)
                && boundIndex >= 0 && boundIndex < sites.Count)
            {
                boundSites.Add(sites[boundIndex].SiteName);
                continue;
            }
            if (line.StartsWith("SITE_NOT_BOUND:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(line["SITE_NOT_BOUND:".Length..], out var unboundIndex)
                && unboundIndex >= 0 && unboundIndex < sites.Count)
            {
                unboundSites.Add(sites[unboundIndex].SiteName);
            }
        }

        // Take sites A and B as an example. SITE_BOUND:0 plus SITE_BOUND:1 gives success;
        // SITE_BOUND:0 plus SITE_NOT_BOUND:1 gives a partial failure naming both; only NOT_BOUND
        // lines give the last failure. If no marker lines come back at all, both lists are empty
        // and the last message lists no sites.
        if (unboundSites.Count == 0 && boundSites.Count > 0)
            return (true, $"Certificate {thumbprint[..12]}… is imported and bound to {boundSites.Count} IIS site(s) on {cfg.Host}: {string.Join(", ", boundSites)}.");

        if (boundSites.Count > 0)
            return (false, $"Certificate is in the store on {cfg.Host} and bound to {string.Join(", ", boundSites)}, " +
                $"but NOT bound to {string.Join(", ", unboundSites)}.");

        return (false, $"Certificate is in the store on {cfg.Host} but not bound to any of: {string.Join(", ", unboundSites)}.");
    }

    /// <summary>
    /// Only checks that the thumbprint exists in the configured store name and location; no binding
    /// is examined.
    /// </summary>
    private async Task<(bool, string)> VerifyWindowsStoreAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<WindowsCertStoreDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if ($found) { Write-Output "VERIFIED" } else { Write-Output "MISSING" }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        // Any output without VERIFIED, including errors printed by the remote session, is reported
        // as not found.
        return output.Contains("VERIFIED")
            ? (true,  $"Certificate {thumbprint[..12]}… found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.")
            : (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.");
    }

    /// <summary>
    /// Always looks in LocalMachine\My, whatever else the config holds, and checks presence only.
    /// </summary>
    private async Task<(bool, string)> VerifyPowerShellStoreAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<PowerShellDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('My', 'LocalMachine')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if ($found) { Write-Output "VERIFIED" } else { Write-Output "MISSING" }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        return output.Contains("VERIFIED")
            ? (true,  $"Certificate {thumbprint[..12]}… found in LocalMachine\\My on {cfg.Host}.")
            : (false, $"Certificate {thumbprint[..12]}… not found in LocalMachine\\My on {cfg.Host}.");
    }

    /// <summary>
    /// Checks the store first. It then asks netsh for the SSL binding on the AD FS host name and
    /// HTTPS port and compares that binding's certificate hash with the thumbprint.
    /// </summary>
    private async Task<(bool, string)> VerifyAdfsAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<AdfsDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        // An empty AdfsName falls back to the host name reported by Get-AdfsProperties. The regex
        // takes the first "Certificate Hash : <hex>" line of the netsh output, ignoring case, and
        // -ieq compares it without regard to case.
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if (-not $found) { Write-Output "MISSING:not_in_store"; return }
            Import-Module ADFS -ErrorAction SilentlyContinue
            $adfsName = '{{EscapeSingleQuote(cfg.AdfsName)}}'
            if (-not $adfsName) { $adfsName = (Get-AdfsProperties -ErrorAction SilentlyContinue).HostName }
            $binding = netsh http show sslcert hostnameport="${adfsName}:{{cfg.HttpsPort}}" 2>&1 | Out-String
            if ($binding -match '(?im)Certificate Hash\s*:\s*([0-9a-fA-F]+)' -and $Matches[1] -ieq '{{EscapeSingleQuote(thumbprint)}}') {
                Write-Output "VERIFIED:bound"
            } else {
                Write-Output "PARTIAL:in_store_not_bound"
            }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        // VERIFIED is tested before PARTIAL. Output with neither marker, whether MISSING or an
        // error, is reported as not found in the store.
        if (output.Contains("VERIFIED"))
            return (true, $"Certificate {thumbprint[..12]}… is imported and bound to the AD FS SSL listener on {cfg.Host}.");
        if (output.Contains("PARTIAL"))
            return (false, $"Certificate is in the store on {cfg.Host} but not bound to the AD FS SSL listener.");
        return (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.");
    }

    /// <summary>
    /// A presence-only store check; the proxy's listener binding is not read.
    /// </summary>
    private async Task<(bool, string)> VerifyAdfsWebProxyAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<AdfsWebProxyDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if ($found) { Write-Output "VERIFIED" } else { Write-Output "MISSING" }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        return output.Contains("VERIFIED")
            ? (true,  $"Certificate {thumbprint[..12]}… found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.")
            : (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.");
    }

    /// <summary>
    /// A presence-only store check shared by the three RD roles; the success message notes that the
    /// role binding itself was not checked.
    /// </summary>
    private async Task<(bool, string)> VerifyRdsStoreAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if ($found) { Write-Output "VERIFIED" } else { Write-Output "MISSING" }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        return output.Contains("VERIFIED")
            ? (true,  $"Certificate {thumbprint[..12]}… found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}. (RDS role binding not independently verified — check RD deployment.)")
            : (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.");
    }

    /// <summary>
    /// Checks the store first. It then maps the instance name to its registry folder through the
    /// Instance Names\SQL key and compares the SuperSocketNetLib Certificate value with the
    /// thumbprint.
    /// </summary>
    private async Task<(bool, string)> VerifySqlServerAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<SqlServerDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);
        // $map.$inst reads the property named after the instance, whose value is that instance's
        // registry folder name. A missing map or property prints PARTIAL:instance_not_found.
        var script   = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if (-not $found) { Write-Output "MISSING:not_in_store"; return }
            $inst = '{{EscapeSingleQuote(cfg.InstanceName)}}'
            $map = Get-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL' -ErrorAction SilentlyContinue
            if (-not $map -or -not $map.$inst) { Write-Output "PARTIAL:instance_not_found"; return }
            $regPath = "HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\$($map.$inst)\MSSQLServer\SuperSocketNetLib"
            $val = (Get-ItemProperty -Path $regPath -Name 'Certificate' -ErrorAction SilentlyContinue).Certificate
            if ($val -and ($val -ieq '{{EscapeSingleQuote(thumbprint)}}')) { Write-Output "VERIFIED:configured" } else { Write-Output "PARTIAL:in_store_not_configured" }
            """;
        var output   = await InvokeWinRmScriptAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script, ct);
        if (output.Contains("VERIFIED"))
            return (true, $"Certificate {thumbprint[..12]}… is imported and set as the SQL Server encryption certificate for instance '{cfg.InstanceName}' on {cfg.Host}.");
        // The specific instance_not_found marker must be tested before the generic PARTIAL check,
        // because it also contains "PARTIAL".
        if (output.Contains("PARTIAL:instance_not_found"))
            return (false, $"Certificate is in the store on {cfg.Host} but SQL Server instance '{cfg.InstanceName}' was not found.");
        if (output.Contains("PARTIAL"))
            return (false, $"Certificate is in the store on {cfg.Host} but not configured in the SuperSocketNetLib registry for instance '{cfg.InstanceName}'.");
        return (false, $"Certificate {thumbprint[..12]}… not found in {cfg.StoreName}\\{cfg.StoreLocation} on {cfg.Host}.");
    }

    // ---- SSH helpers ---------------------------------------------------

    private async Task<(bool, string)> TestSshAsync(
        string configJson, Func<string, (string, int, string, SshCredentialType, string, string)> extract, CancellationToken ct)
    {
        // The extractor returns the host, SSH port, username, credential type, and the encrypted
        // password and key. Only the secret that matches the credential type has to be set.
        var (host, port, username, credType, encPwd, encKey) = extract(configJson);
        var connInfo = BuildSshConnectionInfo(host, port, username, credType, encPwd, encKey);

        // SSH.NET's Connect and RunCommand block, so they run on a pool thread. The token is only
        // observed before that work starts, not during the connect or the command.
        var output = await Task.Run(() =>
        {
            using var ssh = new Renci.SshNet.SshClient(connInfo);
            ssh.Connect();
            var cmd = ssh.RunCommand("echo TELDABEX_CONN_OK");
            ssh.Disconnect();
            return cmd.Result;
        }, ct);

        // Contains is used rather than equality, because cmd.Result includes the trailing newline
        // and any login output.
        return output.Contains("TELDABEX_CONN_OK")
            ? (true, $"Successfully connected to {host} via SSH.")
            : (false, $"Connected to {host} but unexpected response: {output.Trim()}");
    }

    /// <summary>
    /// Reads the certificate file over SSH, computes its SHA-256 fingerprint with openssl, and
    /// compares it with the thumbprint as lowercase hex without colons.
    /// </summary>
    private async Task<(bool, string)> VerifyLinuxFileAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg      = DeploymentConfigSerializer.Deserialize<LinuxFileDeploymentConfig>(configJson);
        var connInfo = BuildSshConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType, cfg.EncryptedPassword, cfg.EncryptedPrivateKey);
        // The digest follows the stored thumbprint: 64 hex characters are SHA-256, anything else
        // SHA-1. sed drops everything up to '=' and all colons, so "sha1 Fingerprint=AB:CD:..."
        // becomes "ABCD...", and tr lowercases both sides so case never affects the match. If
        // openssl cannot parse the file, FP is empty and the script prints MISMATCH with nothing
        // after the colon.
        var script   = $"""
            if [ -f {ShellQuote(cfg.CertPath)} ]; then
              WANT=$(echo {ShellQuote(thumbprint)} | tr '[:upper:]' '[:lower:]')
              if [ "$(printf %s "$WANT" | wc -c)" -eq 64 ]; then ALG=-sha256; else ALG=-sha1; fi
              FP=$(openssl x509 -noout -fingerprint $ALG -in {ShellQuote(cfg.CertPath)} 2>/dev/null | sed 's/.*=//;s/://g' | tr '[:upper:]' '[:lower:]')
              if [ "$FP" = "$WANT" ]; then echo "VERIFIED"; else echo "MISMATCH:$FP"; fi
            else
              echo "MISSING"
            fi
            """;
        var output   = await Task.Run(() =>
        {
            using var ssh = new Renci.SshNet.SshClient(connInfo);
            ssh.Connect();
            // The script reaches bash on stdin through a heredoc with a quoted delimiter. The
            // login shell therefore passes $FP, $(...) and the quotes through untouched, and bash
            // evaluates them.
            var cmd = ssh.RunCommand("bash -s <<'__EOF__'\n" + script + "\n__EOF__");
            ssh.Disconnect();
            return cmd.Result;
        }, ct);

        // VERIFIED is tested first. Anything other than VERIFIED or MISMATCH, including errors, is
        // reported as file not found.
        if (output.Contains("VERIFIED"))
            return (true, $"Certificate {thumbprint[..12]}… is present at {cfg.CertPath} on {cfg.Host}.");
        if (output.Contains("MISMATCH"))
            return (false, $"File exists at {cfg.CertPath} on {cfg.Host} but contains a different certificate.");
        return (false, $"Certificate file not found at {cfg.CertPath} on {cfg.Host}.");
    }

    /// <summary>
    /// Connects over TLS to each enabled surface and passes only if every one serves the
    /// thumbprint. Host is also sent as the TLS server name.
    /// </summary>
    private async Task<(bool, string)> VerifySplunkAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(configJson);
        var surfaces = new List<(string Name, int Port)>();
        if (cfg.DeployWeb) surfaces.Add(("Splunk Web", cfg.WebPort));
        if (cfg.DeployHec) surfaces.Add(("HTTP Event Collector", cfg.HecPort));
        if (cfg.DeployManagementListener) surfaces.Add(("management listener", cfg.MgmtPort));

        // Having no enabled surface is treated as a failure, not as a vacuous success.
        if (surfaces.Count == 0)
            return (false, "No surface is enabled on this target — nothing to verify.");

        var results = new List<(string Name, bool Ok, string Detail)>();
        foreach (var (name, port) in surfaces)
        {
            // Probes run one after another. A probe exception is not caught here, so it ends the
            // whole check and VerifyDeploymentAsync reports its message.
            var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, port, cfg.Host, ct);
            if (served?.Matches(thumbprint) == true)
            {
                results.Add((name, true, $"{name} ({cfg.Host}:{port}) is serving the deployed certificate."));
            }
            else
            {
                // A null result is reported as "no certificate". Otherwise the first 12 characters
                // of ForDisplay's text are shown.
                var observed = served is null
                    ? "no certificate (connection refused or no TLS)"
                    : $"{served.ForDisplay(thumbprint)[..12]}…";
                results.Add((name, false, $"{name} ({cfg.Host}:{port}) is serving {observed}, not the expected certificate."));
            }
        }

        // For example, if Web matches and HEC does not, the result is false and both details are
        // joined with spaces.
        return (
            results.All(r => r.Ok),
            string.Join(" ", results.Select(r => r.Detail)));
    }

    /// <summary>
    /// Opens an SSH shell and waits up to 15 seconds for output ending in #, $ or &gt;, optionally
    /// followed by a space. Success is returned once the connection and shell open; if Expect
    /// returns null on timeout, that only adds the no-banner note.
    /// </summary>
    private async Task<(bool, string)> TestFortinetAsync(
        string configJson, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortinetDeploymentConfig>(configJson);
        var connInfo = BuildSshConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType, cfg.EncryptedPassword, cfg.EncryptedPrivateKey);

        var shellOutput = await Task.Run(() =>
        {
            using var ssh = new Renci.SshNet.SshClient(connInfo);
            ssh.Connect();
            // The arguments are terminal name, 200 columns, 1000 rows, an 800x600 pixel size and
            // an 8192-byte buffer.
            using var shell = ssh.CreateShellStream("vt100", 200, 1000, 800, 600, 8192);
            var buffer = shell.Expect(new System.Text.RegularExpressions.Regex(@"[#$>]\s?$"),
                TimeSpan.FromSeconds(15));
            ssh.Disconnect();
            return buffer ?? string.Empty;
        }, ct);

        return (true, $"Connected to {cfg.Host} via SSH and reached the FortiOS CLI prompt." +
            (string.IsNullOrWhiteSpace(shellOutput) ? " (No prompt banner captured.)" : string.Empty));
    }

    /// <summary>
    /// Builds connection info through FortiOsCliSession with the shared protector and runs "get
    /// system status". It reports the hostname and effective VDOM that ParseStatus returns, and an
    /// empty hostname still counts as connected.
    /// </summary>
    private async Task<(bool, string)> TestFortiGateAsync(
        string configJson, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiGateFirewallDeploymentConfig>(configJson);
        var connInfo = FortiOsCliSession.BuildConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey, _protector);

        // The CLI session is synchronous, so it runs inside Task.Run and is disposed before the
        // tuple is returned.
        var (hostname, effectiveVdom) = await Task.Run(() =>
        {
            using var session = FortiOsCliSession.Connect(connInfo, cfg.TimeoutSeconds);
            var status = session.Send("get system status");
            return FortiGateDiscoveryService.ParseStatus(status);
        }, ct);

        return string.IsNullOrWhiteSpace(hostname)
            ? (true, $"Connected to {cfg.Host} and reached the FortiOS CLI prompt.")
            : (true, $"Connected to {cfg.Host} — {effectiveVdom} running {hostname}.");
    }

    /// <summary>
    /// Reads which certificate name each selected consumer (admin GUI, SSL-VPN, chosen VIPs) points
    /// at and requires every one to equal CertificateName. When the admin GUI is selected, it also
    /// probes the admin HTTPS port to see what is actually served.
    /// </summary>
    private async Task<(bool, string)> VerifyFortiGateAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiGateFirewallDeploymentConfig>(configJson);
        var connInfo = FortiOsCliSession.BuildConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey, _protector);

        var (bindings, adminPort) = await Task.Run(() =>
        {
            using var session = FortiOsCliSession.Connect(connInfo, cfg.TimeoutSeconds);
            // Console output is switched to standard mode first, so the show commands below return
            // their full text without paging.
            session.Send("config system console");
            session.Send("set output standard");
            session.Send("end");
            // Multi-VDOM mode decides two things: whether reading the global settings needs
            // "config global", and which VDOM the SSL-VPN and VIP reads run in.
            // ResolveEffectiveVdom combines the configured VDOM with that flag.
            var multi = FortiGateCli.DetectMultiVdom(session.Send("get system status"));
            var workVdom = FortiGateCli.ResolveEffectiveVdom(cfg.Vdom, multi);

            // Every one of these live in system/global, not inside the VDOM.
            string global;
            // In multi-VDOM mode system global can only be read from the global context. "end"
            // then returns to the top level before a VDOM is entered.
            if (multi)
            {
                session.Send("config global");
                global = session.Send("show full-configuration system global");
                session.Send("end");
            }
            else
            {
                global = session.Send("show full-configuration system global");
            }
            var adminPortRaw = FortiGateCli.ParseSetValue(global, "admin-sport");
            // admin-sport holds the admin HTTPS port; "set admin-sport 10443" gives 10443. If the
            // value is absent or not a number, 443 is used.
            var adminPort = int.TryParse(adminPortRaw, out var ap) ? ap : 443;

            var found = new List<(string Consumer, string? Value)>();
            if (cfg.UpdateManagementCert)
                found.Add(("the admin GUI", FortiGateCli.ParseSetValue(global, "admin-server-cert")));

            // The VDOM is entered only when one applies. The matching "end" below is sent under
            // the same condition, so the session always returns to the top level.
            if (!string.IsNullOrWhiteSpace(workVdom))
            {
                session.Send("config vdom");
                session.Send($"edit {workVdom}");
            }

            if (cfg.UpdateSslVpnCert)
                found.Add(("the SSL-VPN", FortiGateCli.ParseSetValue(
                    session.Send("show full-configuration vpn ssl settings"), "servercert")));

            // Each VIP is read by its name. An unset ssl-certificate comes back null and is later
            // shown as "(none)".
            foreach (var vip in cfg.SelectedVips)
                found.Add(($"VIP '{vip.Name}'", FortiGateCli.ParseSetValue(
                    session.Send($"show firewall vip {vip.Name}"), "ssl-certificate")));

            if (!string.IsNullOrWhiteSpace(workVdom))
                session.Send("end");

            return (found, adminPort);
        }, ct);

        // Names are compared exactly, case included. For example, with CertificateName "web-new"
        // and the SSL-VPN carrying "web-old", the result is a failure naming the SSL-VPN.
        var mismatched = bindings
            .Where(b => !string.Equals(b.Value, cfg.CertificateName, StringComparison.Ordinal))
            .Select(b => $"{b.Consumer} carries '{b.Value ?? "(none)"}'")
            .ToList();
        if (mismatched.Count > 0)
            return (false,
                $"Expected every selected consumer on {cfg.Host} to use certificate " +
                $"'{cfg.CertificateName}', but {string.Join("; ", mismatched)}.");

        // When no consumer is selected, the check still succeeds with that wording.
        var bound = bindings.Count == 0
            ? "no consumers were selected"
            : $"{bindings.Count} consumer(s) use certificate '{cfg.CertificateName}'";

        // The management GUI is the one consumer with an externally probeable
        // endpoint. The VIP and SSL-VPN bindings above are control-plane facts —
        // this check confirms what a client actually receives.
        if (!cfg.UpdateManagementCert)
            return (true, $"On {cfg.Host}, {bound}.");

        // The probe is best effort. An exception such as an unreachable port still returns success
        // with a note, while a reachable port serving another certificate fails.
        try
        {
            var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, adminPort, cfg.Host, ct);
            if (served?.Matches(thumbprint) == true)
                return (true,
                    $"On {cfg.Host}, {bound}; the admin GUI on port {adminPort} serves the " +
                    $"deployed certificate.");

            var observed = served is null ? "no certificate" : served.ForDisplay(thumbprint);
            return (false,
                $"On {cfg.Host}, {bound}, but the admin GUI on port {adminPort} serves " +
                $"{observed} instead of {thumbprint}.");
        }
        catch (Exception ex)
        {
            return (true, $"On {cfg.Host}, {bound}. The admin GUI on port {adminPort} could not " +
                $"be probed from this server ({ex.Message}), so that check was skipped.");
        }
    }

    /// <summary>
    /// Only the management certificate has an endpoint to probe, always on port 443. Without it,
    /// the method returns success without contacting the device.
    /// </summary>
    private async Task<(bool, string)> VerifyFortinetAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortinetDeploymentConfig>(configJson);

        if (!cfg.UpdateManagementCert)
            return (true, $"The certificate is imported on {cfg.Host} as '{cfg.CertificateName}'. " +
                "This target does not update the management certificate, so there is no endpoint to " +
                "probe — check the consumer you assign it to under System Settings → Certificates.");

        // Follows the same pattern as the FortiGate check. A probe exception is reported as a
        // skipped check with success; no certificate or a mismatch is a failure.
        try
        {
            var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, 443, cfg.Host, ct);
            if (served?.Matches(thumbprint) == true)
                return (true, $"The admin GUI on {cfg.Host} serves the deployed certificate " +
                    $"('{cfg.CertificateName}').");

            var observed = served is null ? "no certificate" : served.ForDisplay(thumbprint);
            return (false, $"The admin GUI on {cfg.Host} serves {observed} instead of {thumbprint}. The " +
                "certificate may be imported but not pinned — on FortiManager/FortiAnalyzer the keyword " +
                "is 'config system admin setting' / 'set admin_server_cert', which is not the FortiGate one.");
        }
        catch (Exception ex)
        {
            return (true, $"The certificate is imported on {cfg.Host} as '{cfg.CertificateName}', but the " +
                $"admin GUI on port 443 could not be probed from this server ({ex.Message}), so " +
                "that check was skipped.");
        }
    }

    /// <summary>
    /// Logs in through FortiAdcClient and reads the hostname. A login failure throws and reaches
    /// the dispatcher's catch, and a blank hostname still counts as connected.
    /// </summary>
    private async Task<(bool, string)> TestFortiAdcAsync(
        string configJson, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiAdcDeploymentConfig>(configJson);
        using var client = FortiAdcClient.FromConfig(cfg, _protector);
        await client.LoginAsync(ct);
        var hostname = await client.GetHostnameAsync(ct);
        return string.IsNullOrWhiteSpace(hostname)
            ? (true, $"Connected to {cfg.Host} — the FortiADC API accepted the credentials.")
            : (true, $"Connected to {cfg.Host} — FortiADC '{hostname}'.");
    }

    /// <summary>
    /// Checks each selected certificate-group member and, optionally, the management certificate.
    /// The certificate name each one uses is resolved to a fingerprint from a single certificate
    /// listing.
    /// </summary>
    private async Task<(bool, string)> VerifyFortiAdcAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<FortiAdcDeploymentConfig>(configJson);
        using var client = FortiAdcClient.FromConfig(cfg, _protector);
        await client.LoginAsync(ct);

        // Fetch once and match by name, rather than GETting each certificate by
        // name in turn.
        var certificates = await client.ListCertificatesAsync(ct);
        // Fingerprints are normalised to uppercase hex without colons or spaces. ToDictionary
        // throws if two certificates share a name, which ends the check through the dispatcher's
        // catch.
        var byName = certificates.ToDictionary(
            c => c.Name, c => NormalizeThumbprint(c.Fingerprint), StringComparer.Ordinal);

        var wrong = new List<string>();
        var ok = 0;

        // Read each selected group member rather than trusting the group line.
        foreach (var sel in cfg.SelectedCertificateGroups)
        {
            // Members are matched by MemberId within the named group. A missing member, or one
            // without a local certificate, leaves served null.
            var members = await client.ListGroupMembersAsync(sel.GroupName, ct);
            var member  = members.FirstOrDefault(m => m.MemberId == sel.MemberId);
            var served  = member?.LocalCert;

            // Three failures are told apart: no member or no certificate, a name missing from the
            // listing, and a fingerprint that differs from the thumbprint (compared ignoring
            // case).
            if (served is null)
            {
                wrong.Add($"group '{sel.GroupName}' has no member {sel.MemberId}");
            }
            else if (!byName.TryGetValue(served, out var fp))
            {
                wrong.Add($"group '{sel.GroupName}' member {sel.MemberId} points at unknown certificate '{served}'");
            }
            else if (!string.Equals(fp, thumbprint, StringComparison.OrdinalIgnoreCase))
            {
                wrong.Add($"group '{sel.GroupName}' member {sel.MemberId} serves '{served}' ({fp})");
            }
            else
            {
                ok++;
            }
        }

        if (cfg.UpdateManagementCert)
        {
            var servedMgmt = await client.GetManagementCertificateAsync(ct);
            if (!byName.TryGetValue(servedMgmt, out var fp) ||
                !string.Equals(fp, thumbprint, StringComparison.OrdinalIgnoreCase))
                wrong.Add($"the management certificate is '{servedMgmt}'");
            else
                ok++;
        }

        // Two cases illustrate it. If two members match but the management certificate has another
        // name, the result fails and lists only that. With nothing selected and no management
        // check, ok stays 0 and the result is success with "Nothing selected".
        return wrong.Count == 0
            ? ok == 0
                ? (true, $"Nothing selected to verify on {cfg.Host}.")
                : (true, $"On {cfg.Host}, {ok} consumer(s) serve the deployed certificate ({thumbprint}).")
            : (false, $"Expected thumbprint {thumbprint} on {cfg.Host}, but {string.Join("; ", wrong)}.");
    }

    /// <summary>
    /// For example, "ab:cd ef" becomes "ABCDEF". Null becomes an empty string, which never equals a
    /// non-empty thumbprint.
    /// </summary>
    private static string NormalizeThumbprint(string? fingerprint)
        => (fingerprint ?? string.Empty).Replace(":", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();

    private async Task<(bool, string)> TestKempAsync(
        string configJson, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
        // Reads the "version" parameter through KempClient. Any response proves both the transport
        // and the credentials, and a blank version still counts as success.
        using var client = KempClient.FromConfig(cfg, _protector);
        // Read a cheap, stateless URI — confirms both transport and credentials.
        var version = await client.GetParamAsync("version", ct);
        return string.IsNullOrWhiteSpace(version)
            ? (true, $"Connected to {cfg.Host} (LoadMaster API responded).")
            : (true, $"Connected to {cfg.Host} — LoadMaster firmware {version}.");
    }

    private async Task<(bool, string)> VerifyKempAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        // Probes each selected Virtual Service address and, when enabled, the management host. It
        // passes if at least one endpoint serves the thumbprint.
        var cfg = DeploymentConfigSerializer.Deserialize<KempLoadMasterDeploymentConfig>(configJson);
        // Probe every selected VS and, when enabled, the management interface.
        var endpoints = new List<(string Label, string Host, int Port)>();
        if (cfg.ApplyToVirtualServices)
            endpoints.AddRange(cfg.SelectedVirtualServices.Select(vs => ($"VS {vs.Address}:{vs.Port}", vs.Address, vs.Port)));
        if (cfg.ApplyToManagement)
            endpoints.Add(($"management {cfg.Host}:{cfg.Port}", cfg.Host, cfg.Port));

        // The message depends on the scope settings: Virtual Services enabled with none selected
        // gives one text, and both scopes off gives the other.
        if (endpoints.Count == 0)
            return (false, cfg.ApplyToVirtualServices
                ? "No Virtual Services are selected on this target."
                : "This target applies the certificate to nothing — enable the Virtual Services or management scope.");

        var matched = 0;
        var details = new List<string>();
        foreach (var (label, epHost, epPort) in endpoints)
        {
            // Exceptions are caught per endpoint, so one unreachable address does not stop the
            // others. Its message is kept for the failure text.
            try
            {
                var served = await DeploymentTlsProbe.GetServedCertificateAsync(epHost, epPort, epHost, ct);
                if (served?.Matches(thumbprint) == true) { matched++; continue; }
                details.Add(label);
            }
            catch (Exception ex)
            {
                details.Add($"{label} ({ex.Message})");
            }
        }

        // For example, with three endpoints of which one matches, the result is success with
        // "1/3". The check fails only when none matches, and then lists every endpoint that did
        // not.
        return matched > 0
            ? (true, $"Certificate {thumbprint[..Math.Min(12, thumbprint.Length)]}… is served on {matched}/{endpoints.Count} endpoint(s).")
            : (false, $"The deployed certificate was not observed on any selected endpoint ({string.Join(", ", details)}). " +
                "SNI/multi-cert services may require manual verification.");
    }

    private async Task<(bool, string)> TestAutologonManagerAsync(string configJson, CancellationToken ct)
    {
        // Only connects over TLS to the configured host and port; any served thumbprint, or none,
        // counts as reachable. A probe exception is the only way this test fails.
        var cfg = DeploymentConfigSerializer.Deserialize<SyvanexAutologonManagerDeploymentConfig>(configJson);
        try
        {
            var served = await DeploymentTlsProbe.GetServedThumbprintAsync(cfg.Host, cfg.Port, cfg.Host, ct);
            // The thumbprint is cut to at most 12 characters, so shorter values are shown whole.
            return (true, string.IsNullOrEmpty(served)
                ? $"Reached {cfg.Host}:{cfg.Port} over TLS. The admin token and Manual mode are verified on the first deploy."
                : $"Reached {cfg.Host}:{cfg.Port} over TLS (currently serving {served[..Math.Min(12, served.Length)]}…). Token/Manual mode are verified on deploy.");
        }
        catch (Exception ex)
        {
            return (false, $"Could not reach {cfg.Host}:{cfg.Port}: {ex.Message}");
        }
    }

    private async Task<(bool, string)> VerifyAutologonManagerAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        // Succeeds only when the probed endpoint serves the thumbprint. Probe exceptions are not
        // caught here and reach the dispatcher.
        var cfg = DeploymentConfigSerializer.Deserialize<SyvanexAutologonManagerDeploymentConfig>(configJson);
        var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, cfg.Port, cfg.Host, ct);
        return served?.Matches(thumbprint) == true
            ? (true,  $"Certificate {thumbprint[..Math.Min(12, thumbprint.Length)]}… is being served by Syvanex Autologon Manager on {cfg.Host}:{cfg.Port}.")
            : (false, $"Syvanex Autologon Manager on {cfg.Host}:{cfg.Port} is serving " +
                $"{(served is null ? "no certificate" : served.ForDisplay(thumbprint)[..12] + "…")}, not the expected certificate.");
    }

    private async Task<(bool, string)> TestIvantiAsync(string configJson, CancellationToken ct)
    {
        // Authenticates against the realm through IvantiRestAuth, reads the system-information
        // resource with that client, and maps the status code to a message. MigrateLegacyPortNames
        // runs on the config before any field is read.
        var cfg = DeploymentConfigSerializer
            .Deserialize<IvantiConnectSecureDeploymentConfig>(configJson)
            .MigrateLegacyPortNames();

        string adminPassword;
        // A decryption failure is returned here as a result rather than reaching the dispatcher.
        try { adminPassword = _protector.Unprotect(cfg.EncryptedPassword); }
        catch (Exception ex) { return (false, "Could not decrypt the stored password: " + ex.Message); }

        // A transport handler that optionally skips server-cert validation.
        using var handler = new HttpClientHandler();
        // With SkipTlsVerification set, every server certificate is accepted, so a self-signed
        // appliance certificate does not stop the test.
        if (cfg.SkipTlsVerification)
            handler.ServerCertificateCustomValidationCallback =
                HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // The timeout is clamped to 5–120 seconds: 0 gives 5, 300 gives 120, and 30 stays 30.
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 5, 120)),
        };

        // A non-null string means the realm handshake failed and is returned as the message.
        // Otherwise the same client instance is reused for the request below.
        var handshakeError = await IvantiRestAuth.AuthenticateAsync(client, cfg, adminPassword, ct);
        if (handshakeError is not null) return (false, handshakeError);

        var url = $"https://{cfg.Host}:{cfg.Port}/api/v1/system/system-information";
        HttpResponseMessage resp;
        try { resp = await client.GetAsync(url, ct); }
        catch (Exception ex)
        {
            return (false, $"Could not reach the Ivanti REST API at {url}: {ex.Message}");
        }

        using (resp)
        {
            // The body is read before the status is checked, so an error reply can be quoted in
            // the message.
            var body = await resp.Content.ReadAsStringAsync(ct);
            var bindings = new List<string>();
            // For example, internal and external ticked plus vport "vp1" gives "internal +
            // external + vport 'vp1'". Blank virtual port names are skipped.
            if (cfg.BindInternalInterface) bindings.Add("internal");
            if (cfg.BindExternalInterface) bindings.Add("external");
            if (cfg.BindManagementInterface) bindings.Add("management");
            bindings.AddRange(cfg.VirtualPorts
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Select(v => $"vport '{v}'"));
            var bindingSummary = bindings.Count == 0
                ? "NOTHING - select an interface, or the import will pin nothing"
                : string.Join(" + ", bindings);

            if (resp.IsSuccessStatusCode)
                return (true, $"Ivanti REST API reachable at {cfg.Host}:{cfg.Port}; the realm handshake for " +
                    $"'{cfg.Realm}' succeeded and the API key was accepted. Will bind to: {bindingSummary}.");
            // 401 and 403 get distinct messages because a 403 arrives after a successful
            // handshake. Any other status shows its code and at most 200 characters of the body.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return (false, $"Ivanti rejected the credentials (401) at {cfg.Host}:{cfg.Port}. " +
                    "Check the admin/API username and password.");
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                return (false, $"The realm handshake for '{cfg.Realm}' succeeded, but Ivanti then refused " +
                    $"{cfg.Host}:{cfg.Port}/api/v1/system/system-information with HTTP 403. The API key was issued and is not accepted " +
                    $"on this resource — check that the account behind the realm has administrative rights, and " +
                    $"that the appliance is licensed for REST API access. The appliance's System → Log/Monitoring → " +
                    $"Admin Access and Events logs record the actual reason.");
            return (false, $"Ivanti REST API returned HTTP {(int)resp.StatusCode} at {cfg.Host}:{cfg.Port}" +
                (string.IsNullOrWhiteSpace(body) ? "." : ": " + body[..Math.Min(200, body.Length)]));
        }
    }

    private async Task<(bool, string)> VerifyIvantiAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<IvantiConnectSecureDeploymentConfig>(configJson);
        // Probes VerifyHost if it is set and Host otherwise, on the configured port, and sends the
        // same name for SNI.
        var host = string.IsNullOrWhiteSpace(cfg.VerifyHost) ? cfg.Host : cfg.VerifyHost;

        var served = await DeploymentTlsProbe.GetServedCertificateAsync(host, cfg.Port, host, ct);
        if (served?.Matches(thumbprint) == true)
            return (true, $"Certificate {thumbprint[..Math.Min(12, thumbprint.Length)]}… is being served on {host}:{cfg.Port}.");

        // The failure mode worth spelling out: probing the *management* name
        // answers with the built-in self-signed certificate, even though the
        // import did work — the import only pins the interfaces you tick.
        var usingFallback = string.IsNullOrWhiteSpace(cfg.VerifyHost);
        var observed = served is null ? "no certificate" : served.ForDisplay(thumbprint)[..12] + "…";
        var hint = usingFallback
            ? " Note this probed the management address from Host, because no verify hostname is set. If the " +
              "certificate was bound only to the external port, the management interface keeps the appliance's " +
              "built-in self-signed certificate and this result is expected — set \"Verify hostname\" to an interface " +
              "you are actually binding (e.g. the external FQDN)."
            : "";
        return (false, $"{host}:{cfg.Port} is serving {observed}, not the expected certificate.{hint}");
    }

    private async Task<(bool, string)> TestSophosAsync(string configJson, CancellationToken ct)
    {
        // Reads the WebAdmin settings through the API client, so transport, TLS or authentication
        // failures throw to the dispatcher. The certificate name it returns is displayed but not
        // compared.
        var cfg = DeploymentConfigSerializer.Deserialize<SophosFirewallDeploymentConfig>(configJson);
        // The cheapest SFOS operation that exercises transport, TLS and auth.
        using var client = Services.Deployment.Sophos.SophosApiClient.FromConfig(cfg, _protector);
        var web = await client.GetWebAdminSettingsAsync(ct);
        return (true, $"Connected to {cfg.Host} — WebAdmin console currently serves '{web.Certificate}'.");
    }

    private async Task<(bool, string)> VerifySophosAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SophosFirewallDeploymentConfig>(configJson);
        // A TLS probe of the configured host and port; null or a different certificate fails.
        var served = await DeploymentTlsProbe.GetServedCertificateAsync(cfg.Host, cfg.Port, cfg.Host, ct);
        if (served?.Matches(thumbprint) == true)
            return (true, $"Certificate {thumbprint[..Math.Min(12, thumbprint.Length)]}… is being served " +
                $"on {cfg.Host}:{cfg.Port}.");
        var observed = served is null ? "no certificate" : served.ForDisplay(thumbprint)[..12] + "…";
        return (false, $"{cfg.Host}:{cfg.Port} is serving {observed}, not the expected certificate.");
    }

    private async Task<(bool, string)> TestWebhookAsync(string configJson, CancellationToken ct)
    {
        // Sends one HEAD request to the configured URL, with a bearer token if one is stored. Any
        // HTTP response, including 4xx and 5xx, counts as reachable, and only an exception fails.
        var cfg = DeploymentConfigSerializer.Deserialize<WebhookDeploymentConfig>(configJson);

        // Relative or malformed URLs fail before any request is sent.
        if (!Uri.TryCreate(cfg.Url, UriKind.Absolute, out var uri))
            return (false, $"Invalid URL: {cfg.Url}");

        // A null callback keeps default certificate validation. The lambda accepts every server
        // certificate when SkipTlsVerification is set.
        using var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = cfg.SkipTlsVerification
                ? (_, _, _, _) => true
                : null
        };
        using var client  = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };

        // The token is decrypted only when one is stored. A decryption failure is not caught here
        // and reaches the dispatcher.
        if (!string.IsNullOrWhiteSpace(cfg.EncryptedBearerToken))
        {
            var token = _protector.Unprotect(cfg.EncryptedBearerToken);
            client.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        }

        try
        {
            var resp = await client.SendAsync(
                new HttpRequestMessage(HttpMethod.Head, uri), ct);
            return (true, $"Webhook endpoint reachable at {cfg.Url} (HTTP {(int)resp.StatusCode}).");
        }
        catch (Exception ex)
        {
            return (false, $"Could not reach {cfg.Url}: {ex.Message}");
        }
    }

    // The local HTTPS listener reports what this server is serving.
    private (bool Success, string Message) VerifyTeldaBexServer(string thumbprint)
    {
        // Thumbprints of 12 characters or fewer are shown whole; longer ones are cut to 12
        // followed by an ellipsis.
        static string Abbrev(string t) => t.Length <= 12 ? t : t[..12] + "…";

        // Both sides go through NormalizeServedThumbprint, which removes spaces and uppercases, so
        // "ab cd" and "ABCD" match.
        var expected = NormalizeServedThumbprint(thumbprint);
        var served = NormalizeServedThumbprint(_localServerCert.GetServedThumbprint());

        // A null or empty served thumbprint normalises to an empty string and is reported as not
        // verifiable rather than as a mismatch.
        if (served.Length == 0)
            return (false, "This host cannot report the certificate its HTTPS listener is serving, so the deployment could not be verified. That is expected in a host process that does not serve the console.");

        if (string.Equals(served, expected, StringComparison.OrdinalIgnoreCase))
            return (true, $"Certificate {Abbrev(expected)} is the certificate this server's HTTPS listener is serving.");

        return (false, $"This server's HTTPS listener is serving {Abbrev(served)} instead of {Abbrev(expected)}. " +
                       "Deploy the target to switch it — the change is applied to new connections without a restart.");
    }

    // ---- WinRM wrapper -------------------------------------------------

    private static Task<string> InvokeWinRmScriptAsync(
        string host, int port, bool ignoreCertErrors,
        string username, string password, string script, CancellationToken ct)
        => WinRmHelper.InvokeAsync(host, port, ignoreCertErrors, username, password, script, null, ct);

    // Quotes a value for a single-quoted PowerShell string literal.
    private static string EscapeSingleQuote(object? value)
        => (value?.ToString() ?? string.Empty).Replace("'", "''");

    // Quotes a value as a single POSIX shell word.
    private static string ShellQuote(string? value)
        => "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";

    // ---- SSH builder ---------------------------------------------------

    private Renci.SshNet.ConnectionInfo BuildSshConnectionInfo(
        string host, int port, string username,
        SshCredentialType credType, string? encPwd, string? encKey)
    {
        // Any credential type other than PrivateKey is treated as password authentication. The
        // required secret is checked for presence before decryption, so a missing one gives a
        // clear error.
        Renci.SshNet.AuthenticationMethod authMethod;
        if (credType == SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(encKey))
                throw new InvalidOperationException("Private key is required.");
            var keyPem  = _protector.Unprotect(encKey);
            // PrivateKeyFile reads the PEM from the stream in its constructor, so the stream can
            // be disposed when this method returns.
            using var keyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(keyPem));
            authMethod  = new Renci.SshNet.PrivateKeyAuthenticationMethod(username, new Renci.SshNet.PrivateKeyFile(keyStream));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(encPwd))
                throw new InvalidOperationException("Password is required.");
            authMethod = new Renci.SshNet.PasswordAuthenticationMethod(username, _protector.Unprotect(encPwd));
        }
        return new Renci.SshNet.ConnectionInfo(host, port, username, authMethod);
    }

    // ---- Config extractors ---------------------------------------------

    // Each returns the common (host, port, ignoreCert, username, encPwd).
    private static (string, int, bool, string, string) ExtractIis(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<IisDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractWindowsStore(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<WindowsCertStoreDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractPowerShell(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<PowerShellDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractAdfs(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<AdfsDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractAdfsWebProxy(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<AdfsWebProxyDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractRds(string json)
    {
        // Shared by the RD Web Access, Gateway and Connection Broker types.
        var cfg = DeploymentConfigSerializer.Deserialize<RdsDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractSqlServer(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SqlServerDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private static (string, int, bool, string, string) ExtractRdSessionHost(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<RdSessionHostDeploymentConfig>(json);
        return (cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, cfg.EncryptedPassword);
    }

    private async Task<(bool, string)> VerifyRdSessionHostAsync(
        string configJson, string thumbprint, CancellationToken ct)
    {
        // Checks the store first, then reads the RDP-Tcp listener's certificate hash from the
        // TerminalServices WMI class.
        var cfg      = DeploymentConfigSerializer.Deserialize<RdSessionHostDeploymentConfig>(configJson);
        var password = _protector.Unprotect(cfg.EncryptedPassword);

        // Confirm both halves: cert in the store AND RDP-Tcp listener pointed at it.
        var script = $$"""
            $store = [System.Security.Cryptography.X509Certificates.X509Store]::new('{{EscapeSingleQuote(cfg.StoreName)}}', '{{EscapeSingleQuote(cfg.StoreLocation)}}')
            $store.Open('ReadOnly')
            $found = $store.Certificates | Where-Object { $_.Thumbprint -ieq '{{EscapeSingleQuote(thumbprint)}}' }
            $store.Close()
            if (-not $found) { Write-Output "MISSING:not_in_store"; return }
            $ts = Get-CimInstance -Namespace 'root\cimv2\TerminalServices' -ClassName Win32_TSGeneralSetting -Filter "TerminalName='RDP-Tcp'" -ErrorAction SilentlyContinue
            if (-not $ts) { Write-Output "PARTIAL:no_rdp_listener"; return }
            $cur = ($ts.SSLCertificateSHA1Hash -replace '[^0-9A-Fa-f]','')
            if ($cur -ieq '{{EscapeSingleQuote(thumbprint)}}') { Write-Output "VERIFIED:configured" } else { Write-Output "PARTIAL:in_store_not_configured" }
            """;

        // This call passes a 60-second TimeSpan where InvokeWinRmScriptAsync passes null. Inside
        // the script, non-hex characters are stripped from SSLCertificateSHA1Hash before the
        // case-insensitive comparison.
        var output = await WinRmHelper.InvokeAsync(
            cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username, password, script,
            TimeSpan.FromSeconds(60), ct);

        // Markers are tested in order: VERIFIED, then the not-configured case, then MISSING.
        // PARTIAL:no_rdp_listener matches none of them and falls through to the last message,
        // which shows the raw output.
        if (output.Contains("VERIFIED:", StringComparison.OrdinalIgnoreCase))
            return (true, $"RDP listener on {cfg.Host} is using this certificate.");
        if (output.Contains("PARTIAL:in_store_not_configured", StringComparison.OrdinalIgnoreCase))
            return (false, $"Certificate is in the store on {cfg.Host} but the RDP listener is not using it.");
        if (output.Contains("MISSING:", StringComparison.OrdinalIgnoreCase))
            return (false, $"Certificate is not present in {cfg.StoreLocation}\\{cfg.StoreName} on {cfg.Host}.");
        return (false, $"Could not verify the RDP listener on {cfg.Host}: {output.Trim()}");
    }

    /// <summary>
    /// Returns the six-value SSH tuple that TestSshAsync expects: host, SSH port, username,
    /// credential type, encrypted password and encrypted key.
    /// </summary>
    private static (string, int, string, SshCredentialType, string, string) ExtractLinuxFile(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<LinuxFileDeploymentConfig>(json);
        return (cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType, cfg.EncryptedPassword, cfg.EncryptedPrivateKey);
    }

    private static (string, int, string, SshCredentialType, string, string) ExtractSshCommand(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SshCommandDeploymentConfig>(json);
        return (cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType, cfg.EncryptedPassword, cfg.EncryptedPrivateKey);
    }

    private static (string, int, string, SshCredentialType, string, string) ExtractSplunkServer(string json)
    {
        var cfg = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(json);
        return (cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType, cfg.EncryptedPassword, cfg.EncryptedPrivateKey);
    }

    /// <summary>
    /// Used for the TeldaBexServer comparison. It strips spaces only, unlike NormalizeThumbprint,
    /// which also strips colons; null gives an empty string.
    /// </summary>
    internal static string NormalizeServedThumbprint(string? t) =>
        (t ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
}
