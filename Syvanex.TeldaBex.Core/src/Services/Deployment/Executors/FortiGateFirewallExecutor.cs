/*
 * Deploys a certificate and its private key to a FortiGate over one SSH session and reports the
 * outcome as an ExecutorResult. ExecuteAsync validates the config and the key material, then runs
 * RunCli on a worker thread. RunCli fixes console output, resolves the effective VDOM, imports
 * into every VDOM that needs the certificate, binds each selected consumer, checks VIPs for drift
 * and uploads CA certificates. The order matters: bindings only run when at least one import
 * succeeded, and each binding in a VDOM without a successful import is reported as a failure
 * instead of being attempted.
 */
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Imports a locally-generated certificate onto a FortiGate and selects it
/// for the chosen consumers, over SSH.
///
/// <para>
/// This target needs the private key, which is only held for ACME/public
/// certificates.
/// </para>
///
/// <para>
/// Each binding is opt-in and managed independently: an unselected consumer
/// keeps its existing certificate. Selected VIPs are saved with the certificate
/// they carried when the target was configured, so drift can be flagged — but
/// deployment deliberately still overwrites a drifted VIP.
/// </para>
///
/// <para>
/// On appliances with virtual domains, the import and every consumer are scoped
/// to the VDOM that owns them: each VDOM has its own certificate store, its own
/// SSL-VPN certificate setting, and its own VIPs. A consumer whose VDOM the
/// certificate could not be imported into is reported as not attempted.
/// </para>
///
/// <para>
/// The CLI commands are built by FortiGateCli.
/// </para>
/// </summary>
internal sealed class FortiGateFirewallExecutor : IDeploymentExecutor
{
    /// <summary>
    /// Passed to FortiOsCliSession.BuildConnectionInfo together with the stored encrypted password
    /// or private key for the SSH login.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<FortiGateFirewallExecutor> _logger;

    public DeploymentTargetType TargetType => DeploymentTargetType.FortiGateFirewall;

    public FortiGateFirewallExecutor(IDataProtectionProvider dp,
                                     ILogger<FortiGateFirewallExecutor> logger)
    {
        // Data Protection only unprotects payloads that were protected under the same purpose
        // string, so this string must match the one used when the credentials were stored.
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    /// <summary>
    /// Any return here goes through Fail or a success result; exceptions from the SSH run are
    /// caught below, so callers get a result rather than an exception.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(DeploymentTarget target,
                                                    CertMaterial material,
                                                    CancellationToken ct = default)
    {
        FortiGateFirewallDeploymentConfig cfg;
        // A malformed config fails before any connection is opened, so nothing on the appliance
        // changes.
        try { cfg = DeploymentConfigSerializer.Deserialize<FortiGateFirewallDeploymentConfig>(target.ConfigJson); }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        // The key is checked before the leaf; if either is blank the method returns without
        // connecting.
        if (string.IsNullOrWhiteSpace(material.KeyPem))
        {
            return Fail("No private key available — FortiGate import requires it, " +
                        "and it is only held for ACME/public certificates.");
        }
        if (string.IsNullOrWhiteSpace(material.CertPem))
            return Fail("No leaf certificate available for this deployment target.");

        // If the token is already cancelled when Task.Run would start, the resulting cancellation
        // exception is caught below and reported as a failed deployment.
        try
        {
            // Runs off-thread: the SSH session is synchronous.
            var run = await Task.Run(() => RunCli(cfg, material, material.CertPem, material.KeyPem), ct);

            // Non-null only when no VDOM took the certificate; RunCli then carries the first
            // VDOM's import failure and no binding was attempted.
            var importFailure = run.ImportFailure;
            if (importFailure is not null)
            {
                _logger.LogWarning("FortiGate import to {Host} failed at '{Command}': {Marker}",
                    cfg.Host, importFailure.SafeCommand, importFailure.Marker);
                return Fail($"Importing the certificate into 'vpn certificate local' on {cfg.Host} " +
                            $"failed. FortiOS reported '{importFailure.Marker}' on '{importFailure.SafeCommand}'. " +
                            $"CLI output: {FortiOsCliSession.TrimForMessage(importFailure.Output)}");
            }

            var applied  = run.Applied;
            var failures = run.Failures;
            var driftedVips = run.DriftedVips;

            // One rejected binding makes the whole result unsuccessful even though the certificate
            // is on the appliance and other bindings may have applied. Drift and CA notes are not
            // part of this message, and only the first failure's CLI output is quoted.
            if (failures.Count > 0)
            {
                var detail = string.Join(" | ", failures.Select(f =>
                    $"{f.What}: FortiOS reported '{f.Failure.Marker}' on '{f.Failure.SafeCommand}'"));

                _logger.LogWarning("FortiGate {Host}: certificate '{Cert}' imported but {Count} binding(s) failed: {Detail}",
                    cfg.Host, cfg.CertificateName, failures.Count, detail);

                return Fail(
                    $"The certificate '{cfg.CertificateName}' WAS imported into " +
                    $"'vpn certificate local' on {cfg.Host} and is present on the " +
                    $"appliance, but {failures.Count} binding(s) failed: {detail}. " +
                    (applied.Count > 0 ? "Applied successfully: " + string.Join("; ", applied) + ". " : "") +
                    "You can also select the certificate by name in the appliance GUI. " +
                    "CLI output: " + FortiOsCliSession.TrimForMessage(failures[0].Failure.Output));
            }

            _logger.LogInformation(
                "FortiGate import of '{Cert}' to {Host} succeeded ({Applied})",
                cfg.CertificateName, cfg.Host, string.Join("; ", applied));

            var msg = $"Imported certificate '{cfg.CertificateName}' into " +
                      $"'vpn certificate local' on {cfg.Host}.";
            // A run with no selected consumers still counts as success, because the import itself
            // went through.
            msg += applied.Count > 0
                ? " Applied to: " + string.Join("; ", applied) + "."
                : " No consumers were selected, so nothing was re-pointed.";

            // Drift is informational only; these VIPs were already re-pointed by RunCli.
            if (driftedVips.Count > 0)
            {
                msg += " Note — these VIPs carried a different certificate than when the " +
                       "target was configured, and were re-pointed anyway: " +
                       string.Join(", ", driftedVips) + ".";
            }

            // CA uploads are best-effort: a failure here is a note, never a
            // failure, because the leaf is already imported and may be live.
            if (run.CaUploaded.Count > 0)
                msg += $" Uploaded to vpn certificate ca: {string.Join(", ", run.CaUploaded)}.";

            // Failed CA uploads are appended as a note, and the result below stays successful.
            if (run.CaFailures.Count > 0)
            {
                msg += " Could not upload the following CA certificate(s) (unverified API — " +
                       "import manually under Network → Certificates if consumers report an " +
                       $"incomplete chain): {string.Join("; ", run.CaFailures)}.";
            }

            return new ExecutorResult(true, Notes: msg);
        }
        catch (Exception ex)
        {
            // cfg is always assigned here, since config errors returned earlier, so the host can
            // be logged.
            _logger.LogError(ex, "FortiGate deployment to {Host} failed", cfg.Host);
            return Fail("FortiGate CLI deployment failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Outcome of the whole synchronous SSH sequence.
    /// <para>
    /// ImportFailure non-null means the certificate could not be imported into
    /// any VDOM and the binding phase was skipped; otherwise Applied/Failures
    /// describe each binding, and a consumer in a VDOM whose import failed is
    /// listed as a failure without being attempted.
    /// </para>
    /// <para>
    /// DriftedVips lists VIPs whose observed certificate differed from the one
    /// recorded when the target was configured. Deployment proceeds regardless;
    /// the list exists so the result can explain it.
    /// </para>
    /// </summary>
    private sealed record CliRun(
        FortiOsCliFailure? ImportFailure,
        List<string> Applied,
        List<BindingFailure> Failures,
        List<string> DriftedVips,
        List<string> CaUploaded,
        List<string> CaFailures);

    /// <summary>One consumer binding that FortiOS rejected or could not resolve.</summary>
    private sealed record BindingFailure(string What, FortiOsCliFailure Failure);

    /// <summary>
    /// Runs synchronously on one SSH session in a fixed order: console setup, VDOM detection,
    /// imports, management, SSL-VPN and VIP bindings, then CA uploads. The using declaration
    /// disposes the session on every exit, including the early return when no import succeeded.
    /// </summary>
    private CliRun RunCli(FortiGateFirewallDeploymentConfig cfg, CertMaterial material, string certPem, string keyPem)
    {
        var connInfo = FortiOsCliSession.BuildConnectionInfo(
            cfg.Host, cfg.SshPort, cfg.Username, cfg.CredentialType,
            cfg.EncryptedPassword, cfg.EncryptedPrivateKey, _protector);

        using var cli = FortiOsCliSession.Connect(connInfo, cfg.TimeoutSeconds);
        cli.KeyPem = keyPem;

        // Make sure output isn't paginated before anything else, so each
        // command's whole output is read before the next command is sent.
        cli.Send("config system console");
        // The three commands must run as a group; 'end' leaves 'config system console' before the
        // status query.
        cli.Send("set output standard");
        cli.Send("end");

        // 'multi-vdom' decides whether `config vdom` / `edit <vdom>` are legal
        // at all, so the effective VDOM is resolved before anything is changed.
        var status    = cli.Send("get system status");
        // Read from 'get system status' so every later command can decide whether to enter 'config
        // vdom'.
        var multiVdom = FortiGateCli.DetectMultiVdom(status);
        // 'with' makes a copy, so the caller's config object keeps its original VDOM while
        // everything below uses the effective one.
        cfg = cfg with { Vdom = FortiGateCli.ResolveEffectiveVdom(cfg.Vdom, multiVdom) };

        var applied     = new List<string>();
        var failures    = new List<BindingFailure>();
        var driftedVips = new List<string>();

        // The VDOMs whose SSL-VPN gets the certificate.
        var sslVpnVdoms = cfg.ResolveSslVpnVdoms();

        // The import loop visits every DISTINCT VDOM the certificate needs to
        // land in: each selected VIP's, plus the SSL-VPN's (which may name a
        // VDOM that owns no VIPs at all). With none of those, the certificate
        // is imported once into the effective VDOM.
        var importVdoms = sslVpnVdoms
            .Concat(cfg.SelectedVips.Select(v => v.Vdom ?? cfg.Vdom))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .DefaultIfEmpty(cfg.Vdom)
            .ToList();

        // Track WHICH VDOMs imported so a consumer in a VDOM whose import
        // failed is reported as such, with that import's failure.
        var imported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keeps each failed VDOM with its own failure so 'not attempted' entries can quote the
        // exact import error. Example: SSL-VPN VDOMs ["root"], VIPs in "Root", in "DMZ" and one
        // with no VDOM while the effective VDOM is "root" give importVdoms ["root", "DMZ"], since
        // the match ignores case. With no SSL-VPN VDOMs and no VIPs the list is just the effective
        // VDOM.
        var importFailures = new List<(string Vdom, FortiOsCliFailure Failure)>();

        foreach (var vdom in importVdoms)
        {
            // SendAll returns null when every command succeeded, otherwise the first failure; the
            // loop carries on so other VDOMs still get the certificate.
            var importFailure = cli.SendAll(
                FortiGateCli.ImportCommands(cfg.CertificateName, certPem, keyPem, vdom));

            if (importFailure is null)
                imported.Add(vdom);
            else
            {
                importFailures.Add((vdom, importFailure));
                // Back out of whatever config mode the failed import stopped in.
                cli.Send("abort");
                cli.Send("end");
                cli.Send("end");
            }
        }

        // Every binding below goes through the same runner: a success is
        // recorded as applied, a rejection as a failure, and the run goes on.
        void Bind(string what, IEnumerable<(string Command, string Logged)> commands)
        {
            var bindFailure = cli.SendAll(commands);

            if (bindFailure is null)
                applied.Add(what);
            else
            {
                failures.Add(new BindingFailure(what, bindFailure));
                // Back out of whatever config mode the failed binding stopped in.
                cli.Send("abort");
                cli.Send("end");
                cli.Send("end");
            }
        }

        // No VDOM holds the certificate, so there is nothing to bind and no VDOM to upload CAs
        // into.
        if (imported.Count == 0)
        {
            return new CliRun(importFailures[0].Failure, applied, failures,
                              driftedVips, new List<string>(), new List<string>());
        }

        // Management GUI — only when selected.
        if (cfg.UpdateManagementCert)
        {
            // Uses the effective VDOM resolved above.
            Bind("the HTTPS admin GUI (config system global / set admin-server-cert)",
                 FortiGateCli.ManagementCertCommands(cfg.CertificateName, cfg.Vdom));
        }

        // SSL-VPN portal: one binding per configured VDOM.
        foreach (var vdom in sslVpnVdoms)
        {
            // VDOM names appear in labels only when the certificate went into more than one VDOM;
            // otherwise they would add nothing.
            var what = importVdoms.Count > 1
                ? $"the SSL-VPN in {VdomLabel(vdom)} (config vpn ssl settings / set servercert)"
                : "the SSL-VPN (config vpn ssl settings / set servercert)";

            // Binding a certificate that never imported into this VDOM would
            // surface as a reference error — true but not actionable. Say
            // what actually happened.
            if (!imported.Contains(vdom))
            {
                // First always finds an entry: this VDOM came from sslVpnVdoms, which is in
                // importVdoms, and a VDOM missing from imported was added to importFailures under
                // the same case-insensitive match.
                failures.Add(new BindingFailure(
                    $"{what} — not attempted, the certificate failed to import into {VdomLabel(vdom)}",
                    importFailures.First(f => VdomEquals(f.Vdom, vdom)).Failure));
                continue;
            }

            Bind(what, FortiGateCli.SslVpnCertCommands(cfg.CertificateName, vdom));
        }

        // Firewall VIPs — scoped to the VDOM that owns the VIP. Before
        // overwriting, check whether the VIP already carried some other
        // certificate than the one saved when the target was configured. This
        // is informational: deployment proceeds regardless.
        foreach (var vip in cfg.SelectedVips)
        {
            var vdom = vip.Vdom ?? cfg.Vdom;

            // Drift is read from the VIP's OWN VDOM.
            if (!string.IsNullOrEmpty(vip.ExpectedCertificate))
            {
                // A blank VDOM reads the VIP without entering 'config vdom'; when scoped, the
                // closing 'end' leaves VDOM context so the next command starts from the top level.
                var scoped = !string.IsNullOrWhiteSpace(vdom);
                if (scoped) { cli.Send("config vdom"); cli.Send("edit " + vdom); }

                var current = cli.Send("show firewall vip " + vip.Name);

                if (scoped) cli.Send("end");

                // A null value means the VIP has no ssl-certificate set, which is never counted as
                // drift.
                var observed = FortiGateCli.ParseSetValue(current, "ssl-certificate");
                // Example: expected 'old' and observed 'other' with this deployment named 'new' is
                // drift; observed 'old' or 'new' is not. The comparisons are ordinal, so case
                // matters.
                if (observed is not null
                    && !string.Equals(observed, vip.ExpectedCertificate, StringComparison.Ordinal)
                    // Already carrying this deployment's certificate is not drift.
                    && !string.Equals(observed, cfg.CertificateName, StringComparison.Ordinal))
                {
                    driftedVips.Add($"{vip.Name} (was '{vip.ExpectedCertificate}', found '{observed}')");
                }
            }

            var what = importVdoms.Count > 1
                ? $"firewall VIP '{vip.Name}' in {VdomLabel(vdom)}"
                : $"firewall VIP '{vip.Name}'";

            // The drift check above still runs for a VIP whose VDOM failed to import, so it can
            // appear both as drifted and as not attempted.
            if (!imported.Contains(vdom))
            {
                failures.Add(new BindingFailure(
                    $"{what} — not attempted, the certificate failed to import into {VdomLabel(vdom)}",
                    importFailures.First(f => VdomEquals(f.Vdom, vdom)).Failure));
                continue;
            }

            Bind(what, FortiGateCli.VipCertCommands(vip.Name, cfg.CertificateName, vdom));
        }

        // CA certificates go BEST-EFFORT and never fail the deployment. They
        // are uploaded into the effective VDOM if the import landed there,
        // otherwise into the first VDOM that did import.
        var caVdom = imported.Contains(cfg.Vdom) ? cfg.Vdom : imported.First();
        // Example: if the effective VDOM 'root' imported, the CAs go to 'root'; if only 'DMZ'
        // imported, they go to 'DMZ'. imported.First cannot throw here, because a run with no
        // successful import returned earlier.
        var (caUploaded, caFailures) = UploadCaCertificates(cli, cfg with { Vdom = caVdom }, material);

        return new CliRun(null, applied, failures, driftedVips,
                          caUploaded, caFailures);
    }

    /// <summary>Case-insensitive VDOM equality, "" standing in for no VDOM.</summary>
    private static bool VdomEquals(string? a, string? b)
        => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Human label for a VDOM: its name, or the default when none is scoped.</summary>
    private static string VdomLabel(string? vdom)
        => string.IsNullOrWhiteSpace(vdom) ? "the default VDOM" : $"VDOM '{vdom}'";

    /// <summary>
    /// Uploads the material's chain certificates plus its resolved root as
    /// &lt;certificate name&gt;-ca-N, skipping names already present in the
    /// appliance's CA table. Never throws: each problem is returned as a
    /// failure entry instead.
    /// </summary>
    private static (List<string> Uploaded, List<string> Failed) UploadCaCertificates(
        FortiOsCliSession cli, FortiGateFirewallDeploymentConfig cfg, CertMaterial material)
    {
        var uploaded = new List<string>();
        var failed   = new List<string>();

        // A chain that cannot be parsed gives no uploads and no failure entries, so the result
        // mentions no CAs at all.
        List<X509Certificate2> certs;
        try { certs = CollectChainAndRoot(material); }
        catch { return (uploaded, failed); }

        if (certs.Count == 0)
            return (uploaded, failed);

        HashSet<string> existing;
        try
        {
            // If listing the CA table throws, nothing is treated as already present and every name
            // is attempted.
            var scoped = !string.IsNullOrWhiteSpace(cfg.Vdom);
            if (scoped) { cli.Send("config vdom"); cli.Send("edit " + cfg.Vdom); }

            var caList = cli.Send("get vpn certificate ca");

            if (scoped) cli.Send("end");

            existing = FortiGateCli.ParseCaCertificateNames(caList)
                .ToHashSet(StringComparer.Ordinal);
        }
        catch
        {
            existing = new HashSet<string>(StringComparer.Ordinal);
        }

        // Incremented before the skip check, so a certificate's name depends only on its position:
        // the third one is always -ca-3 even when -ca-1 already exists.
        var index = 0;
        foreach (var cert in certs)
        {
            index++;
            try
            {
                var name = CaCertificateName(cfg.CertificateName, index);
                // The check is by name only, so an existing entry with that name is left as it is
                // whatever it contains.
                if (existing.Contains(name))
                    continue;

                var failure = cli.SendAll(
                    FortiGateCli.CaImportCommands(name, cert.ExportCertificatePem(), cfg.Vdom));

                if (failure is null)
                {
                    uploaded.Add(name);
                }
                else
                {
                    // The failure is recorded, and the loop goes on to the next certificate.
                    failed.Add($"{name}: FortiOS reported '{failure.Marker}'");
                    // Back out of whatever config mode the failed import stopped in.
                    cli.Send("abort");
                    cli.Send("end");
                    cli.Send("end");
                }
            }
            catch (Exception ex)
            {
                failed.Add($"CA cert #{index}: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the name-exists skip, so each certificate from
                // CollectChainAndRoot is disposed exactly once.
                cert.Dispose();
            }
        }

        return (uploaded, failed);
    }

    /// <summary> Chain certificates plus the resolved root, the root only when the chain does not already hold it. </summary>
    internal static List<X509Certificate2> CollectChainAndRoot(CertMaterial material)
    {
        // The order is the chain as given, then the root last when it is added, which decides the
        // -ca-N numbering.
        var certs = new List<X509Certificate2>();
        if (!string.IsNullOrWhiteSpace(material.ChainPem))
        {
            var chain = new X509Certificate2Collection();
            // Every PEM certificate block in ChainPem becomes one entry.
            chain.ImportFromPem(material.ChainPem);
            certs.AddRange(chain.Cast<X509Certificate2>());
        }

        // The root is resolved separately from the chain, because the chain may not contain it.
        var root = ChainRootResolver.TryResolveRoot(material);
        if (root is not null)
        {
            // Thumbprints are hex strings, so they are compared ignoring case; a root already in
            // the chain is disposed because nobody else would own it.
            if (certs.Any(c => c.Thumbprint.Equals(root.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                root.Dispose();
            else
                certs.Add(root);
        }

        return certs;
    }

    /// <summary>
    /// "{certificate name}-ca-{position}", sanitized; a long certificate name is cut before the
    /// suffix, so each CA keeps its position in the 31-character name.
    /// </summary>
    internal static string CaCertificateName(string certificateName, int position)
    {
        var suffix = $"-ca-{position}";
        var stem = SanitizeCaName(certificateName);
        return stem.Substring(0, Math.Min(stem.Length, 31 - suffix.Length)) + suffix;
    }

    /// <summary> Letters, digits, '-', '.' and '_' kept, anything else becomes '-'; capped at 31 chars. </summary>
    internal static string SanitizeCaName(string raw)
    {
        // Example: 'My Cert!-ca-1' becomes 'My-Cert--ca-1'. char.IsLetterOrDigit also keeps
        // non-ASCII letters.
        var name = new string(raw.Select(c =>
            char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '-').ToArray());
        // Names of 31 characters or fewer pass through unchanged; longer ones keep only their
        // first 31 characters.
        return name.Length > 31 ? name.Substring(0, 31) : name;
    }

    /// <summary>
    /// Every unsuccessful result in ExecuteAsync is built here with success false and the given
    /// message.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);
}
