/*
 * Keeps the current user's issued certificate installed, with its private key, in the personal
 * store on a repeating schedule. ExecuteAsync waits an optional start delay, then calls
 * ReconcileAsync once per interval. Each failure other than shutdown is logged and retried on the
 * next tick. ReconcileAsync reads enrollment and deployment state and derives the active SHA-1
 * thumbprint from the cert PEM. It removes tracked and .old certificates that no longer match,
 * imports a PFX built from the unprotected key when the active cert is absent, installs the
 * issuing chain and writes the deployment state back. The InstalledThumbprints list in that state
 * is the only record carried between ticks of what this worker put in the store.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;
using Syvanex.TeldaBex.Agent.Core.UserAgent.State;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

/// <summary>
/// Runs inside the signed-in user's session. On each tick, when an issued cert
/// is present in <see cref="IUserEnrollmentStateStore"/>, ensures that cert is
/// present in the current user's Personal store
/// (<c>Cert:\CurrentUser\My</c>). Tracks which thumbprints it has installed in
/// <see cref="IUserDeploymentStateStore"/> and uninstalls tracked thumbprints
/// that are no longer the active one.
/// </summary>
/// <remarks>
/// User-private key storage — v1 uses the on-disk wrapped key file and
/// re-imports it whenever the active cert is missing from the store.
/// </remarks>
public sealed class UserDeploymentWorker : BackgroundService
{
    /// <summary>
    /// Supplies the issued cert's lifecycle, thumbprint and file paths; read fresh every tick and
    /// never written here.
    /// </summary>
    private readonly IUserEnrollmentStateStore _enrollState;
    /// <summary>
    /// Persisted record of installed thumbprints and timestamps; read at the start of each tick and
    /// rewritten only at the end of a tick that completes.
    /// </summary>
    private readonly IUserDeploymentStateStore _deployState;
    /// <summary>
    /// Decrypts the wrapped private key file before it is paired with the certificate PEM.
    /// </summary>
    private readonly IKeyProtector _protector;
    private readonly IPfxBuilder _pfxBuilder;
    private readonly ICertificateStore _store;
    /// <summary>
    /// Only the Deployment section of the user-agent options is kept.
    /// </summary>
    private readonly UserDeploymentOptions _options;
    private readonly ILogger<UserDeploymentWorker> _logger;

    public UserDeploymentWorker(
        IUserEnrollmentStateStore enrollState,
        IUserDeploymentStateStore deployState,
        IKeyProtector protector,
        IPfxBuilder pfxBuilder,
        ICertificateStore store,
        IOptions<UserAgentOptions> options,
        ILogger<UserDeploymentWorker> logger)
    {
        _enrollState = enrollState;
        _deployState = deployState;
        _protector = protector;
        _pfxBuilder = pfxBuilder;
        _store = store;
        _options = options.Value.Deployment;
        _logger = logger;
    }

    /// <summary>
    /// Runs until the host cancels ct; when Enabled is false it returns at once without touching
    /// any store.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            _logger.LogInformation("UserDeploymentWorker disabled via configuration; exiting.");
            return;
        }

        // Negative delays are clamped to zero, e.g. -5 becomes 0 and the first tick runs
        // immediately.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0, _options.InitialDelaySeconds));
        _logger.LogInformation("UserDeploymentWorker starting: initialDelay={Delay}s.", initialDelay.TotalSeconds);

        try
        {
            if (initialDelay > TimeSpan.Zero) await Task.Delay(initialDelay, ct);

            while (!ct.IsCancellationRequested)
            {
                // The interval has a floor of 30 seconds: IntervalSeconds 10 gives 30, while 300
                // stays 300.
                var interval = TimeSpan.FromSeconds(Math.Max(30, _options.IntervalSeconds));
                try
                {
                    await ReconcileAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation counts as shutdown only when ct itself fired; an
                    // OperationCanceledException from any other source falls to the general
                    // handler and the loop continues.
                    break;
                }
                catch (Exception ex)
                {
                    // A failed tick never reaches the final WriteAsync, so whatever it changed in
                    // the store is only recorded on the next tick that completes.
                    _logger.LogError(ex, "User deployment tick failed; will retry in {Interval}s.", interval.TotalSeconds);
                }

                // The empty ContinueWith turns a cancelled delay into a completed task, so a
                // shutdown during the wait ends the loop through the while condition instead of
                // throwing out of ExecuteAsync.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
            }
        }
        finally
        {
            _logger.LogInformation("UserDeploymentWorker stopping.");
        }
    }

    // Per-tick steps:
    //   1) Load enrollment + deployment state.
    //   2) If the enrollment state is not Issued/Renewing, skip (no cert to install).
    //   3) Uninstall tracked thumbprints that are no longer active, plus the
    //      `.old` cert if one is still present.
    //   4) If the active cert is not in Cert:\CurrentUser\My, import the PFX.
    //   5) Install the issuing chain and persist the deployment state.
    internal async Task ReconcileAsync(CancellationToken ct)
    {
        // A null deployment state starts the tick from a fresh record.
        var enroll = await _enrollState.ReadAsync(ct);
        var deploy = await _deployState.ReadAsync(ct) ?? new UserDeploymentState();

        // Only Issued or Renewing with a known thumbprint proceeds; any other lifecycle, or no
        // enrollment state, ends the tick without writing deployment state, so LastCheckedAt stays
        // unchanged.
        if (enroll?.Lifecycle is not (UserEnrollmentLifecycle.Issued or UserEnrollmentLifecycle.Renewing)
            || enroll.Thumbprint is null)
        {
            _logger.LogDebug("No issued user cert yet; skipping deployment reconcile.");
            return;
        }

        // Compute the SHA-1 thumbprint from the PEM file on disk — this matches
        // the thumbprint the local CertificateStore.Contains() check uses.
        // Falling back to the server-side thumbprint if the file is not
        // readable keeps the agent from hard-failing on transient I/O.
        string activeThumbprint;
        if (enroll.CertFilePath is not null && File.Exists(enroll.CertFilePath))
        {
            try
            {
                var certPem = await File.ReadAllTextAsync(enroll.CertFilePath, ct);
                activeThumbprint = ExtractThumbprint(certPem);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not compute SHA-1 thumbprint from cert PEM at {Path}; falling back to server-side value (store install may loop).", enroll.CertFilePath);
                activeThumbprint = enroll.Thumbprint;
            }
        }
        else
        {
            _logger.LogWarning("Cert PEM not found at {Path}; using server-side thumbprint as fallback (store install may loop until file appears).", enroll.CertFilePath);
            activeThumbprint = enroll.Thumbprint;
        }

        // Uninstall rotated-out thumbprints first so the browser only sees the
        // intended active cert.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { activeThumbprint };
        // ToList snapshots the matches because entries are removed from the same list inside the
        // loop. A stale entry is dropped even when the store no longer holds it, so it is not
        // checked again. If Uninstall throws, the entry stays tracked and the whole tick aborts.
        // Comparison is case-insensitive, so a tracked "ab12" is not stale against an active
        // "AB12".
        foreach (var stale in deploy.InstalledThumbprints.Where(t => !expected.Contains(t)).ToList())
        {
            if (_store.Contains(stale))
            {
                _store.Uninstall(stale);
                _logger.LogInformation("Uninstalled rotated-out user cert (thumbprint={Thumbprint}).", stale);
            }
            deploy.InstalledThumbprints.Remove(stale);
        }

        // Runs after the tracked cleanup and before install, so a .old certificate is removed even
        // when it never appeared in InstalledThumbprints.
        await UninstallOldCertAsync(enroll, expected, ct);

        // LastInstalledAt moves only when the active cert was absent and an import was attempted.
        if (!_store.Contains(activeThumbprint))
        {
            await InstallCertAsync(enroll, ct);
            deploy.LastInstalledAt = DateTime.UtcNow;
        }

        // Tracked even when the cert was already present, so a cert found in the store on the
        // first tick is still removed once it rotates out.
        if (!deploy.InstalledThumbprints.Contains(activeThumbprint, StringComparer.OrdinalIgnoreCase))
        {
            deploy.InstalledThumbprints.Add(activeThumbprint);
        }

        // The chain is offered to the store every tick; when InstallCaCertificate returns false,
        // only a debug line is logged.
        await InstallChainAsync(enroll, ct);

        // Written last, so a failure anywhere above leaves the previous record in place.
        deploy.LastCheckedAt = DateTime.UtcNow;
        await _deployState.WriteAsync(deploy, ct);
    }

    /// <summary>
    /// Reads the intermediate/root chain PEM in <see cref="UserEnrollmentState.ChainPemPath"/>,
    /// splits it into one PEM block per certificate, and installs each one via
    /// <see cref="ICertificateStore.InstallCaCertificate"/>. Subject == Issuer
    /// (self-signed) certs are installed as roots; all others as
    /// intermediates, so the trust path for the user's cert can be built.
    /// </summary>
    private async Task InstallChainAsync(UserEnrollmentState enroll, CancellationToken ct)
    {
        // A blank or missing chain path is not an error; the leaf stays deployed without its
        // chain.
        if (string.IsNullOrWhiteSpace(enroll.ChainPemPath)
            || !File.Exists(enroll.ChainPemPath))
        {
            return;
        }

        string chainPem;
        try
        {
            chainPem = await File.ReadAllTextAsync(enroll.ChainPemPath, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read chain PEM from {Path}; skipping chain install.", enroll.ChainPemPath);
            return;
        }

        var certs = new List<X509Certificate2>();
        const string endMarker = "-----END CERTIFICATE-----";
        try
        {
            // Scans for each BEGIN marker, then the first END marker after it, and cuts the block
            // from BEGIN through END inclusive. offset then moves past that END, so with two
            // concatenated certs the second search starts right after the first block. Text
            // between blocks is ignored, and a BEGIN with no END stops the scan, keeping the certs
            // already parsed.
            var span = chainPem.AsSpan();
            var offset = 0;
            while (true)
            {
                var begin = span.Slice(offset).IndexOf("-----BEGIN CERTIFICATE-----".AsSpan(), StringComparison.Ordinal);
                if (begin < 0) break;
                var endIdx = span.Slice(offset + begin).IndexOf(endMarker.AsSpan(), StringComparison.Ordinal);
                if (endIdx < 0) break;
                var block = span.Slice(offset + begin, endIdx + endMarker.Length).ToString();
                // One malformed block aborts the whole chain install: the certs parsed so far are
                // disposed in the catch and none are installed.
                certs.Add(X509Certificate2.CreateFromPem(block));
                offset += begin + endIdx + endMarker.Length;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse chain PEM from {Path}; skipping chain install.", enroll.ChainPemPath);
            foreach (var c in certs) c.Dispose();
            return;
        }

        if (certs.Count == 0)
        {
            _logger.LogDebug("Chain PEM at {Path} contained no certificates.", enroll.ChainPemPath);
            return;
        }

        // The leaf-thumbprint guard: the chain file is only used to seed
        // trust, never to install the leaf. Skip anything that matches the
        // active personal-store thumbprint, just in case the server's chain
        // PEM has wandered to include the leaf.
        var leafThumbprint = TryGetLeafSha1Thumbprint(enroll);

        for (var i = 0; i < certs.Count; i++)
        {
            // The using disposes each certificate at the end of its iteration, including one
            // skipped by continue.
            using var c = certs[i];
            // Root status comes from an exact string comparison of the subject and issuer names. A
            // CA whose two names differ goes in as an intermediate.
            var asRoot = c.Subject == c.Issuer;

            // Both sides are upper-case hex without separators, so formatting cannot hide a match.
            // When the leaf PEM is unreadable the guard is off and every cert is installed.
            if (!asRoot && leafThumbprint is not null
                && NormalizeThumbprint(c.Thumbprint) == leafThumbprint)
            {
                _logger.LogDebug("Skipping leaf cert {Thumbprint} in chain install (end-entity belongs in the personal store).", c.Thumbprint);
                continue;
            }

            try
            {
                var installed = _store.InstallCaCertificate(c, asRoot);
                if (installed)
                {
                    _logger.LogInformation(
                        "Installed chain cert {Subject} ({Thumbprint}) into the user store (asRoot={AsRoot}).",
                        c.Subject, c.Thumbprint, asRoot);
                }
                else
                {
                    _logger.LogDebug(
                        "Chain cert {Subject} ({Thumbprint}) already present in the user store (asRoot={AsRoot}).",
                        c.Subject, c.Thumbprint, asRoot);
                }
            }
            catch (Exception ex)
            {
                // A failure on one cert is logged and the loop moves on, so one bad CA does not
                // block the rest of the chain.
                _logger.LogError(ex, "Failed to install chain cert {Thumbprint} into the user store (asRoot={AsRoot}); will retry next tick.", c.Thumbprint, asRoot);
            }
        }
    }

    // If a `.old` cert file sits next to the active cert and its thumbprint is
    // not the expected one but is still in the user store, uninstall it so the
    // next browser fetch won't see a near-duplicate.
    private async Task UninstallOldCertAsync(UserEnrollmentState enroll, HashSet<string> expected, CancellationToken ct)
    {
        // The .old path is the active cert path with ".old" appended, e.g. user.pem becomes
        // user.pem.old.
        var oldCertPath = enroll.CertFilePath is not null ? enroll.CertFilePath + ".old" : null;
        if (oldCertPath is null || !File.Exists(oldCertPath)) return;

        string oldThumb;
        try
        {
            oldThumb = ExtractThumbprint(await File.ReadAllTextAsync(oldCertPath, ct));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not compute SHA-1 thumbprint for .old cert at {Path}; skipping uninstall.", oldCertPath);
            return;
        }
        // expected holds only the active thumbprint, compared case-insensitively; a .old file with
        // the same thumbprint is left installed.
        if (expected.Contains(oldThumb)) return;

        if (!_store.Contains(oldThumb))
        {
            _logger.LogDebug("Old user cert {Thumbprint} not in store; nothing to uninstall.", oldThumb);
            return;
        }

        try
        {
            _store.Uninstall(oldThumb);
            _logger.LogInformation("Uninstalled .old user cert (thumbprint={Thumbprint}) from the user store.", oldThumb);
        }
        catch (Exception ex)
        {
            // Unlike the stale-thumbprint loop, a failed uninstall here is caught, so the rest of
            // the tick still runs.
            _logger.LogWarning(ex, "Could not uninstall .old user cert {Thumbprint}; will retry next tick.", oldThumb);
        }
    }

    // Derives the SHA-1 thumbprint from the raw cert PEM. The local
    // CertificateStore compares SHA-1 thumbprints; these must match or
    // Contains() never returns true and the agent installs on every tick.
    internal static string ExtractThumbprint(string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        // Separators are stripped and the hex upper-cased, e.g. "ab:12 cd" becomes "AB12CD". PEM
        // text without a certificate throws, and every caller catches that.
        return cert.Thumbprint.Replace(":", "").Replace(" ", "").ToUpperInvariant();
    }

    /// <summary>
    /// Normalizes a X509Certificate2 thumbprint (which may contain colons or
    /// spaces) to an upper-case hex string with no separators, so callers can
    /// compare against <see cref="ExtractThumbprint"/> results directly.
    /// </summary>
    private static string NormalizeThumbprint(string t)
        => t.Replace(":", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Reads the leaf cert PEM from the enrollment state file path and returns
    /// its SHA-1 thumbprint (normalized) — used by
    /// <see cref="InstallChainAsync"/> as a guard to skip the leaf if it ever
    /// appears inside the chain PEM (defensive: chain files should not contain
    /// the leaf, but a regression in the server could leak it).
    /// </summary>
    private string? TryGetLeafSha1Thumbprint(UserEnrollmentState enroll)
    {
        if (enroll.CertFilePath is null || !File.Exists(enroll.CertFilePath)) return null;
        try
        {
            var leafPem = File.ReadAllText(enroll.CertFilePath);
            // Any read or parse failure returns null, which turns the leaf guard off instead of
            // stopping the chain install.
            return NormalizeThumbprint(ExtractThumbprint(leafPem));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read leaf cert from {Path} for leaf-skip guard; chain may place leaf in the CA store.", enroll.CertFilePath);
            return null;
        }
    }

    /// <summary>
    /// Returns without importing when a path is null or a file is missing; the cert is still absent
    /// from the store, so the next tick tries again.
    /// </summary>
    private async Task InstallCertAsync(UserEnrollmentState enroll, CancellationToken ct)
    {
        if (enroll.KeyFilePath is null || enroll.CertFilePath is null)
        {
            _logger.LogWarning("Enrollment state has no file paths; cannot install user cert.");
            return;
        }
        if (!File.Exists(enroll.KeyFilePath) || !File.Exists(enroll.CertFilePath))
        {
            _logger.LogWarning("Key or cert file missing (key={KeyPath}, cert={CertPath}); cannot install user cert.",
                enroll.KeyFilePath, enroll.CertFilePath);
            return;
        }

        var protectedKey = await File.ReadAllBytesAsync(enroll.KeyFilePath, ct);
        // The key file holds protected bytes; after Unprotect they are decoded as UTF-8 PEM text
        // for the PFX builder.
        var plainKeyBytes = _protector.Unprotect(protectedKey);
        var keyPem = Encoding.UTF8.GetString(plainKeyBytes);
        var certPem = await File.ReadAllTextAsync(enroll.CertFilePath, ct);

        // Ephemeral PFX password: the import just needs *a* password. It is
        // generated per install and never written to disk.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        // The same password seals the PFX and then unlocks it for import, so it only has to live
        // in memory between these two calls.
        var pfx = _pfxBuilder.Build(certPem, keyPem, password);
        _store.Install(pfx, password, exportable: false);
        // The logged thumbprint is derived from the PEM the same way as the one ReconcileAsync
        // passes to Contains.
        var thumb = ExtractThumbprint(certPem);
        _logger.LogInformation("Installed user cert into the user store (serial={Serial}, thumbprint={Thumbprint}, notAfter={NotAfter:d}).",
            enroll.SerialNumber, thumb, enroll.NotAfter);
    }
}
