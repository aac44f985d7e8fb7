/*
 * Deploys one certificate to a Splunk host over SSH or WinRM, turning every failure into a failed
 * ExecutorResult instead of an exception. ExecuteAsync reads the target config and opens a
 * transport. It learns the instance's current settings through a discovery script that runs at
 * most once, builds a plan for each selected surface and stages the PEM files in a fresh temp
 * directory. It then runs one privileged deploy script, restarts Splunk and runs a verification
 * script. Each step is judged only by marker lines in the text the transport returns.
 */
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Splunk;
using static Syvanex.TeldaBex.Core.Services.Deployment.Splunk.SplunkScriptParts;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Deploys the certificate to a Splunk instance: Web (splunkweb), the HTTP Event Collector and/or the
/// management listener. Stages a chain-plus-root PEM, runs the deploy script, restarts Splunk and
/// verifies that it comes back.
/// </summary>
internal sealed class SplunkServerExecutor : IDeploymentExecutor
{
    private readonly IDataProtector _protector;
    private readonly ILogger<SplunkServerExecutor> _logger;
    /// <summary>
    /// Caps the restart output appended to the success summary; Truncate adds one ellipsis
    /// character past this length.
    /// </summary>
    private const int RestartOutputMaxLength = 3500;

    public DeploymentTargetType TargetType => DeploymentTargetType.SplunkServer;

    /// <summary>
    /// Shared pair placed in every surface plan, so each surface writes the same sslPassword entry.
    /// </summary>
    private static readonly (string K, string V) SslPasswordBlank = ("sslPassword", "");

    public SplunkServerExecutor(IDataProtectionProvider dp, ILogger<SplunkServerExecutor> logger)
    {
        // The purpose string must match the one used when the stored credentials were encrypted,
        // otherwise every Unprotect call in this class throws.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    /// <summary>
    /// Runs the steps in a fixed order: config, surface selection, transport, discovery, planning,
    /// staging, deploy, restart, verification. A step that fails returns before the later steps
    /// run, so a deploy-script failure never reaches the restart.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(
        DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        SplunkServerDeploymentConfig cfg;
        try
        {
            // Malformed JSON is reported as a failed result rather than thrown to the caller.
            cfg = DeploymentConfigSerializer.Deserialize<SplunkServerDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex)
        {
            return Fail($"Invalid config JSON: {ex.Message}");
        }

        // At least one of the three surface flags must be set; with none there is nothing to plan
        // or stage.
        if (!cfg.DeployWeb && !cfg.DeployHec && !cfg.DeployManagementListener)
        {
            return Fail("No surface selected — enable at least Splunk Web or HTTP Event Collector.");
        }

        ISplunkTransport transport;
        try
        {
            // BuildTransport throws when required credentials are missing or cannot be
            // unprotected; that is reported here before any connection is used.
            transport = BuildTransport(cfg);
        }
        catch (Exception ex)
        {
            return Fail($"Failed to build connection: {ex.Message}");
        }

        try
        {
            // Disposing here closes the connection on every exit from the block, including the
            // early failure returns.
            await using (transport)
            {
                // A new GUID in "N" format (32 hex digits, no hyphens) gives each run its own staging
                // directory, so two deployments to the same host do not overwrite each other's files.
                var stagingDir = cfg.Platform == SplunkPlatform.Windows
                    ? $@"C:\Windows\Temp\teldabex-splunk-{Guid.NewGuid():N}"
                    : $"/tmp/teldabex-splunk-{Guid.NewGuid():N}";
                var bundlePath    = cfg.Platform == SplunkPlatform.Windows ? $@"{stagingDir}\bundle.pem"   : $"{stagingDir}/bundle.pem";
                var keyPath       = cfg.Platform == SplunkPlatform.Windows ? $@"{stagingDir}\key.pem"      : $"{stagingDir}/key.pem";
                var combinedPath  = cfg.Platform == SplunkPlatform.Windows ? $@"{stagingDir}\combined.pem" : $"{stagingDir}/combined.pem";

                // Trimming the leaf's trailing whitespace and adding a single newline keeps the leaf
                // and the chain-plus-root PEM separated by exactly one line break.
                var bundlePem   = material.CertPem.TrimEnd() + "\n" + ChainRootResolver.BuildChainPlusRootPem(material);
                // The key comes first, followed by the full chain; this text is staged only as
                // combined.pem.
                var combinedPem = material.KeyPem.TrimEnd() + "\n" + bundlePem;

                // Yields "user:password" only when both the username and the encrypted password are
                // set; a null value later forces a full restart instead of the web-scoped one.
                var adminCred = !string.IsNullOrWhiteSpace(cfg.SplunkAdminUsername) && !string.IsNullOrWhiteSpace(cfg.EncryptedSplunkAdminPassword)
                    ? cfg.SplunkAdminUsername + ":" + _protector.Unprotect(cfg.EncryptedSplunkAdminPassword) : null;

                SplunkDiscoveryResult? discovery = null;
                // Runs discovery on first use and caches the result, so the plan builders and the
                // management checks share one discovery run.
                SplunkDiscoveryResult Discover() =>
                    discovery ??= RunDiscoveryAsync(transport, cfg, ct).GetAwaiter().GetResult();

                if (cfg.Platform == SplunkPlatform.Windows)
                {
                    // On Windows the install root is discovered up front, before anything is staged.
                    discovery = await RunDiscoveryAsync(transport, cfg, ct);
                }

                // Only Windows has discovered anything at this point, so on Linux the configured
                // SplunkHome is always kept. The comparison ignores case, so a difference only in
                // path casing does not replace the configured value.
                if (discovery is not null && !string.IsNullOrWhiteSpace(discovery.ResolvedSplunkHome) &&
                    !string.Equals(discovery.ResolvedSplunkHome, cfg.SplunkHome, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "SplunkServer {Host}: using install root {Resolved} discovered from the splunkd service " +
                        "(configured value was {Configured})",
                        cfg.Host, discovery.ResolvedSplunkHome, cfg.SplunkHome);
                    // The record copy carries the discovered root into the plans, the restart
                    // command and the verification script.
                    cfg = cfg with { SplunkHome = discovery.ResolvedSplunkHome! };
                }

                var surfacePlans = new List<SurfaceDeployPlan>();
                if (cfg.DeployWeb) surfacePlans.Add(BuildWebPlan(cfg, Discover));
                if (cfg.DeployHec) surfacePlans.Add(BuildHecPlan(cfg, Discover));
                string? mgmtSkipNote = null;
                var mgmtDeployed = false;
                if (cfg.DeployManagementListener)
                {
                    // Once requireClientCert is enforced, a fresh certificate may no longer match the trust anchors
                    // the instance's clients were configured with. Refuse rather than guess at the wider trust topology.
                    if (Discover().RequireClientCert == true)
                    {
                        mgmtSkipNote =
                            "Skipped the management listener (8089): requireClientCert is enabled on this instance — " +
                            "changing its certificate without coordinating the fleet's trust anchors risks breaking " +
                            "client-cert auth. Review and deploy this surface manually if intended.";
                    }
                    else if (MgmtBlockedByKvStore(Discover()) is { } kvStoreBlock)
                    {
                        mgmtSkipNote = kvStoreBlock;
                    }
                    else
                    {
                        surfacePlans.Add(BuildMgmtPlan(cfg, Discover));
                        mgmtDeployed = true;
                    }
                }
                if (surfacePlans.Count == 0)
                {
                    return Fail($"Nothing deployed to {cfg.Host}: {mgmtSkipNote}");
                }
                // combined.pem is needed when HEC is selected or the management plan was actually
                // added. For a Web-only deploy it is not staged, and null is passed as its path.
                var stageCombined = cfg.DeployHec || mgmtDeployed;

                var stageFiles = new List<(string Path, string Content)>
                {
                    (bundlePath,   bundlePem),
                    (keyPath,      material.KeyPem),
                };
                if (stageCombined) stageFiles.Add((combinedPath, combinedPem));

                // The files must exist on the host before the deploy script that reads them runs.
                await transport.StageFilesAsync(stagingDir, stageFiles, ct);

                var deployScript = BuildDeployScript(
                    cfg.Platform, bundlePath, keyPath, stageCombined ? combinedPath : null, surfacePlans,
                    cfg.WindowsServiceAccount);
                var deployOutput = await transport.RunAsync(deployScript, TimeSpan.FromSeconds(90), ct, isPrivileged: true);

                // Without the completion marker the run is treated as incomplete, and only the
                // first 500 characters of output are reported.
                if (!deployOutput.Contains("TELDABEX_SPLUNK_DEPLOY_DONE"))
                {
                    return Fail($"Deploy script did not complete on {cfg.Host}: {Truncate(deployOutput, 500)}");
                }

                // Every planned surface is checked for its own failure line, and all failures are
                // reported together. Because this returns first, any failed surface means Splunk
                // is not restarted.
                var failures = surfacePlans.Select(s => (s.SurfaceName, Failure: ExtractSurfaceFailure(deployOutput, s.SurfaceName)))
                                          .Where(f => f.Failure is not null).ToList();
                if (failures.Count > 0)
                {
                    return Fail("Surface deploy failed: " + string.Join("; ", failures.Select(f => $"{f.SurfaceName}: {f.Failure}")));
                }

                // The scoped restart applies only when Web is the sole deployed surface. For
                // example, Web plus a skipped management listener still qualifies, because
                // mgmtDeployed stays false.
                var useWebScopedRestart = cfg.DeployWeb && !cfg.DeployHec && !mgmtDeployed;
                // The scoped restart also needs the admin credential; without it the full restart
                // is used.
                var canWebScopedRestart = useWebScopedRestart && adminCred is not null;

                var restartCmd = BuildRestartCommand(cfg.Platform, cfg.SplunkHome, canWebScopedRestart, adminCred);
                // The restart output is not checked for success; the verification script below
                // decides the outcome, and the output only ends up in the summary.
                var restartOutput = await transport.RunAsync(
                    restartCmd,
                    TimeSpan.FromMinutes(10),
                    ct,
                    isPrivileged: true);

                var deployedSurfaceNames = surfacePlans.Select(s => s.SurfaceName).ToList();

                var verificationScript = BuildRestartVerificationScript(cfg.Platform, cfg.SplunkHome);
                var verificationOutput = await transport.RunAsync(
                    verificationScript,
                    TimeSpan.FromSeconds(200),
                    ct,
                    isPrivileged: false);

                // On failure the first HEALTH_FAIL reason is preferred, with the first 300
                // characters of raw output as the fallback.
                if (!verificationOutput.Contains("TELDABEX_SPLUNK_HEALTH_OK"))
                {
                    var failure = ExtractHealthFailure(verificationOutput) ?? Truncate(verificationOutput, 300);
                    return Fail(
                        $"The certificate was deployed to {cfg.Host} ({string.Join(", ", deployedSurfaceNames)}) and the " +
                        $"configuration was updated, but Splunk did not come back after the restart: {failure} " +
                        "The certificate files are in place — resolve the startup failure on the host and start Splunk; " +
                        "a redeploy is not required. Each surface's previous certificate was backed up alongside it as " +
                        "'<name>.teldabex-bak-<timestamp>'.");
                }

                // This mirrors the choice made in BuildRestartCommand, so the summary names the
                // restart that was actually requested.
                var restartCommand = canWebScopedRestart ? "splunk restart splunkweb" : "splunk restart";
                var summary =
                    $"Deployed to {cfg.Host} ({cfg.Platform}): {string.Join(", ", deployedSurfaceNames)}. " +
                    $"Ran '{restartCommand}'" +
                    (useWebScopedRestart && !canWebScopedRestart
                        ? " (no Splunk admin credential configured for the scoped restart — used a full restart instead)."
                        : ".");
                if (mgmtSkipNote is not null) summary += " " + mgmtSkipNote;
                if (!string.IsNullOrWhiteSpace(restartOutput))
                    summary += " Restart output: " + Truncate(restartOutput, RestartOutputMaxLength);

                _logger.LogInformation(
                    "SplunkServer deployment to {Host} succeeded ({Surfaces})", cfg.Host, string.Join(",", deployedSurfaceNames));
                return new ExecutorResult(true, null, summary);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SplunkServer deployment to {Host} failed", cfg.Host);
            return Fail($"Splunk deployment failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the configured conf file, or the default for this home and platform. It passes the
    /// configured paths, the discovered web settings and the default file names to
    /// ResolveSurfacePaths. This is the only plan with a separate key path and with
    /// CombinedFile off.
    /// </summary>
    private static SurfaceDeployPlan BuildWebPlan(SplunkServerDeploymentConfig cfg, Func<SplunkDiscoveryResult> discover)
    {
        var confFile = cfg.WebConfigFile ?? SplunkScriptParts.WebLocalConf(cfg.SplunkHome, cfg.Platform);
        var resolved = SplunkScriptParts.ResolveSurfacePaths(
            cfg.WebServerCertPath, cfg.WebPrivKeyPath, discover().Web,
            "web-cert.pem", "web-key.pem", cfg.SplunkHome, cfg.Platform);
        return new SurfaceDeployPlan(
            "web", confFile, "settings",
            resolved.CertPath, resolved.KeyPath, CombinedFile: false,
            new[] { ("enableSplunkWebSSL", "true"), SslPasswordBlank }, null);
    }

    /// <summary>
    /// The HEC plan has no separate key path, sets CombinedFile and is the only plan that
    /// passes a final key list, here privKeyPath.
    /// </summary>
    private static SurfaceDeployPlan BuildHecPlan(SplunkServerDeploymentConfig cfg, Func<SplunkDiscoveryResult> discover)
    {
        var confFile = cfg.HecConfigFile ?? SplunkScriptParts.HecLocalConf(cfg.SplunkHome, cfg.Platform);
        var resolved = SplunkScriptParts.ResolveSurfacePaths(
            cfg.HecServerCertPath, null, discover().Hec,
            "hec-cert.pem", null, cfg.SplunkHome, cfg.Platform);
        return new SurfaceDeployPlan(
            "hec", confFile, "http",
            resolved.CertPath, null, CombinedFile: true,
            new[] { ("disabled", "0"), ("enableSSL", "1"), SslPasswordBlank },
            new[] { "privKeyPath" });
    }

    /// <summary>
    /// Unlike Web and HEC, the management conf file cannot be overridden from config; it always
    /// comes from MgmtLocalConf.
    /// </summary>
    private static SurfaceDeployPlan BuildMgmtPlan(SplunkServerDeploymentConfig cfg, Func<SplunkDiscoveryResult> discover)
    {
        var confFile = SplunkScriptParts.MgmtLocalConf(cfg.SplunkHome, cfg.Platform);
        var resolved = SplunkScriptParts.ResolveSurfacePaths(
            cfg.MgmtServerCertPath, null, discover().Mgmt,
            "mgmt-cert.pem", null, cfg.SplunkHome, cfg.Platform);
        return new SurfaceDeployPlan(
            "mgmt", confFile, "sslConfig",
            resolved.CertPath, null, CombinedFile: true,
            new[] { SslPasswordBlank }, null);
    }

    /// <summary>
    /// Discovery always runs unprivileged with a 30-second limit; ParseDiscoveryOutput turns its
    /// output into the cached result.
    /// </summary>
    private static async Task<SplunkDiscoveryResult> RunDiscoveryAsync(
        ISplunkTransport transport, SplunkServerDeploymentConfig cfg, CancellationToken ct)
    {
        var script = BuildDiscoveryScript(cfg.Platform, cfg.SplunkHome);
        var output = await transport.RunAsync(script, TimeSpan.FromSeconds(30), ct, isPrivileged: false);
        return ParseDiscoveryOutput(output);
    }

    /// <summary>
    /// Returns the text after the first HEALTH_FAIL marker, or null if there is none. Trimming each
    /// line lets CRLF output from Windows match too.
    /// </summary>
    private static string? ExtractHealthFailure(string output)
    {
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim().TrimEnd('\r');
            if (t.StartsWith("TELDABEX_SPLUNK_HEALTH_FAIL:", StringComparison.Ordinal))
                return t["TELDABEX_SPLUNK_HEALTH_FAIL:".Length..];
        }
        return null;
    }

    /// <summary>
    /// Returns the text after this surface's marker. For surface "hec", the line
    /// "SURFACE_FAIL:hec:bad path" yields "bad path". The trailing colon in the prefix keeps "hec"
    /// from matching a longer surface name.
    /// </summary>
    private static string? ExtractSurfaceFailure(string output, string surfaceName)
    {
        var prefix = $"SURFACE_FAIL:{surfaceName}:";
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim().TrimEnd('\r');
            if (t.StartsWith(prefix, StringComparison.Ordinal))
                return t[prefix.Length..];
        }
        return null;
    }

    /// <summary>
    /// For example, a 600-character string with max 500 becomes its first 500 characters followed
    /// by "…".
    /// </summary>
    private static string Truncate(string s, int max = 500) =>
        s.Length > max ? s[..max] + "…" : s;

    /// <summary>
    /// A Windows target always uses WinRM and must have a password; every other platform uses SSH.
    /// </summary>
    private ISplunkTransport BuildTransport(SplunkServerDeploymentConfig cfg)
    {
        if (cfg.Platform == SplunkPlatform.Windows)
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException("A password is required for a Windows Splunk target — WinRM has no private-key authentication.");
            return new WinRmSplunkTransport(
                cfg.Host, cfg.WinRmPort, cfg.IgnoreCertErrors, cfg.Username,
                _protector.Unprotect(cfg.EncryptedPassword));
        }
        return new SshSplunkTransport(BuildSshConnectionInfo(cfg));
    }

    /// <summary>
    /// Chooses key or password authentication from CredentialType; the selected secret is
    /// unprotected here and must be present.
    /// </summary>
    private ConnectionInfo BuildSshConnectionInfo(SplunkServerDeploymentConfig cfg)
    {
        AuthenticationMethod authMethod;
        if (cfg.CredentialType == SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPrivateKey))
                throw new InvalidOperationException("EncryptedPrivateKey is required.");
            var privKeyPem = _protector.Unprotect(cfg.EncryptedPrivateKey);
            // The stream is disposed when this method returns, and the PrivateKeyFile is built
            // from it before that.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(privKeyPem));
            authMethod = new PrivateKeyAuthenticationMethod(cfg.Username, new PrivateKeyFile(stream));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(cfg.EncryptedPassword))
                throw new InvalidOperationException("EncryptedPassword is required.");
            authMethod = new PasswordAuthenticationMethod(cfg.Username, _protector.Unprotect(cfg.EncryptedPassword));
        }
        return new ConnectionInfo(cfg.Host, cfg.SshPort, cfg.Username, authMethod);
    }

    /// <summary>
    /// Every failure goes through here with a message and a null summary; only the success path
    /// fills the summary.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
