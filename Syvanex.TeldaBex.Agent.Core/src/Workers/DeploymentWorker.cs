/*
 * Reconciles the machine's certificate store against the certificate files that enrollment left on
 * disk, on a fixed timer. Each tick reads the enrollment state and derives an expected set keyed
 * by SHA-1 thumbprint from the active PEM and, optionally, its rotated-out .old sibling. It
 * compares that set with the deployed-state list of certificates this worker has recorded, removes
 * stale and rotated-out certificates, installs what is missing, installs the CA chain and then
 * persists the result. One tracked dictionary is mutated by the uninstall and install steps and
 * becomes the persisted list, so their order decides what is recorded. A hook is called whenever
 * the active thumbprint differs from the one last acknowledged.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Background worker that keeps the local machine's certificate store in sync with the
/// current expected set, derived from the enrollment state.
/// </summary>
/// <remarks>
/// <para>
/// Each tick does four things, in order:
/// </para>
/// <list type="number">
///   <item>
///     <description>
///       <b>Uninstall</b> tracked certs that are not in the expected set anymore.
///       Each success removes the entry from the tracked list locally; uninstall
///       failures are logged and retried next tick.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Uninstall <c>.old</c></b> — when the active certificate has been rotated
///       (post-renewal), the rotated-out cert is removed from LocalMachine\My so the store
///       doesn't accumulate one cert per renewal, unless it is still part of the expected set
///       because of <see cref="DeploymentOptions.InstallPreviousCert"/>.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Install</b> each expected entry that is not already in the store. The install
///       step rebuilds the PFX from the PEM files on disk, unprotects the private key,
///       and calls <see cref="Crypto.IPfxBuilder.Build"/> with a random ephemeral password.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Install chain</b> that the leaf cert chains through — self-signed roots into the
///       machine root trust store and intermediates into the intermediate store.
///     </description>
///   </item>
/// </list>
/// <para>
/// On a best-effort basis we also grant read access to each expected cert's private
/// key for every account in <see cref="DeploymentOptions.KeyConsumerAccounts"/>; failures
/// don't break the cert install.
/// </para>
/// </remarks>
public sealed class DeploymentWorker : BackgroundService
{
    private readonly IEnrollmentStateStore _enrollState;
    private readonly IDeploymentStateStore _deployState;
    private readonly ICertificateStore _certStore;
    private readonly IPfxBuilder _pfxBuilder;
    private readonly IKeyProtector _protector;
    private readonly IPrivateKeyAclManager _aclManager;
    private readonly IActiveCertificateHook _activeCertHook;
    private readonly IAgentSettingsProvider _settings;
    private readonly EnrollmentOptions _enrollOptions;
    private readonly DeploymentOptions _options;
    private readonly ILogger<DeploymentWorker> _logger;

    /// <summary>
    /// Creates the deployment worker.
    /// </summary>
    public DeploymentWorker(
        IEnrollmentStateStore enrollState,
        IDeploymentStateStore deployState,
        ICertificateStore certStore,
        IPfxBuilder pfxBuilder,
        IKeyProtector protector,
        IPrivateKeyAclManager aclManager,
        IActiveCertificateHook activeCertHook,
        IAgentSettingsProvider settings,
        IOptions<AgentOptions> options,
        ILogger<DeploymentWorker> logger)
    {
        _enrollState = enrollState;
        _deployState = deployState;
        _certStore = certStore;
        _pfxBuilder = pfxBuilder;
        _protector = protector;
        _aclManager = aclManager;
        _activeCertHook = activeCertHook;
        _settings = settings;
        // Both option sections are read once here, so the interval, previous-cert and
        // consumer-account settings stay fixed for the worker's lifetime.
        _enrollOptions = options.Value.Enrollment;
        _options = options.Value.Deployment;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When disabled, ExecuteAsync completes at once and no reconcile ever runs for this host
        // lifetime.
        if (!_options.Enabled)
        {
            _logger.LogInformation("DeploymentWorker disabled via configuration; exiting.");
            return;
        }

        // The interval is clamped to at least one second and the delay to at least zero; for
        // example IntervalSeconds = 0 gives a 1 s period, and InitialDelaySeconds = -5 gives 0, so
        // the delay is skipped.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0, _options.InitialDelaySeconds));

        _logger.LogInformation(
            "DeploymentWorker starting: interval={Interval}s, initialDelay={InitialDelay}s, installPrevious={InstallPrevious}, exportableKey={Exportable}, keyConsumerAccounts={ConsumerCount}",
            interval.TotalSeconds,
            initialDelay.TotalSeconds,
            _options.InstallPreviousCert,
            _options.ExportableKey,
            _options.KeyConsumerAccounts.Count);

        try
        {
            if (initialDelay > TimeSpan.Zero)
            {
                // Cancellation during this delay throws OperationCanceledException out of
                // ExecuteAsync; the finally block still logs the stop.
                await Task.Delay(initialDelay, ct);
            }

            using var timer = new PeriodicTimer(interval);

            // A do-while loop runs the first reconcile right after the initial delay rather than
            // waiting a full interval for the first timer tick.
            do
            {
                try
                {
                    await RunOnceAsync(ct);
                }
#pragma warning disable CA1031
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the host token ends the loop by exception; any other
                    // exception, including a cancellation that is not from ct, is logged and the
                    // next tick retries.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Deployment tick failed; will retry on next interval.");
                }
#pragma warning restore CA1031
            }
            while (await SafeWaitAsync(timer, ct));
        }
        finally
        {
            _logger.LogInformation("DeploymentWorker stopping.");
        }
    }

    /// <summary>
    /// Executes a single reconcile cycle.
    /// </summary>
    internal async Task RunOnceAsync(CancellationToken ct)
    {
        var enroll = await _enrollState.ReadAsync(ct);
        if (enroll is null)
        {
            _logger.LogDebug("No enrollment state on disk; nothing to deploy.");
            return;
        }

        // Only Issued and Renewing states have a certificate on disk to deploy; every other
        // lifecycle leaves the store and the deployed state untouched.
        if (enroll.Lifecycle is not (EnrollmentLifecycle.Issued or EnrollmentLifecycle.Renewing))
        {
            _logger.LogDebug("Lifecycle={Lifecycle} has no cert to deploy yet; skipping reconcile.", enroll.Lifecycle);
            return;
        }

        if (string.IsNullOrWhiteSpace(enroll.Thumbprint))
        {
            _logger.LogWarning("EnrollmentState is in {Lifecycle} but has no Thumbprint; skipping reconcile.", enroll.Lifecycle);
            return;
        }

        // A missing deployed-state file is treated as an empty tracked list, so every expected
        // certificate is handled as new.
        var deploy = await _deployState.ReadAsync(ct) ?? new DeploymentState();

        var expected = await BuildExpectedSetAsync(enroll, ct);
        // Keys are normalized to uppercase without separators so they compare with the expected
        // set's keys; two entries that normalize to the same thumbprint make ToDictionary throw,
        // and the tick fails through ExecuteAsync's handler.
        var tracked = deploy.Installed.ToDictionary(d => Normalize(d.Thumbprint));

        // Stale removal runs before the .old check, so a rotated-out certificate that was tracked
        // is already gone from the store and from tracked by the time UninstallOldCertAsync looks
        // for it.
        await UninstallStaleAsync(expected, tracked, ct);
        await UninstallOldCertAsync(enroll, expected, ct);
        await InstallMissingAsync(enroll, expected, tracked, ct);
        await InstallChainAsync(enroll, ct);

        // Installed comes from tracked after all steps, so an entry is recorded only if it was
        // already tracked and not removed, or was installed or found present this tick. A
        // cancellation thrown mid-step skips this write entirely.
        var updated = new DeploymentState
        {
            Installed           = tracked.Values.ToList(),
            LastReconciledAt    = DateTime.UtcNow,
            LastErrorAt         = null,
            LastErrorMessage    = null,
            WinRmHttpsThumbprint = deploy.WinRmHttpsThumbprint,
        };

        // Only the entry with Source "Active" can trigger the hook; the previous certificate never
        // does.
        var activeTp = expected.Values.FirstOrDefault(c => c.Source == "Active")?.Thumbprint;
        if (activeTp is not null &&
            !string.Equals(activeTp, deploy.WinRmHttpsThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            var hookSucceeded = await _activeCertHook.OnActiveCertificateChangedAsync(activeTp, ct);
            // The stored thumbprint advances only when the hook reports success, so a false result
            // keeps the values unequal and the hook is called again next tick.
            if (hookSucceeded)
            {
                updated = updated with { WinRmHttpsThumbprint = activeTp };
            }
        }

        await _deployState.WriteAsync(updated, ct);
    }

    /// <summary>
    /// Builds the expected set of (thumbprint → cert+key paths) from the current enrollment state.
    /// The active cert thumbprint is the SHA-1 thumbprint computed from the PEM, so it matches
    /// what the Windows certificate store sees after installation.
    /// </summary>
    internal async Task<Dictionary<string, ExpectedCertificate>> BuildExpectedSetAsync(
        EnrollmentState enroll, CancellationToken ct)
    {
        // The expected set compares keys case-insensitively, while the values inserted here are
        // already normalized to uppercase.
        var expected = new Dictionary<string, ExpectedCertificate>(StringComparer.OrdinalIgnoreCase);

        // Paths recorded in the enrollment state take precedence over the configured defaults; the
        // same resolution is repeated in UninstallOldCertAsync and TryGetLeafSha1Thumbprint so all
        // three agree on the active file.
        var activeCertPath = enroll.CertFilePath ?? WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath);
        var activeKeyPath  = enroll.KeyFilePath  ?? WorkerArtifacts.ResolvePath(_enrollOptions.KeyFilePath);

        string activeThumb;
        try
        {
            if (!string.IsNullOrWhiteSpace(activeCertPath) && File.Exists(activeCertPath))
            {
                activeThumb = ExtractThumbprint(await File.ReadAllTextAsync(activeCertPath, ct));
            }
            else
            {
                _logger.LogWarning(
                    "Active cert PEM not found at {Path}; using server-side SHA-256 thumbprint as fallback (store install will not match until the file appears).",
                    activeCertPath);
                // The fallback key is the enrollment thumbprint, normalized; it keeps the active
                // entry in the set so the tick still proceeds, and the store lookup for it in
                // InstallMissingAsync then decides whether an install is attempted.
                activeThumb = Normalize(enroll.Thumbprint);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Could not read active cert PEM at {Path} to compute SHA-1 thumbprint; using server-side SHA-256 as fallback.",
                activeCertPath);
            activeThumb = Normalize(enroll.Thumbprint);
        }

        // The null-forgiving operators mark that the set always gets an active entry here,
        // whatever the paths resolved to; any read failure surfaces later, in InstallOneAsync.
        expected[activeThumb] = new ExpectedCertificate(activeThumb, activeCertPath!, activeKeyPath!, "Active", enroll.NotAfter);

        if (_options.InstallPreviousCert)
        {
            // The previous pair is found by suffix, so cert.pem pairs with cert.pem.old, and both
            // the certificate and the key file must exist.
            var oldCertPath = activeCertPath + ".old";
            var oldKeyPath  = activeKeyPath  + ".old";

            if (File.Exists(oldCertPath) && File.Exists(oldKeyPath))
            {
                try
                {
                    var oldThumb = ExtractThumbprint(await File.ReadAllTextAsync(oldCertPath, ct));
                    // If the .old PEM holds the same certificate as the active one, the Active
                    // entry is kept and no Previous entry is added.
                    if (!expected.ContainsKey(oldThumb))
                    {
                        // NotAfter is null for the previous certificate; InstallMissingAsync then
                        // keeps any expiry already tracked for it.
                        expected[oldThumb] = new ExpectedCertificate(oldThumb, oldCertPath, oldKeyPath, "Previous", null);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Failed to read or parse previous cert PEM at {Path}; will only install active cert this tick.",
                        oldCertPath);
                }
            }
        }

        return expected;
    }

    private async Task UninstallStaleAsync(
        IReadOnlyDictionary<string, ExpectedCertificate> expected,
        Dictionary<string, DeployedCertificate> tracked,
        CancellationToken ct)
    {
        // The keys are copied into a list first, because tracked is modified inside the loop.
        var toRemove = tracked.Keys.Where(tp => !expected.ContainsKey(tp)).ToList();
        foreach (var tp in toRemove)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                _certStore.Uninstall(tp);
                _logger.LogInformation("Uninstalled stale certificate {Thumbprint} (no longer in expected set).", tp);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to uninstall stale certificate {Thumbprint}; will retry next tick.", tp);
                // On failure the entry stays in tracked, so it is persisted and selected again as
                // stale on the next tick.
                continue;
            }

            tracked.Remove(tp);
        }

        // Every step in this method is synchronous; the await only satisfies the async signature.
        await Task.CompletedTask;
    }

    private async Task UninstallOldCertAsync(
        EnrollmentState enroll,
        IReadOnlyDictionary<string, ExpectedCertificate> expected,
        CancellationToken ct)
    {
        var activeCertPath = enroll.CertFilePath ?? WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath);
        var oldCertPath    = activeCertPath + ".old";

        // The .old file is checked whether or not InstallPreviousCert is set, so a rotated-out
        // certificate is cleaned up even when it was never tracked.
        if (!File.Exists(oldCertPath))
        {
            return;
        }

        string oldThumb;
        try
        {
            oldThumb = ExtractThumbprint(await File.ReadAllTextAsync(oldCertPath, ct));
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read .old cert PEM at {Path}; skipping old-cert uninstall.", oldCertPath);
            return;
        }

        // If the .old thumbprint is still in the expected set (InstallPrevious=true), leave it alone.
        if (expected.ContainsKey(oldThumb))
        {
            return;
        }

        // The store check makes this a no-op on ticks after the certificate is gone, and avoids
        // calling Uninstall for a certificate that was never installed.
        if (!_certStore.Contains(oldThumb))
        {
            return;
        }

        try
        {
            // The tracked list is not touched here; a tracked .old certificate would already have
            // been removed as stale.
            _certStore.Uninstall(oldThumb);
            _logger.LogInformation(
                "Uninstalled previous (rotated-out) certificate {Thumbprint} from LocalMachine\\My.",
                oldThumb);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to uninstall previous certificate {Thumbprint}; will retry next tick.", oldThumb);
        }
    }

    private async Task InstallMissingAsync(
        EnrollmentState enroll,
        IReadOnlyDictionary<string, ExpectedCertificate> expected,
        Dictionary<string, DeployedCertificate> tracked,
        CancellationToken ct)
    {
        foreach (var (tp, cert) in expected)
        {
            ct.ThrowIfCancellationRequested();

            // A certificate already in the store is not reinstalled, but it is still recorded and
            // its key ACL is re-granted below, so a tracked list lost from disk is rebuilt from
            // the store.
            if (!_certStore.Contains(tp))
            {
                try
                {
                    await InstallOneAsync(cert, ct);
                    _logger.LogInformation("Installed certificate {Thumbprint} ({Source}) into LocalMachine\\My.", tp, cert.Source);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to install certificate {Thumbprint} ({Source}); will retry next tick.", tp, cert.Source);
                    // Skipping here keeps a failed certificate out of tracked, so it is not
                    // recorded as installed and the install is tried again next tick.
                    continue;
                }
            }

            tracked[tp] = new DeployedCertificate
            {
                Thumbprint  = tp,
                Source      = cert.Source,
                InstalledAt = tracked.TryGetValue(tp, out var existing) ? existing.InstalledAt : DateTime.UtcNow,
                NotAfter    = cert.NotAfter ?? (tracked.TryGetValue(tp, out var existing2) ? existing2.NotAfter : null),
            };

            if (_options.KeyConsumerAccounts.Count > 0)
            {
                try
                {
                    // The grant runs on every tick for every expected certificate, so accounts
                    // added to the configuration are applied without reinstalling anything.
                    _aclManager.GrantRead(tp, _options.KeyConsumerAccounts);
                }
#pragma warning disable CA1031
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Private-key ACL grant failed for cert {Thumbprint}; the cert is installed but downstream consumers may not be able to use it. Will retry next tick.",
                        tp);
                }
#pragma warning restore CA1031
            }
        }
    }

    private async Task InstallChainAsync(EnrollmentState enroll, CancellationToken ct)
    {
        // No chain path or a missing chain file leaves the CA stores unchanged; this does not
        // affect the leaf install that already ran.
        if (string.IsNullOrWhiteSpace(enroll.ChainPemPath) || !File.Exists(enroll.ChainPemPath))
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

        // The whole chain comes in a single PEM file; split it into blocks
        // so we can classify each certificate independently.
        var certs = new List<X509Certificate2>();
        try
        {
            const string beginMarker = "-----BEGIN CERTIFICATE-----";
            const string endMarker   = "-----END CERTIFICATE-----";
            var span = chainPem.AsSpan();
            var offset = 0;
            while (true)
            {
                // Each search runs on the remaining text after offset, so beginIdx is relative to
                // offset.
                var beginIdx = span.Slice(offset).IndexOf(beginMarker, StringComparison.Ordinal);
                if (beginIdx < 0)
                {
                    break;
                }

                // The end marker is searched from the begin marker onward, so endIdx is relative
                // to offset + beginIdx. A final block without an end marker stops parsing, and the
                // blocks parsed before it are still installed.
                var endIdx = span.Slice(offset + beginIdx).IndexOf(endMarker, StringComparison.Ordinal);
                if (endIdx < 0)
                {
                    break;
                }

                // The block runs from the begin marker through the end marker; for example, with
                // beginIdx = 10 and the end marker 900 characters after it, the block is 925
                // characters long and offset advances by 935.
                var pemBlock = span.Slice(offset + beginIdx, endIdx + endMarker.Length).ToString();
                certs.Add(X509Certificate2.CreateFromPem(pemBlock));
                offset += beginIdx + endIdx + endMarker.Length;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse chain PEM from {Path}; skipping chain install.", enroll.ChainPemPath);
            foreach (var parsed in certs)
            {
                parsed.Dispose();
            }
            return;
        }

        if (certs.Count == 0)
        {
            _logger.LogDebug("Chain PEM at {Path} contained no certificates.", enroll.ChainPemPath);
            return;
        }

        // The leaf thumbprint is computed once, before the loop, and is compared with each chain
        // entry.
        var leafSha1 = TryGetLeafSha1Thumbprint(enroll);

        for (var i = 0; i < certs.Count; i++)
        {
            // Every certificate is disposed when its iteration ends, including the leaf that is
            // skipped by continue.
            using var cert = certs[i];

            // Self-signed (Subject == Issuer) is the chain's root; anything with a distinct
            // issuer is an intermediate.
            var isSelfSigned = string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal);

            // The chain PEM may contain the leaf. Treating it as a CA would drop it into
            // CertificateAuthority/Root — which is wrong (a leaf belongs in \My with its key).
            if (!isSelfSigned && leafSha1 is not null && Normalize(cert.Thumbprint) == leafSha1)
            {
                _logger.LogDebug(
                    "Skipping leaf cert {Thumbprint} in chain install (end-entity belongs in the machine \"My\" store, not the CA/Root stores).",
                    cert.Thumbprint);
                continue;
            }

            try
            {
                // The boolean flag selects the root store for self-signed certificates and the
                // intermediate store for the rest; the return value is false when the certificate
                // was already present.
                var installed = _certStore.InstallCaCertificate(cert, isSelfSigned);

                if (installed)
                {
                    _logger.LogInformation(
                        "Installed chain cert {Subject} ({Thumbprint}) into the machine {Kind} trust store.",
                        cert.Subject,
                        cert.Thumbprint,
                        isSelfSigned ? "root" : "intermediate");
                }
                else
                {
                    _logger.LogDebug(
                        "Chain cert {Subject} ({Thumbprint}) already present in the machine {Kind} trust store.",
                        cert.Subject,
                        cert.Thumbprint,
                        isSelfSigned ? "root" : "intermediate");
                }
            }
            catch (Exception ex)
            {
                // A failure for one chain certificate is logged and the loop continues with the
                // next one.
                _logger.LogError(ex,
                    "Failed to install chain cert {Thumbprint} ({Kind}); will retry next tick.",
                    cert.Thumbprint,
                    isSelfSigned ? "root" : "intermediate");
            }
        }
    }

    private async Task InstallOneAsync(ExpectedCertificate cert, CancellationToken ct)
    {
        // The certificate is read as PEM text, but the key file holds protected bytes that must go
        // through the protector before they form a PEM string.
        var certPem = await File.ReadAllTextAsync(cert.CertPath, ct);
        var protectedKeyBytes = await File.ReadAllBytesAsync(cert.KeyPath, ct);
        var keyPem = System.Text.Encoding.UTF8.GetString(_protector.Unprotect(protectedKeyBytes));

        // A new password is made for every install and is used only between the PFX builder and
        // the store import.
        var password = GenerateEphemeralPassword();
        var pfx = _pfxBuilder.Build(certPem, keyPem, password);
        _certStore.Install(pfx, password, _options.ExportableKey);
    }

    private static string GenerateEphemeralPassword()
    {
        // Thirty-two random bytes encode to a 44-character Base64 string with one padding
        // character.
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes, Base64FormattingOptions.None);
    }

    /// <summary>
    /// Computes the normalized SHA-1 thumbprint of the certificate in the given PEM, as the
    /// Windows certificate store reports it.
    /// </summary>
    internal static string ExtractThumbprint(string certPem)
    {
        using var cert = X509Certificate2.CreateFromPem(certPem);
        return Normalize(cert.Thumbprint);
    }

    /// <summary>
    /// Computes the SHA-1 thumbprint of the enrolled leaf cert from its PEM file on disk.
    /// Returns <c>null</c> on any failure — callers then skip the leaf-exclusion check
    /// and install the whole chain.
    /// </summary>
    private string? TryGetLeafSha1Thumbprint(EnrollmentState enroll)
    {
        // This resolves the active path the same way as BuildExpectedSetAsync, so the skipped leaf
        // is the certificate installed into My.
        var certPath = enroll.CertFilePath ?? WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath);

        try
        {
            if (string.IsNullOrWhiteSpace(certPath) || !File.Exists(certPath))
            {
                return null;
            }

            // The synchronous read matches the non-async signature; it runs once per tick, only
            // when a chain file parsed to at least one certificate.
            var pem = File.ReadAllText(certPath);
            return ExtractThumbprint(pem);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not compute leaf SHA-1 thumbprint from {Path}; chain install will not skip the leaf.", certPath);
            return null;
        }
    }

    /// <summary>
    /// For example "ab:cd ef" becomes "ABCDEF"; a null thumbprint becomes an empty string rather
    /// than throwing.
    /// </summary>
    private static string Normalize(string? thumbprint) =>
        thumbprint?.Replace(":", "").Replace(" ", "").ToUpperInvariant() ?? string.Empty;

    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            // WaitForNextTickAsync returns false once the timer is disposed, which also ends the
            // loop.
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>Expected state for one cert paired with the local key path.</summary>
    internal sealed record ExpectedCertificate(
        string Thumbprint,
        string CertPath,
        string KeyPath,
        string Source,
        DateTime? NotAfter);
}
