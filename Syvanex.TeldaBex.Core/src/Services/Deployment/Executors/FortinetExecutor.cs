/*
 * Imports a leaf certificate and its private key into a FortiOS appliance by driving the appliance
 * CLI over a single SSH shell session, then optionally makes it the admin interface certificate
 * and uploads the issuing CA chain. ExecuteAsync validates the stored config and the certificate
 * material, builds the SSH connection from credentials unprotected with the data protector, and
 * runs the blocking RunCli on a worker thread. RunCli sends each command, waits for the prompt,
 * and scans the reply for error markers. The first marker found stops the import or pin stage and
 * is returned in a CliRun record. CA upload failures are collected but never turn the overall
 * result into a failure.
 */
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Logging;
using Renci.SshNet;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Deployment.Fortinet;

namespace Syvanex.TeldaBex.Core.Services.Deployment.Executors;

/// <summary>
/// Imports a certificate on a Fortinet appliance over its native SSH/CLI. Every model implements the same
/// FortiOS CLI grammar, so this performs the FortiOS imperative "Import certificate (local)" sequence —
/// see <see cref="FortiOsCliSession"/> for the grammar.
/// </summary>
internal sealed class FortinetExecutor : IDeploymentExecutor
{
    /// <summary>
    /// Created with a fixed purpose string, so the encrypted password and SSH key in the config can
    /// only be unprotected by a protector created with that same purpose.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ILogger<FortinetExecutor> _logger;

    public Models.DeploymentTargetType TargetType => Models.DeploymentTargetType.Fortinet;

    /// <summary>FortiOS's shared CLI prompt grammar (exposed for tests). See <see cref="FortiOsCliSession"/>.</summary>
    internal static Regex CommandPrompt => FortiOsCliSession.CommandPrompt;

    public FortinetExecutor(IDataProtectionProvider dp, ILogger<FortinetExecutor> logger)
    {
        _protector = dp.CreateProtector("Syvanex.TeldaBex.Deployment.Credentials");
        _logger = logger;
    }

    /// <summary>
    /// Every expected problem becomes a failed ExecutorResult instead of a thrown exception: bad
    /// config JSON, a missing key or certificate, disallowed characters, connection-build errors,
    /// CLI error markers and any exception from the session. A success result carries a summary of
    /// the import, the pin and the CA uploads.
    /// </summary>
    public async Task<ExecutorResult> ExecuteAsync(
        Models.DeploymentTarget target, CertMaterial material, CancellationToken ct = default)
    {
        Models.FortinetDeploymentConfig cfg;
        try
        {
            // A deserialization exception becomes a failure message instead of propagating to the
            // caller.
            cfg = Models.DeploymentConfigSerializer.Deserialize<Models.FortinetDeploymentConfig>(target.ConfigJson);
        }
        catch (Exception ex) { return Fail("Invalid config JSON: " + ex.Message); }

        // The key is checked first because the import sequence always sends set private-key, so
        // the command list cannot be built without it.
        if (string.IsNullOrWhiteSpace(material.KeyPem))
            return Fail("No private key available — Fortinet import requires it, and it is only held for ACME/public certificates.");
        if (string.IsNullOrWhiteSpace(material.CertPem))
            return Fail("No leaf certificate available for this deployment target.");
        // These values are placed inside double-quoted CLI arguments or sent as bare words. A
        // quote would end the argument early, and a CR or LF would turn the rest into a separate
        // command. Null values pass this check.
        if (HasUnsafeCliChars(cfg.CertificateName) || HasUnsafeCliChars(cfg.Vdom) || HasUnsafeCliChars(cfg.ConfigPath))
            return Fail("Certificate name, VDOM and config path must not contain quotes or line breaks.");

        ConnectionInfo connectionInfo;
        try { connectionInfo = BuildConnectionInfo(cfg); }
        catch (Exception ex) { return Fail("Failed to build SSH connection: " + ex.Message); }

        try
        {
            // RunCli does blocking SSH I/O, so it is moved off the caller's thread; any exception
            // it throws lands in the catch below.
            var run = await Task.Run(() => RunCli(connectionInfo, cfg, material, material.CertPem, material.KeyPem), ct);

            // RunCli stops at the first marker it finds, so at most one of ImportFailure and
            // PinFailure is set; the import failure is checked first.
            if (run.ImportFailure is { } importFail)
            {
                _logger.LogWarning("Fortinet import to {Host} failed at '{Command}': {Marker}",
                    cfg.Host, importFail.SafeCommand, importFail.Marker);
                return Fail($"Importing the certificate failed. FortiOS reported '{importFail.Marker}' on " +
                            $"'{importFail.SafeCommand}'. CLI output: {Trim(importFail.Output)}");
            }
            if (run.PinFailure is { } pinFail)
            {
                // The cert itself is in place; only the GUI pin failed. End state: stored but not active.
                _logger.LogWarning("Fortinet: certificate '{Cert}' imported to {Host} but pinning it to the admin GUI failed at '{Command}' ({Platform}): {Marker}",
                    cfg.CertificateName, cfg.Host, pinFail.SafeCommand, run.Platform, pinFail.Marker);
                return Fail($"The certificate '{cfg.CertificateName}' WAS imported into '{cfg.ConfigPath}' on {cfg.Host} and is present on the appliance, but pinning it to the HTTPS admin GUI " +
                            $"failed: FortiOS reported '{pinFail.Marker}' on '{pinFail.SafeCommand}'. " +
                            $"Detected platform: {run.Platform}. If that is wrong, the management-certificate " +
                            $"keyword differs between families — FortiGate uses 'config system global' / " +
                            $"'set admin-server-cert', FortiManager and FortiAnalyzer use 'config system admin " +
                            $"setting' / 'set admin_server_cert'. You can also select the certificate by name in " +
                            $"the appliance GUI, or untick 'Update management certificate' to import only. " +
                            $"CLI output: {Trim(pinFail.Output)}");
            }

            _logger.LogInformation("Fortinet import of '{Cert}' to {Host} succeeded (platform {Platform})",
                cfg.CertificateName, cfg.Host, run.Platform);

            // Pin text is added only when pinning was requested, and the CA lists only when they
            // are non-empty.
            var msg = $"Imported certificate '{cfg.CertificateName}' into '{cfg.ConfigPath}' on {cfg.Host}.";
            if (cfg.UpdateManagementCert) msg += $" Pinned it to the HTTPS management interface ({run.PinCommandUsed}).";
            if (run.CaUploaded.Count > 0) msg += $" Uploaded to {CaConfigPathFor(run.Platform)}: {string.Join(", ", run.CaUploaded)}.";
            // CA failures are appended to a success result, so a partial chain still reports
            // success.
            if (run.CaFailures.Count > 0) msg += " Could not upload the following CA certificate(s) (unverified API — import manually if consumers report an incomplete chain): "
                    + string.Join("; ", run.CaFailures) + ".";
            return new ExecutorResult(true, null, msg);
        }
        catch (Exception ex)
        {
            // Covers connect and authentication errors, exceptions from the shell session and any
            // other runtime error. cfg is always assigned here, because a failed deserialization
            // returned before this try.
            _logger.LogError(ex, "Fortinet import to {Host} failed", cfg.Host);
            return Fail("Fortinet CLI import failed: " + ex.Message);
        }
    }

    /// <summary>One connect → detect → vdom → import → (optional) pin → disconnect over a shell channel.</summary>
    private CliRun RunCli(ConnectionInfo connectionInfo, Models.FortinetDeploymentConfig cfg, CertMaterial material,
        string certPem, string keyPem)
    {
        // Clamps the configured timeout to the range 10–600 seconds: 5 becomes 10 s, 900 becomes
        // 600 s, 30 stays 30 s. The same value bounds every prompt wait in the session.
        var timeout = TimeSpan.FromSeconds(Math.Clamp(cfg.TimeoutSeconds, 10, 600));
        using var ssh = new SshClient(connectionInfo);
        ssh.Connect();
        // Opens an interactive vt100 shell with an 8192-byte buffer. Commands are written as
        // lines, and each answer is read back by matching the prompt.
        using var shell = ssh.CreateShellStream("vt100", 200, 1000, 800, 600, 8192);
        // Reads the login banner up to the first prompt, so that text is not mixed into the output
        // of the first command.
        Expect(shell, timeout);

        // Identify the family before touching anything that differs between them.
        var platform = DetectPlatform(Send(shell, "get system status", timeout, keyPem), cfg.ConfigPath);

        // With a VDOM, the import is wrapped in config vdom / edit <vdom> and closed with an extra
        // end, which gives nine commands instead of six.
        var hasVdom = !string.IsNullOrWhiteSpace(cfg.Vdom);
        // Each entry pairs the command that is actually sent with a display form. Only the display
        // form goes into CliFailure.SafeCommand, the logs and the messages.
        var ops = new List<(string cmd, string safe)>();
        if (hasVdom) { ops.Add(("config vdom", "config vdom")); ops.Add(("edit " + cfg.Vdom, $"edit {cfg.Vdom}")); }
        ops.Add(($"config {cfg.ConfigPath}", $"config {cfg.ConfigPath}"));
        ops.Add(($"edit \"{cfg.CertificateName}\"", $"edit \"{cfg.CertificateName}\""));
        // The private key is set before the certificate. In the display form, each PEM is replaced
        // by a placeholder.
        ops.Add(($"set private-key \"{keyPem}\"", $"set private-key \"<redacted>\""));
        ops.Add(($"set certificate \"{certPem}\"", $"set certificate \"<certificate PEM>\""));
        ops.Add(("next", "next"));
        ops.Add(("end", "end"));
        if (hasVdom) ops.Add(("end", "end"));   // close 'config vdom'

        // The first command whose output holds a marker ends the run. Later commands, the pin and
        // the CA upload are then not sent, and the using declarations close the shell and the
        // client.
        foreach (var (cmd, safe) in ops)
        {
            var output = Send(shell, cmd, timeout, keyPem);
            var marker = FindMarker(output);
            if (marker is not null)
                return new CliRun(platform, PinCommandFor(platform), new CliFailure(safe, marker, output),
                    null, [], []);
        }

        // Import succeeded. Pin it to the appliance's own admin GUI/API listener — the wizard's
        // "Update management certificate" checkbox. Keyword and scope differ between families.
        var pinCommandUsed = PinCommandFor(platform);
        // Pinning runs only after every import command came back without a marker.
        if (cfg.UpdateManagementCert)
        {
            var pin = new List<string>();
            // With VDOMs in use, global settings are reached through config global, which the
            // final end closes.
            if (hasVdom) pin.Add("config global");
            // An Unknown platform takes the else branch, with config system global and the
            // hyphenated keyword.
            if (platform == FortiPlatform.FortiManagerOrAnalyzer)
            {
                pin.Add("config system admin setting");
                pin.Add($"set admin_server_cert \"{cfg.CertificateName}\"");
                pin.Add("end");
            }
            else
            {
                pin.Add("config system global");
                pin.Add($"set admin-server-cert \"{cfg.CertificateName}\"");
                pin.Add("end");
            }
            if (hasVdom) pin.Add("end");

            // A marker here returns a run with PinFailure set and empty CA lists, so no CA upload
            // is attempted.
            foreach (var op in pin)
            {
                var output = Send(shell, op, timeout, keyPem);
                var marker = FindMarker(output);
                if (marker is not null)
                    return new CliRun(platform, pinCommandUsed, null,
                        new CliFailure(op, marker, output), [], []);
            }
        }

        // ── Re-upload the upstream CA chain so the whole chain is on the appliance. ─────────────
        // Pinning the leaf does NOT make FortiOS learn the intermediates: vpn certificate local
        // entries hold exactly ONE certificate. The intermediates and root each need their own entry
        // in the CA store. Best-effort — a failure is REPORTED, never rolled back (the
        // leaf imported and pinned is a complete success; the chain is additive on top).
        var (caUploaded, caFailures) = UploadCaCertificates(shell, cfg, material, platform, timeout, keyPem, hasVdom);

        // Reached only when the import and any requested pin raised no marker. Every earlier
        // return leaves cleanup to the using declarations.
        shell.WriteLine("exit");
        ssh.Disconnect();
        return new CliRun(platform, pinCommandUsed, null, null, caUploaded, caFailures);
    }

    /// <summary>
    /// Uploads each intermediate and root as its own CA entry, after the leaf. Every failure
    /// is recorded and the rest continue — a CA that already exists, or a CLI keyword that differs on
    /// this FortiOS release, must never undo a successful pinned import.
    /// </summary>
    private (List<string> uploaded, List<string> failures) UploadCaCertificates(
        Renci.SshNet.ShellStream shell, Models.FortinetDeploymentConfig cfg,
        CertMaterial material, FortiPlatform platform, TimeSpan timeout, string keyPem, bool wrapVdom)
    {
        // Both lists are returned even on an early exit, so the caller can check their counts in
        // every case.
        var uploaded = new List<string>();
        var failures = new List<string>();

        List<System.Security.Cryptography.X509Certificates.X509Certificate2> chain;
        // Any exception while collecting the chain yields two empty lists, so the result message
        // mentions neither uploads nor failures.
        try { chain = FortiGateFirewallExecutor.CollectChainAndRoot(material); }
        catch { return (uploaded, failures); }   // unparseable chain — the leaf still deployed fine

        if (chain.Count == 0) return (uploaded, failures);

        // Chosen once per run. An Unknown platform uses vpn certificate ca, the same store as
        // FortiGate.
        var configPath = CaConfigPathFor(platform);
        var ordinal = 0;
        foreach (var ca in chain)
        {
            ordinal++;
            try
            {
                // Names come from the leaf name and the 1-based position: a leaf named "web" gives
                // "web-ca-1", "web-ca-2" and so on; a long leaf name is cut before the suffix, so the
                // position stays. A re-run therefore produces the same names, and the numbering also
                // counts entries that failed.
                var name = FortiGateFirewallExecutor.CaCertificateName(cfg.CertificateName, ordinal);
                const string field = "set ca";   // CLI keyword

                var ops = new List<(string cmd, string safe)>();
                if (wrapVdom) { ops.Add(("config vdom", "config vdom")); ops.Add(("edit " + cfg.Vdom, $"edit {cfg.Vdom}")); }
                ops.Add(($"config {configPath}", $"config {configPath}"));
                ops.Add(($"edit \"{name}\"", $"edit \"{name}\""));
                // The exported PEM is sent inside one quoted argument, while the display form
                // shows only a placeholder.
                var pem = ca.ExportCertificatePem();
                ops.Add(($"{field} \"{pem}\"", $"{field} \"<CA certificate PEM>\""));
                ops.Add(("next", "next"));
                ops.Add(("end", "end"));
                if (wrapVdom) ops.Add(("end", "end"));

                // Set only when a marker is found, so a CA is listed as uploaded only if all of
                // its commands came back clean.
                bool failed = false;
                foreach (var (cmd, safe) in ops)
                {
                    // Output is scanned for markers in the same way as in the import stage; apart
                    // from the marker, the command output is not kept.
                    var marker = FindMarker(Send(shell, cmd, timeout, keyPem));
                    if (marker is null) continue;
                    // Almost always FortiOS's own Duplicate marker on a re-run — CA entries are not
                    // client-side idempotent, and that is fine.
                    failures.Add($"{name}: FortiOS reported '{marker}' on '{safe}'");
                    failed = true;
                    // Unwind whatever mode the failure left open before the next CA — otherwise every
                    // subsequent command in this session runs in the wrong context and corrupts it.
                    Send(shell, "abort", timeout, keyPem);
                    // The output of these unwind commands is not checked, and the loop moves on to
                    // the next CA either way.
                    Send(shell, "end", timeout, keyPem);
                    Send(shell, "end", timeout, keyPem);
                    break;
                }
                if (!failed) uploaded.Add(name);
            }
            catch (Exception ex)
            {
                // An exception, such as one from exporting the PEM, is recorded under the ordinal,
                // because the name may not have been built yet. The remaining CAs are still tried.
                failures.Add($"CA cert #{ordinal}: {ex.Message}");
            }
            finally { ca.Dispose(); }
        }

        // Each certificate was disposed in the finally block whatever its outcome, so the returned
        // lists hold only strings.
        return (uploaded, failures);
    }

    /// <summary>
    /// The CA store targeted for this family: FortiGate's
    /// <c>vpn certificate ca</c> vs FortiManager/FortiAnalyzer's <c>system certificate ca</c>.
    /// </summary>
    private static string CaConfigPathFor(FortiPlatform p) =>
        p == FortiPlatform.FortiManagerOrAnalyzer ? "system certificate ca" : "vpn certificate ca";

    /// <summary>The per-family pin command, for messages only.</summary>
    private static string PinCommandFor(FortiPlatform p) =>
        p == FortiPlatform.FortiManagerOrAnalyzer
            ? "config system admin setting / set admin_server_cert"
            : "config system global / set admin-server-cert";

    /// <summary>
    /// Delegates to the shared <see cref="FortinetPlatformDetector"/> (parity with the firewall
    /// specialist) and translates the shared enum back to the executor's.
    /// </summary>
    private static FortiPlatform DetectPlatform(string statusOutput, string configPath)
    {
        // Any detector result other than the two known families maps to Unknown, which the pin and
        // CA paths treat the same way as FortiGate.
        var shared = FortinetPlatformDetector.Detect(statusOutput, configPath);
        return shared switch
        {
            FortinetPlatform.FortiGate => FortiPlatform.FortiGate,
            FortinetPlatform.FortiManagerOrAnalyzer => FortiPlatform.FortiManagerOrAnalyzer,
            _ => FortiPlatform.Unknown,
        };
    }

    // ── Expect 'until prompt-return' shell I/O ──────────────────────────────────
    //
    // Each command is sent and then ShellStream.Expect waits for the prompt. The shared
    // grammar and redaction live in FortiOsCliSession.

    private static string Send(ShellStream shell, string command, TimeSpan timeout, string keyPem)
    {
        // Writes the command, then takes everything up to the next prompt and passes it to
        // FortiOsCliSession.Redact with the leaf key PEM before any marker scan or message uses
        // it.
        shell.WriteLine(command);
        return Redact(Expect(shell, timeout), keyPem);
    }

    /// <summary>
    /// Expect returns null when the prompt is not seen within the timeout. That null becomes an
    /// empty string, so callers always get a non-null transcript.
    /// </summary>
    private static string Expect(ShellStream shell, TimeSpan timeout) =>
        shell.Expect(CommandPrompt, timeout, -1) ?? string.Empty;

    private static readonly string[] ErrorMarkers = FortiOsCliSession.ErrorMarkers;

    /// <summary>
    /// Case-insensitive substring match. The marker returned is the first one in the shared list's
    /// order, not the first one to appear in the output.
    /// </summary>
    private static string? FindMarker(string output) =>
        ErrorMarkers.FirstOrDefault(m => output.Contains(m, StringComparison.OrdinalIgnoreCase));

    internal static string Redact(string transcript, string keyPem) =>
        FortiOsCliSession.Redact(transcript, keyPem);

    /// <summary>
    /// Rejects only double quotes, CR and LF: "web cert" passes, while a name holding a quote
    /// fails. A null value returns false.
    /// </summary>
    private static bool HasUnsafeCliChars(string? value) =>
        value is not null && value.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0;

    // ── SSH (wizard “Deploy Certificate”; password or key, encrypted at rest) ───

    private ConnectionInfo BuildConnectionInfo(Models.FortinetDeploymentConfig config)
    {
        // Any CredentialType other than PrivateKey takes the password branch.
        AuthenticationMethod auth;
        if (config.CredentialType == Models.SshCredentialType.PrivateKey)
        {
            if (string.IsNullOrWhiteSpace(config.EncryptedPrivateKey))
                throw new InvalidOperationException("EncryptedPrivateKey is required for PrivateKey credential type.");
            // Unprotect throws if the ciphertext was not produced under this protector's purpose.
            // ExecuteAsync turns that exception into a "Failed to build SSH connection" result.
            var pemKey = _protector.Unprotect(config.EncryptedPrivateKey);
            // The decrypted PEM is wrapped in a memory stream for PrivateKeyFile, which parses it
            // in its constructor; the stream is disposed when the branch ends.
            using var keyStream = new MemoryStream(Encoding.UTF8.GetBytes(pemKey));
            auth = new PrivateKeyAuthenticationMethod(config.Username, new PrivateKeyFile(keyStream));
        }
        else
        {
            if (string.IsNullOrWhiteSpace(config.EncryptedPassword))
                throw new InvalidOperationException("EncryptedPassword is required for Password credential type.");
            auth = new PasswordAuthenticationMethod(config.Username, _protector.Unprotect(config.EncryptedPassword));
        }
        // The username is passed both to ConnectionInfo and to the authentication method, and the
        // port comes from SshPort as configured.
        return new ConnectionInfo(config.Host, config.SshPort, config.Username, auth);
    }

    private static string Trim(string s)
    {
        s = s.Trim();
        // Trims whitespace, then caps the text at 800 characters plus an ellipsis: a
        // 1000-character transcript becomes 801 characters.
        return s.Length > 800 ? s[..800] + "…" : s;
    }

    /// <summary>
    /// A failed result carries the message as its error text and has no success message.
    /// </summary>
    private static ExecutorResult Fail(string msg) => new(false, msg, null);

    /// <summary>Outcome of one CLI session — shape-parallel to the firewall <c>CliRun</c>.</summary>
    private sealed record CliRun(
        FortiPlatform Platform,
        string PinCommandUsed,
        CliFailure? ImportFailure,
        CliFailure? PinFailure,
        List<string> CaUploaded,
        List<string> CaFailures);

    /// <summary>
    /// Output is the redacted transcript of the failing command, SafeCommand is its display form,
    /// and Marker is the text that matched.
    /// </summary>
    private sealed record CliFailure(string SafeCommand, string Marker, string Output);

    /// <summary>
    /// Unknown is used when detection matches neither family. The pin and CA paths then fall back
    /// to the FortiGate commands.
    /// </summary>
    private enum FortiPlatform { Unknown, FortiGate, FortiManagerOrAnalyzer }
}
