/*
 * Runs a hosted background loop that renews the device certificate once it comes within a
 * server-set number of days of expiry. Each tick reads the persisted enrollment state and branches
 * on its lifecycle: Issued checks the renewal window and may submit a new CSR, while Renewing
 * polls an outstanding request. A new key is always written beside the active one with a ".new"
 * suffix and only replaces it after a certificate is issued, so the old key and cert stay usable
 * while approval is pending. The state store is the only memory between ticks, so every branch
 * ends by rewriting state or leaving it for the next pass.
 */
namespace Syvanex.TeldaBex.Agent.Core.Workers;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Polls the local enrollment state and drives renewal end-to-end:
///   <list type="bullet">
///     <item><description>Wakes every server-controlled check interval (at least 60 seconds) and reads local state.</description></item>
///     <item><description>When <see cref="EnrollmentState.Lifecycle"/> is <c>Issued</c>, computes the renewal trigger time as
///       <c>NotAfter - thresholdDays</c> and submits a fresh CSR once the trigger has been reached.</description></item>
///     <item><description>On <see cref="EnrollmentOutcome.Issued"/>, archives the prior files (<c>.old</c>),
///       promotes the newly-generated key file, writes the new cert PEM and chain, and updates state in place.</description></item>
///     <item><description>On <see cref="EnrollmentOutcome.PendingApproval"/>, sets state to
///       <c>Renewing</c> with the new <c>RequestId</c> and waits; the polling branch picks it up on a later tick.</description></item>
///     <item><description>When <c>Lifecycle</c> is already <c>Renewing</c>, polls the request status
///       until the request transitions to <c>Issued</c> or
///       <c>Rejected</c>, then promotes or cleans up accordingly.</description></item>
///   </list>
/// The interval and threshold are <b>server-controlled</b> — the worker reads them
/// live from <see cref="IAgentSettingsProvider"/> on every tick, so a server-pushed change to either
/// setting takes effect without restarting the agent.
/// </summary>
public sealed class RenewalWorker : BackgroundService
{
    private readonly ITeldaBexClient _client;
    private readonly IEnrollmentStateStore _stateStore;
    private readonly IKeyGenerator _keyGen;
    private readonly IAgentSettingsProvider _settings;
    /// <summary>
    /// Local options supply only the on/off switch, initial delay, archive choice and fallback file
    /// paths; interval, threshold, key size and name templates come from _settings on each use.
    /// </summary>
    private readonly EnrollmentOptions _localEnrollOptions;
    private readonly RenewalOptions _localRenewalOptions;
    /// <summary>
    /// Bundles key protection, hardware info, device registration and file helpers, so the
    /// constructor's other dependencies are reached only through this object.
    /// </summary>
    private readonly WorkerArtifacts _artifacts;
    private readonly ILogger<RenewalWorker> _logger;

    public RenewalWorker(
        ITeldaBexClient client,
        IHardwareInfoProvider hardware,
        IDeviceIdStore deviceStore,
        IEnrollmentStateStore stateStore,
        IKeyGenerator keyGen,
        IKeyProtector protector,
        IAgentSettingsProvider settings,
        IOptions<AgentOptions> options,
        ILogger<RenewalWorker> logger)
    {
        this._client = client;
        this._stateStore = stateStore;
        this._keyGen = keyGen;
        this._settings = settings;
        this._localEnrollOptions = options.Value.Enrollment;
        this._localRenewalOptions = options.Value.Renewal;
        this._logger = logger;
        this._artifacts = new WorkerArtifacts(protector, hardware, client, deviceStore);
    }

    /// <summary>
    /// Runs until the host cancels ct; a disabled worker returns at once and never reads state.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!this._localRenewalOptions.Enabled)
        {
            this._logger.LogInformation("RenewalWorker disabled via configuration; exiting.");
            return;
        }

        // A negative configured delay is clamped to zero, which skips the initial wait entirely.
        TimeSpan initial = TimeSpan.FromSeconds(Math.Max(0, this._localRenewalOptions.InitialDelaySeconds));
        this._logger.LogInformation(
            "RenewalWorker starting: initialDelay={InitialDelay}s (interval and threshold are server-controlled), archiveOld={ArchiveOld}",
            initial.TotalSeconds,
            this._localRenewalOptions.ArchiveOldFiles);

        try
        {
            if (initial > TimeSpan.Zero)
            {
                // Cancellation during this first wait throws out of the try, so the finally still
                // logs the stop.
                await Task.Delay(initial, ct);
            }

            while (!ct.IsCancellationRequested)
            {
                // Snapshot the interval at the top of each tick. A server-side
                // change takes effect on the next iteration of the loop without
                // restarting the service. Floor clamped at 60s to defend against
                // a server returning 0 (would busy-loop) or an absurdly small
                // value (would hammer the server).
                TimeSpan interval = TimeSpan.FromSeconds(
                    Math.Max(60, this._settings.Current.RenewalCheckIntervalSeconds));

                // One failed tick is logged and retried on the next interval instead of ending the
                // service.
                try
                {
                    await this.RunOnceAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex, "Renewal tick failed; will retry in {Interval}s.", interval.TotalSeconds);
                }

                // The empty continuation absorbs the TaskCanceledException from an interrupted
                // delay, so shutdown leaves through the while condition rather than an exception.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
            }
        }
        finally
        {
            this._logger.LogInformation("RenewalWorker stopping.");
        }
    }

    /// <summary>One pass: read state, decide what to do, perform at most one submission/poll action.</summary>
    internal async Task RunOnceAsync(CancellationToken ct)
    {
        EnrollmentState? state = await this._stateStore.ReadAsync(ct);
        if (state is null)
        {
            // A device that has never enrolled has no state file, and this worker does not create
            // one.
            this._logger.LogDebug("No enrollment state on disk; nothing to renew.");
            return;
        }

        switch (state.Lifecycle)
        {
            case EnrollmentLifecycle.Issued:
                await this.EvaluateIssuedAsync(state, ct);
                break;

            case EnrollmentLifecycle.Renewing:
                // A Renewing state without a request id has nothing to poll, so it is reset to
                // Issued and re-evaluated next tick.
                if (state.RequestId is null)
                {
                    // Defend against state where renewal was initiated without recording a request id.
                    this._logger.LogWarning("Renewing state has no request id; rolling back to Issued for re-evaluation next tick.");
                    // Deletes the orphaned ".new" key at the same derived path the submit step
                    // used, so a later submission starts from a clean slot.
                    WorkerArtifacts.TryDeleteFile((state.KeyFilePath ?? WorkerArtifacts.ResolvePath(this._localEnrollOptions.KeyFilePath)) + ".new");
                    await this._stateStore.WriteAsync(state with { Lifecycle = EnrollmentLifecycle.Issued, RenewalAttemptedAt = null, RequestId = null }, ct);
                    break;
                }

                await this.PollRenewalAsync(state, ct);
                break;

            // Rejected and any other lifecycle fall here and stay untouched on every later tick; a
            // rejected renewal is not retried automatically.
            default:
                this._logger.LogDebug("Lifecycle={Lifecycle} is not RenewalWorker's responsibility; skipping.", state.Lifecycle);
                break;
        }
    }

    /// <summary>
    /// When the cert has crossed the renewal trigger, submit a new CSR.
    /// </summary>
    internal async Task EvaluateIssuedAsync(EnrollmentState state, CancellationToken ct)
    {
        if (state.NotAfter is null)
        {
            this._logger.LogWarning("Issued state has no NotAfter; cannot evaluate renewal window. Skipping this tick.");
            return;
        }

        // Single knob (server-controlled): MachineRenewalThresholdDays.
        TimeSpan threshold = TimeSpan.FromDays(Math.Max(0, this._settings.Current.MachineRenewalThresholdDays));
        // Example: with NotAfter 90 days away and a threshold of 30, renewAt is 60 days from now,
        // and every tick before then returns early.
        DateTime renewAt = state.NotAfter.Value - threshold;

        // Compared with UtcNow, so NotAfter is read as a UTC time.
        if (DateTime.UtcNow < renewAt)
        {
            this._logger.LogDebug(
                "Cert {Serial} NotAfter={NotAfter:o} not yet in renewal window (renew at {RenewAt:o}).",
                state.SerialNumber, state.NotAfter, renewAt);
            return;
        }

        this._logger.LogInformation(
            "Cert {Serial} entering renewal window (NotAfter={NotAfter:o}, thresholdDays={ThresholdDays}); submitting renewal CSR.",
            state.SerialNumber, state.NotAfter, this._settings.Current.MachineRenewalThresholdDays);
        await this.SubmitRenewalAsync(state, ct);
    }

    /// <summary>
    /// Generate a fresh device key, build the CSR using current placeholders / SAN templates, and submit
    /// it with the template id preserved in state.
    /// On success, promote the new key + cert files. On pending approval, set state.Lifecycle=Renewing
    /// and let the polling branch wait. On rejected, mark Rejected so an operator can investigate.
    /// </summary>
    internal async Task SubmitRenewalAsync(EnrollmentState state, CancellationToken ct)
    {
        // Supplies the device id used both in the name placeholders and in the submission itself.
        Guid deviceId = await this._artifacts.EnsureDeviceRegisteredAsync("renewal", this._logger, ct);

        // Taken once so the subject, SANs and key size of one submission all come from the same
        // settings snapshot.
        AgentSettingsSnapshot settings = this._settings.Current;

        string subject = this._artifacts.ApplyPlaceholders(settings.MachineSubjectTemplate, deviceId);
        // Each SAN template has its placeholders filled first and is then parsed into a typed
        // entry; an empty template list yields a CSR with no SANs.
        List<SanEntry> sans = [.. settings.MachineSanTemplates.Select(t => this._artifacts.ApplyPlaceholders(t, deviceId)).Select(WorkerArtifacts.ParseSan)];

        this._logger.LogInformation(
            "Generating fresh {KeySize}-bit RSA keypair for renewal (subject='{Subject}', SAN count={SanCount}).",
            settings.MachineKeySize, subject, sans.Count);
        KeyAndCsr keyAndCsr = this._keyGen.GenerateRsaWithCsr(settings.MachineKeySize, subject, sans);

        // Persist the new key under a temporary name (".new") so the currently-active key stays
        // untouched until the new cert is ready. Promote once the issuance succeeds.
        string activeKeyPath = state.KeyFilePath ?? WorkerArtifacts.ResolvePath(this._localEnrollOptions.KeyFilePath);
        string activeCertPath = state.CertFilePath ?? WorkerArtifacts.ResolvePath(this._localEnrollOptions.CertFilePath);
        // Example: an active key at "device.key" gives "device.key.new"; PollRenewalAsync and the
        // rollback in RunOnceAsync derive the same name.
        string newKeyPath = activeKeyPath + ".new";

        // Written before submitting so that, if approval is pending, the key still exists on a
        // later tick when the certificate arrives.
        await this._artifacts.PersistProtectedKeyAsync(newKeyPath, keyAndCsr.PrivateKeyPem, ct);

        // Reuses the template id stored in state, so the renewal is requested under the same
        // template as the current certificate.
        EnrollmentSubmission submission = new(keyAndCsr.CsrPem, state.TemplateId, deviceId);
        EnrollmentResult result = await this._client.EnrollAsync(submission, ct);

        switch (result.Outcome)
        {
            // An Issued outcome without certificate data does not match here and is handled by the
            // default branch.
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
                await this.PromoteRenewalAsync(state, activeKeyPath, activeCertPath, newKeyPath, cert, ct);
                this._logger.LogInformation(
                    "Renewal auto-issued (oldSerial={OldSerial}, newSerial={NewSerial}, notAfter={NotAfter:o}); previous artifacts archived.",
                    state.SerialNumber, cert.SerialNumber, cert.NotAfter);
                break;

            case EnrollmentOutcome.PendingApproval:
                // Switches to Renewing with the request id so the next tick takes the polling
                // branch instead of submitting again.
                await this._stateStore.WriteAsync(
                    state with
                    {
                        Lifecycle = EnrollmentLifecycle.Renewing,
                        RequestId = result.RequestId,
                        RenewalAttemptedAt = DateTime.UtcNow,
                    },
                    ct);
                // Leave .new key on disk for the poller to promote later. Existing cert remains in use.
                this._logger.LogInformation(
                    "Renewal pending approval (request={RequestId}); existing cert remains in use while we poll.",
                    result.RequestId);
                break;

            case EnrollmentOutcome.Rejected:
                // The ".new" key is removed because no certificate will ever match it.
                WorkerArtifacts.TryDeleteFile(newKeyPath);
                // Rejected is terminal for this worker; RunOnceAsync skips that lifecycle from now
                // on.
                await this._stateStore.WriteAsync(
                    state with
                    {
                        Lifecycle = EnrollmentLifecycle.Rejected,
                        RequestId = result.RequestId,
                        RenewalAttemptedAt = DateTime.UtcNow,
                    },
                    ct);
                this._logger.LogWarning(
                    "Renewal rejected by server (request={RequestId}). Existing cert (serial={Serial}) still on disk; operator must clear state file to retry.",
                    result.RequestId, state.SerialNumber);
                break;

            default:
                // Lifecycle stays Issued, and because the renewal window is still open, the next
                // tick submits again with a freshly generated key.
                WorkerArtifacts.TryDeleteFile(newKeyPath);
                this._logger.LogWarning(
                    "Renewal submission did not succeed (outcome={Outcome}); leaving lifecycle at Issued and discarding .new key.",
                    result.Outcome);
                break;
        }
    }

    /// <summary>
    /// Single tick of the poll loop while renewal is in flight. Reads the request status; on approval,
    /// promotes the <c>.new</c> key; on rejection, marks state Rejected; otherwise stays at Renewing.
    /// </summary>
    internal async Task PollRenewalAsync(EnrollmentState state, CancellationToken ct)
    {
        // Guards direct callers; RunOnceAsync already routes a missing request id to its rollback.
        if (state.RequestId is not { } requestId)
        {
            this._logger.LogWarning("PollRenewalAsync called without RequestId; ignoring.");
            return;
        }

        string activeKeyPath = state.KeyFilePath ?? WorkerArtifacts.ResolvePath(this._localEnrollOptions.KeyFilePath);
        string activeCertPath = state.CertFilePath ?? WorkerArtifacts.ResolvePath(this._localEnrollOptions.CertFilePath);
        string newKeyPath = activeKeyPath + ".new";

        EnrollmentResult result = await this._client.GetEnrollmentStatusAsync(requestId, ct);
        switch (result.Outcome)
        {
            // Promotion here uses the ".new" key left on disk by the earlier pending submission.
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
                await this.PromoteRenewalAsync(state, activeKeyPath, activeCertPath, newKeyPath, cert, ct);
                this._logger.LogInformation(
                    "Renewal request {RequestId} approved and issued (newSerial={Serial}, notAfter={NotAfter:o}); previous artifacts archived.",
                    requestId, cert.SerialNumber, cert.NotAfter);
                break;

            case EnrollmentOutcome.Rejected:
                WorkerArtifacts.TryDeleteFile(newKeyPath);
                // Only Lifecycle changes, so the rejected request id remains in state.
                await this._stateStore.WriteAsync(state with { Lifecycle = EnrollmentLifecycle.Rejected }, ct);
                this._logger.LogWarning(
                    "Renewal request {RequestId} was rejected. Existing cert (serial={Serial}) still on disk; operator must clear state file to retry.",
                    requestId, state.SerialNumber);
                break;

            case EnrollmentOutcome.NotFound:
                // The server no longer knows this request. Roll back to Issued so the
                // next tick re-evaluates and may submit a fresh CSR.
                WorkerArtifacts.TryDeleteFile(newKeyPath);
                // Clearing RequestId and RenewalAttemptedAt makes the state look like a normal
                // Issued certificate, so EvaluateIssuedAsync decides again.
                await this._stateStore.WriteAsync(state with { Lifecycle = EnrollmentLifecycle.Issued, RequestId = null, RenewalAttemptedAt = null }, ct);
                this._logger.LogWarning(
                    "Renewal request {RequestId} not found on server; rolling back to Issued. Next tick will re-submit.", requestId);
                break;

            // Nothing is written here; any outcome without a case, including Issued without
            // certificate data, also leaves state at Renewing for the next poll.
            case EnrollmentOutcome.PendingApproval:
                this._logger.LogDebug("Renewal request {RequestId} still pending approval.", requestId);
                break;
        }
    }

    /// <summary>
    /// Archive whatever cert + key files are currently in place, then promote the .new key file and write the
    /// freshly-issued cert PEM. Lifecycle returns to <see cref="EnrollmentLifecycle.Issued"/> with the new
    /// notBefore / notAfter / serial / thumbprint.
    /// </summary>
    private async Task PromoteRenewalAsync(
        EnrollmentState state,
        string activeKeyPath,
        string activeCertPath,
        string newKeyPath,
        IssuedCertificateInfo cert,
        CancellationToken ct)
    {
        // The current cert, and the current key when a ".new" key is there to replace it, are moved
        // out of the way before anything new is written, so the active paths are free for the
        // promoted files.
        bool newKeyPresent = File.Exists(newKeyPath);
        if (this._localRenewalOptions.ArchiveOldFiles)
        {
            if (newKeyPresent)
            {
                ArchiveIfExists(activeKeyPath);
            }

            ArchiveIfExists(activeCertPath);
        }
        else
        {
            if (newKeyPresent)
            {
                WorkerArtifacts.TryDeleteFile(activeKeyPath);
            }

            WorkerArtifacts.TryDeleteFile(activeCertPath);
        }

        // If the ".new" file is gone, the cert is still written and state still advances, so the
        // check is logged rather than thrown.
        if (File.Exists(newKeyPath))
        {
            // Overwrite covers the case where deleting the active key failed and the file is still
            // there.
            File.Move(newKeyPath, activeKeyPath, overwrite: true);
        }
        else
        {
            this._logger.LogError(
                ".new key file missing at {Path} during renewal promotion; new cert will be written and the active key is left in place.",
                newKeyPath);
        }

        await WorkerArtifacts.WriteCertPemAsync(activeCertPath, cert.CertificatePem, ct);

        string? chainPath = activeCertPath + ".chain.pem";
        // The chain file is written only when the server returned chain text; otherwise state
        // keeps its earlier ChainPemPath.
        if (!string.IsNullOrWhiteSpace(cert.ChainPem))
        {
            await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
        }

        // Written last, so state names the new serial and dates only after the key and cert files
        // are in place.
        await this._stateStore.WriteAsync(
            state with
            {
                Lifecycle = EnrollmentLifecycle.Issued,
                RequestId = null,
                SerialNumber = cert.SerialNumber,
                Thumbprint = cert.Thumbprint,
                NotBefore = cert.NotBefore,
                NotAfter = cert.NotAfter,
                KeyFilePath = activeKeyPath,
                CertFilePath = activeCertPath,
                ChainPemPath = string.IsNullOrWhiteSpace(cert.ChainPem) ? state.ChainPemPath : chainPath,
                IssuedAt = DateTime.UtcNow,
                RenewalAttemptedAt = null,
            },
            ct);
    }

    private static void ArchiveIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // Example: "device.crt" becomes "device.crt.old"; with overwrite set, each renewal
        // replaces the previous archive, so only one older generation is kept.
        string archivedPath = path + ".old";
        File.Move(path, archivedPath, overwrite: true);
    }
}
