/*
 * Runs the agent's heartbeat loop: after an optional start delay, each pass reads the persisted
 * device id, registering and storing a new one if none exists, then sends one heartbeat and waits
 * the live interval. An Ok response adopts pushed settings, writes and installs the CA trust
 * bundle, sets the shared re-key signal for another worker, removes revoked certificates and runs
 * any pending command, in that order. A not-found response clears the stored id, so the next pass
 * registers again. Shared state lives in the injected stores and the settings provider; this
 * worker reads the provider every pass and updates it from responses. Every failure inside a pass
 * is logged, and the pass is retried after the interval.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Deployment;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Background worker that:
/// <list type="number">
/// <item>Ensures the device is registered (persists the assigned <c>deviceId</c>).</item>
/// <item>Sends a heartbeat every N seconds carrying the agent's hardware snapshot
/// and reads the response for a pending administrative command (Enable / Disable /
/// Uninstall / ClearAndReenroll).</item>
/// </list>
/// </summary>
/// <remarks>
/// <para>
/// Registration is no-op on subsequent loops: once <c>device_id</c> is on disk, this
/// worker just heartbeats. Restart-safe.
/// </para>
/// <para>
/// <b>Pending command execution.</b> Server has no push channel — commands are
/// embedded as a <c>pendingCommand</c> string in the next heartbeat response.
/// This worker switches on the string and performs the corresponding local
/// operation:
/// </para>
/// <list type="bullet">
/// <item><c>"Enable"</c> → restore automatic start of the agent service.</item>
/// <item><c>"Disable"</c> → set the agent service to not start on boot.</item>
/// <item><c>"ClearAndReenroll"</c> → clear the enrollment state so a fresh CSR is submitted.</item>
/// <item><c>"Uninstall"</c> → stop + remove the agent service, then exit.</item>
/// <item><c>"None"</c> or empty → no-op.</item>
/// <item>unknown → log warning, no-op.</item>
/// </list>
/// </remarks>
public sealed class HeartbeatWorker : BackgroundService
{
    /// <summary>
    /// Optional relay. When it is null, ClearAndReenroll only clears machine enrollment state and
    /// no per-user request is sent.
    /// </summary>
    private readonly UserReenrollBroadcast? _userReenroll;
    private readonly ITeldaBexClient _client;
    private readonly IHardwareInfoProvider _hardware;
    private readonly IDeviceIdStore _store;
    private readonly IEnrollmentStateStore _enrollmentStore;
    private readonly IDeploymentStateStore _deploymentStore;
    private readonly ICertificateStore _certStore;
    private readonly IAgentSettingsProvider _settings;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IServiceController _serviceController;
    private readonly MtlsRekeySignal _rekeySignal;
    /// <summary>
    /// Heartbeat section of AgentOptions. Only its initial delay is read here; the loop interval
    /// comes from the live settings provider instead.
    /// </summary>
    private readonly HeartbeatOptions _localOptions;
    private readonly ServerOptions _serverOptions;
    private readonly EnrollmentOptions _enrollOptions;
    private readonly ILogger<HeartbeatWorker> _logger;

    public HeartbeatWorker(
        ITeldaBexClient client,
        IHardwareInfoProvider hardware,
        IDeviceIdStore store,
        IEnrollmentStateStore enrollmentStore,
        IDeploymentStateStore deploymentStore,
        ICertificateStore certStore,
        IAgentSettingsProvider settings,
        IHostApplicationLifetime lifetime,
        IServiceController serviceController,
        MtlsRekeySignal rekeySignal,
        IOptions<AgentOptions> options,
        ILogger<HeartbeatWorker> logger,
        UserReenrollBroadcast? userReenroll = null)
    {
        _userReenroll = userReenroll;
        _client = client;
        _hardware = hardware;
        _store = store;
        _enrollmentStore = enrollmentStore;
        _deploymentStore = deploymentStore;
        _certStore = certStore;
        _settings = settings;
        _lifetime = lifetime;
        _serviceController = serviceController;
        _rekeySignal = rekeySignal;
        _localOptions = options.Value.Heartbeat;
        _serverOptions = options.Value.Server;
        _enrollOptions = options.Value.Enrollment;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Optional startup delay: lets the service settle before the first
        // heartbeat goes out.
        TimeSpan initialDelay = TimeSpan.FromSeconds(Math.Max(0, _localOptions.InitialDelaySeconds));
        _logger.LogInformation(
            "HeartbeatWorker starting: fqdn={Fqdn}, agentVersion={Version}, initialDelay={InitialDelay}s",
            _hardware.Fqdn, _hardware.AgentVersion, initialDelay.TotalSeconds);

        try
        {
            // Negative configured delays were clamped to zero above, so zero and negative values
            // both skip the wait.
            if (initialDelay > TimeSpan.Zero)
            {
                // A cancellation during this delay throws out of ExecuteAsync before the loop
                // starts; the finally block still logs the stop.
                await Task.Delay(initialDelay, ct);
            }

            while (!ct.IsCancellationRequested)
            {
                // The interval is re-read every tick so a cadence pushed by the server
                // takes effect on the very next heartbeat rather than only after a
                // service restart. It is clamped to a floor of 30 seconds.
                int liveSeconds = _settings.Current.HeartbeatIntervalSeconds;
                // For example, a server value of 10 gives a 30-second wait and 300 gives 300
                // seconds. The wait after this tick uses the value read here, before this tick's
                // response is applied.
                TimeSpan interval = TimeSpan.FromSeconds(Math.Max(30, liveSeconds));

                try
                {
                    // Registration sits inside the guarded block, so a failed registration is
                    // logged and retried after the interval, just like a failed heartbeat.
                    Guid deviceId = await EnsureRegisteredAsync(ct);
                    await TickAsync(deviceId, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only cancellation of the host token ends the loop. An
                    // OperationCanceledException from any other source falls to the general
                    // handler below, and looping continues.
                    return;
                }
                catch (Exception ex)
                {
                    // Any unexpected throw — DNS failure, cert exception we missed,
                    // a framework bug — must NOT escape to the framework, which
                    // would tear down the host on the first event. We log, keep
                    // looping, and let the next attempt succeed when the network
                    // / cert / clock recovers.
                    _logger.LogError(ex,
                        "Heartbeat tick failed; will retry in {Interval}s.",
                        interval.TotalSeconds);
                }

                // The continuation swallows the cancellation exception from Task.Delay, so a
                // shutdown during the wait leaves through the check below instead of by throwing.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
                if (ct.IsCancellationRequested) break;
            }
        }
        finally
        {
            _logger.LogInformation("HeartbeatWorker stopping.");
        }
    }

    /// <summary>Returns the persisted device id, registering with the server if needed.</summary>
    internal async Task<Guid> EnsureRegisteredAsync(CancellationToken ct)
    {
        // A stored id skips registration. The not-found heartbeat path clears it, so the next pass
        // arrives here with nothing stored.
        Guid? existing = await _store.ReadAsync(ct);
        if (existing.HasValue)
        {
            return existing.Value;
        }

        _logger.LogInformation(
            "No persisted device id found; registering with Syvanex TeldaBex (fqdn={Fqdn}, hardwareUuid={HardwareUuid}).",
            _hardware.Fqdn, _hardware.HardwareUuid ?? "<none>");

        var registration = new DeviceRegistration(
            Fqdn: _hardware.Fqdn,
            Platform: _hardware.Platform,
            OsVersion: _hardware.OsVersion,
            HardwareUuid: _hardware.HardwareUuid,
            Domain: _hardware.Domain,
            IsServerOs: _hardware.IsServerOs);

        // The id is persisted only after the server returns it. If the write throws, the exception
        // reaches the loop's handler and the next pass registers again.
        Guid deviceId = await _client.RegisterDeviceAsync(registration, ct);
        await _store.WriteAsync(deviceId, _hardware.HardwareUuid, ct);
        return deviceId;
    }

    /// <summary>Sends one heartbeat and acts on the response (commands, device-removed signals).</summary>
    internal async Task TickAsync(Guid deviceId, CancellationToken ct)
    {
        HeartbeatResponse result = await _client.SendHeartbeatAsync(
            deviceId: deviceId,
            agentVersion: _hardware.AgentVersion,
            fqdn: _hardware.Fqdn,
            ct: ct);

        switch (result.Status)
        {
            case HeartbeatStatus.Ok:
                _logger.LogDebug("Heartbeat OK for {DeviceId}.", deviceId);
                // Adopt any live agent settings the server piggy-backed here, so a
                // settings change lands on the device without waiting for a restart —
                // the very next tick's cadence already reflects it.
                if (result.AgentSettings is not null)
                {
                    _settings.Apply(result.AgentSettings);
                    _logger.LogDebug(
                        "Agent settings updated from server: heartbeatInterval={Hi}s, machineRenewalThreshold={Mrt}d, userRenewalThreshold={Urt}d.",
                        result.AgentSettings.HeartbeatIntervalSeconds,
                        result.AgentSettings.MachineRenewalThresholdDays,
                        result.AgentSettings.UserRenewalThresholdDays);
                }

                // Adopt the Agent Identity CA trust bundle (cert-only, no key) so this
                // device can TLS-verify the mTLS TeldaBex API endpoint. The file is only
                // rewritten when the content changed.
                if (!string.IsNullOrWhiteSpace(result.AgentIdentityCaBundlePem))
                {
                    // Runs before the re-key signal and revoked-certificate removal. Its own
                    // try/catch keeps a bundle failure from stopping those later steps.
                    await AdoptCaBundleAsync(result.AgentIdentityCaBundlePem, ct);
                }

                // Server-pushed Agent Identity CA re-key. Don't enroll inline (that would
                // block heartbeats); just signal the dedicated renewal worker.
                if (result.MtlsRekeyRequested)
                {
                    _logger.LogInformation("Server requested mTLS re-key (Agent Identity CA rollover); signalling renewal worker.");
                    // This only sets the flag in the shared MtlsRekeySignal. Repeated requests
                    // before the flag is consumed collapse into a single pending re-key.
                    _rekeySignal.Request();
                }

                // Runs before the pending command, so an exception escaping the cleanup would skip
                // the command for this tick.
                if (result.RevokedCertificateThumbprints.Count > 0)
                {
                    await CleanUpRevokedCertificatesAsync(result.RevokedCertificateThumbprints, ct);
                }

                // For example, "Disable" passes through, while "None" and "" are skipped. Both
                // this pattern and the command switch compare strings exactly, so letter case must
                // match.
                if (result.PendingCommand is not ("None" or ""))
                {
                    await ExecuteCommandAsync(result.PendingCommand, ct);
                }
                break;

            case HeartbeatStatus.DeviceNotFound:
                _logger.LogWarning(
                    "Heartbeat for {DeviceId} returned 404 — device removed server-side; clearing persisted id so we re-register next tick.",
                    deviceId);
                // With the id cleared, EnsureRegisteredAsync registers afresh on the next pass and
                // stores whatever new id the server returns.
                await _store.ClearAsync(ct);
                break;

            case HeartbeatStatus.TransientFailure:
                // Logged by the client; we just wait for the next tick.
                break;
        }
    }

    /// <summary>
    /// Executes a server-issued command locally. Treats unknown commands as warnings
    /// rather than errors so old agents survive new server-side command types.
    /// </summary>
    internal async Task ExecuteCommandAsync(string command, CancellationToken ct)
    {
        _logger.LogInformation("Executing server command '{Command}'.", command);

        // Matching is case-sensitive, so "disable" falls to the default branch and is only logged.
        switch (command)
        {
            case "Enable":
                // Restore automatic start of the agent service so it starts again on
                // next boot.
                _logger.LogInformation("Enable command: restoring automatic start of the agent service.");
                await _serviceController.EnableAutostartAsync(ct);
                break;

            case "ClearAndReenroll":
                // Discard the current enrollment state entirely so that EnrollmentWorker
                // generates a fresh key pair and submits a new CSR on its next tick.
                // The existing certificate (if any) remains installed until a new one is
                // deployed — the device stays functional while re-enroll is underway.
                await ClearAndReenrollAsync(ct);
                // Pass the re-enroll request on to all users when the relay is available.
                _userReenroll?.RequestForAllUsers(DateTimeOffset.UtcNow);
                break;

            case "Disable":
                _logger.LogInformation("Disable command: setting agent service to not start on boot.");
                await _serviceController.DisableAutostartAsync(ct);
                break;

            case "Uninstall":
                _logger.LogInformation("Uninstall command received: stopping and removing the agent service.");
                await _serviceController.StopAndUninstallAsync(ct);
                // After the service is marked for deletion, ask the host to shut
                // down gracefully — we don't want to be killed mid-act.
                _lifetime.StopApplication();
                break;

            default:
                _logger.LogWarning(
                    "Received unknown command '{Command}' — ignoring. The server may be newer than this agent build.",
                    command);
                break;
        }
    }

    /// <summary>
    /// Persists the Agent Identity CA trust bundle when its content changed and installs
    /// it into the certificate store.
    /// </summary>
    private async Task AdoptCaBundleAsync(string bundlePem, CancellationToken ct)
    {
        try
        {
            string path = WorkerArtifacts.ResolvePath(_serverOptions.AgentIdentityCaCertPath);
            // A missing file counts as changed, so the first bundle received is always written.
            bool changed = true;
            if (File.Exists(path))
            {
                string? existing = await File.ReadAllTextAsync(path, ct);
                // Both sides are trimmed before an ordinal comparison, so a bundle that differs
                // only in leading or trailing whitespace does not cause a rewrite.
                changed = !string.Equals(existing?.Trim(), bundlePem.Trim(), StringComparison.Ordinal);
            }

            if (changed)
            {
                // Creates any missing parent folders and leaves an existing folder as it is.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The server's untrimmed text is written, not the trimmed form used for the
                // comparison.
                await File.WriteAllTextAsync(path, bundlePem, ct);
                _logger.LogInformation("Agent Identity CA trust bundle updated from heartbeat.");
            }

            // Always (re)install, whether or not the file changed.
            AgentCaTrust.InstallBundle(_certStore, bundlePem, _logger);
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, including cancellation during the file I/O,
            // so the rest of the heartbeat response is still processed.
            _logger.LogWarning(ex, "Failed to adopt Agent Identity CA trust bundle from heartbeat.");
        }
    }

    /// <summary>
    /// Clears the persisted enrollment state so that <c>EnrollmentWorker</c> submits a
    /// fresh CSR on its next tick. The existing certificate remains installed in
    /// <c>LocalMachine\My</c> until the replacement is deployed by <c>DeploymentWorker</c>.
    /// </summary>
    private async Task ClearAndReenrollAsync(CancellationToken ct)
    {
        try
        {
            _logger.LogInformation(
                "ClearAndReenroll command: clearing enrollment state; EnrollmentWorker will submit a fresh CSR on its next tick. The existing certificate will remain installed until the replacement is deployed.");
            // Only the enrollment state is cleared; the installed certificate and the persisted
            // device id are untouched.
            await _enrollmentStore.ClearAsync(ct);
            _logger.LogInformation("Enrollment state cleared; re-enrollment will begin on next EnrollmentWorker tick.");
        }
        catch (Exception ex)
        {
            // Errors, including cancellation, are logged here and not rethrown to the command
            // switch.
            _logger.LogError(ex, "Failed to clear enrollment state for ClearAndReenroll.");
        }
    }

    /// <summary>
    /// Removes locally-cached certificates the server has reported as revoked. If the
    /// revoked certificate is the device's currently active enrollment, the enrollment
    /// state is also cleared so that enrollment/deployment re-converge to a fresh,
    /// non-revoked certificate on the next enrollment-worker tick.
    /// </summary>
    /// <remarks>
    /// Best-effort and idempotent: a per-certificate failure is logged but does not
    /// abort processing of the remaining thumbprints or the rest of the heartbeat.
    /// </remarks>
    private async Task CleanUpRevokedCertificatesAsync(IReadOnlyList<string> revokedThumbprints, CancellationToken ct)
    {
        // Stays null when there is no enrollment state, no certificate file, or the lookup throws.
        // In those cases revoked certificates are removed without touching enrollment state.
        string? activeThumbprint = null;
        try
        {
            EnrollmentState? state = await _enrollmentStore.ReadAsync(ct);
            string? certPath = state?.CertFilePath ?? WorkerArtifacts.ResolvePath(_enrollOptions.CertFilePath);
            if (state is not null && !string.IsNullOrWhiteSpace(certPath) && File.Exists(certPath))
            {
                activeThumbprint = DeploymentWorker.ExtractThumbprint(await File.ReadAllTextAsync(certPath, ct));
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not determine the active enrollment certificate's thumbprint while cleaning up revoked certificates; proceeding with removal only (DeploymentWorker may reinstall it next tick if it was the active cert).");
        }

        foreach (string thumbprint in revokedThumbprints)
        {
            // Cancellation is checked between thumbprints and propagates to the caller, unlike the
            // other failures in this method, which are logged.
            ct.ThrowIfCancellationRequested();
            // Normalizes the thumbprint to the form used for the store lookup; for example, "ab:cd
            // ef" becomes "ABCDEF".
            string normalized = thumbprint.Replace(":", "").Replace(" ", "").ToUpperInvariant();

            // Thumbprints not present locally are skipped silently, so receiving the same
            // revocation list on later heartbeats has no further effect.
            if (!_certStore.Contains(normalized))
            {
                continue;
            }

            try
            {
                _certStore.Uninstall(normalized);
                _logger.LogWarning("Removed revoked certificate {Thumbprint} from LocalMachine\\My (server reported it revoked).", normalized);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to remove revoked certificate {Thumbprint}; will retry next heartbeat.", normalized);
                // A failed removal skips the enrollment check below, so enrollment state is
                // cleared only once the revoked certificate is actually gone.
                continue;
            }

            // The comparison ignores case, so it matches whatever letter case the extracted
            // thumbprint uses.
            if (activeThumbprint is not null && string.Equals(normalized, activeThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("The revoked certificate was this device's active enrollment; clearing enrollment state so a fresh CSR is submitted.");
                try
                {
                    await _enrollmentStore.ClearAsync(ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to clear enrollment state after removing the active (revoked) certificate.");
                }
            }
        }
    }
}
