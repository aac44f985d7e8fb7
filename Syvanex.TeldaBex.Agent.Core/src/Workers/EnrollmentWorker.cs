/*
 * Runs machine certificate enrollment as a hosted background loop: after an optional start delay
 * it calls RunOnceAsync repeatedly, sleeping between ticks for a server-supplied interval, or a
 * fixed 5s while no template is assigned. Each tick reads the persisted enrollment state and acts
 * on its lifecycle. NotStarted submits, Pending polls, Rejected resubmits after a backoff or once
 * at service start, and Issued or Renewing do nothing. SubmitNewAsync builds an RSA key and CSR
 * from the current settings, stores the protected key, submits, and writes the next state, which
 * PollAsync advances. The state store is the only hand-off between ticks; per-process flags gate
 * warnings and the one-shot retry.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.State;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Drives machine cert enrollment. On each tick reads the persisted state file and either
/// submits a new request or continues polling an in-flight one.
/// </summary>
public sealed class EnrollmentWorker : BackgroundService
{
    private readonly ITeldaBexClient _client;
    private readonly IEnrollmentStateStore _stateStore;
    private readonly IKeyGenerator _keyGen;
    private readonly IAgentSettingsProvider _settings;
    /// <summary>
    /// Local configuration, read once at construction, supplies only the on/off switch, the start
    /// delay, the key and certificate file paths and a fallback rejected-retry backoff; everything
    /// else comes from _settings.Current on each tick.
    /// </summary>
    private readonly EnrollmentOptions _localOptions;
    /// <summary>
    /// Built here rather than injected, so the protector, hardware, client and device store reach
    /// the worker only through this helper.
    /// </summary>
    private readonly WorkerArtifacts _artifacts;
    private readonly ILogger<EnrollmentWorker> _logger;
    /// <summary>
    /// Gates the rejected-enrollment warning to once per process; it is cleared again only after a
    /// rejected re-attempt actually submits, so a later rejection warns anew.
    /// </summary>
    private bool _rejectedWarnedOnce;
    /// <summary>
    /// Never reset, so the domain-linked-template warning appears at most once per process even if
    /// the condition persists.
    /// </summary>
    private bool _warnedAdLinkedClaimed;

    // One-shot auto-retry for a rejected enrollment at SERVICE START only. A browser enrollment whose device cert was
    // denied at the TLS CheckCert gate has no certificate at all yet the short self-signed HTTP probe succeeded (that probe
    // is intentionally only 6s / 1 attempt to fail fast), so this agent runs half-enrolled and — once the one-shot desktop
    // launch has exited — would never finish enrolling. (Assisted installs dodge this because the browser already holds a cert.)
    // So if we start up already-rejected and the backoff has not yet elapsed, re-submit ONCE per process — a restart (e.g. the
    // installer's update task on sign-in) then enrolls deviceAssurance=Authenticated. Guarded to at most one automatic
    // retry per process, so a policy-rejected request that never passes CheckCert can't loop forever.
    private bool _rejectedRetriedThisProcess;   // at most one service-start re-submit per process
    private bool _reattemptAnnounced;           // log the "re-attempting now" decision once per process, not every poll tick

    // Set while the server has no enrollment template to issue for this device (not yet in an enabled-enrollment agent group,
    // or its first heartbeat hasn't landed). SubmitNewAsync parks here instead of throwing so the loop keeps retrying — it
    // resumes automatically once a template is assigned — and uses a FIXED fast re-check (below) rather than the poll
    // interval, which on a bad/pre-template device is pinned at the 30s floor and would make every service restart wait
    // ~30s before the first attempt. Reset to false the moment a template arrives.
    private volatile bool _awaitingTemplateAssignment;
    private static readonly TimeSpan AwaitTemplateRetryInterval = TimeSpan.FromSeconds(5); // fixed (not the 30s poll floor): fail-safe so a transient heartbeat/config-load issue can't stall a fresh install's cert issuance for half a minute

    public EnrollmentWorker(
        ITeldaBexClient client,
        IHardwareInfoProvider hardware,
        IDeviceIdStore deviceStore,
        IEnrollmentStateStore stateStore,
        IKeyGenerator keyGen,
        IKeyProtector protector,
        IAgentSettingsProvider settings,
        IOptions<AgentOptions> options,
        ILogger<EnrollmentWorker> logger)
    {
        _client = client;
        _stateStore = stateStore;
        _keyGen = keyGen;
        _settings = settings;
        _localOptions = options.Value.Enrollment; // static paths (CertFilePath/KeyFilePath); cadence now server-controlled
        _logger = logger;
        _artifacts = new WorkerArtifacts(protector, hardware, client, deviceStore);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When disabled the worker returns at once, so no state is read and nothing is ever
        // submitted for the lifetime of the host.
        if (!_localOptions.Enabled)
        {
            _logger.LogInformation("EnrollmentWorker disabled via configuration; exiting.");
            return;
        }

        // A negative configured delay is clamped to zero, which skips the initial wait entirely.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0, _localOptions.InitialDelaySeconds));
        _logger.LogInformation(
            "EnrollmentWorker starting: initialDelay={InitialDelay}s (interval is server-controlled).",
            initialDelay.TotalSeconds);

        try
        {
            if (initialDelay > TimeSpan.Zero)
            {
                await Task.Delay(initialDelay, ct);
            }

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await RunOnceAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Any failure in a tick is logged and swallowed, so the loop survives server
                    // and disk errors and retries after the usual interval.
                    _logger.LogError(ex, "Enrollment tick failed; will retry shortly.");
                }

                // The server config's (downward-clamped) cadence, re-read every tick so an operator change applies on the next poll.
                // Fallback floored at 30s: a stale/zero snapshot must not turn into a 0s poll and hot-loop RunOnceAsync, which calls
                // SubmitNewAsync whenever there's no state file (NotStarted) — a tight enroll loop during an unstaffed window.
                // While awaiting a template (fresh install, device not in an enrollment-enabled agent group), use the fixed fast
                // interval instead: otherwise a bad/pre-template device waits the full poll interval (30s) before its first
                // submit on every service (re)start.
                var interval = _awaitingTemplateAssignment
                    ? AwaitTemplateRetryInterval
                    : TimeSpan.FromSeconds(Math.Max(30, _settings.Current.EnrollmentPollIntervalSeconds));
                // ContinueWith swallows the TaskCanceledException the delay throws on shutdown, so
                // control returns to the while check and exits normally, still running the finally
                // block.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
            }
        }
        finally
        {
            _logger.LogInformation("EnrollmentWorker stopping.");
        }
    }

    internal async Task RunOnceAsync(CancellationToken ct)
    {
        // One settings snapshot is used for the whole warning check, so both flags come from the
        // same server update.
        var settings = _settings.Current;
        // The server blocks enrollment on a device whose AD-linked template it recorded as Claimed (no
        // Kerberos to the DC) — but the agent just keeps retrying indefinitely, looking like a broken agent.
        // Pull-based (no push path to the agent) and quiet: one time, on the next enrolment tick after the
        // heartbeat reports it, actionable enough to fix without staring at the CA audit log.
        if (!_warnedAdLinkedClaimed && settings.MachineTemplateAdLinked && settings.DeviceIdentityAssurance != "Authenticated")
        {
            _logger.LogWarning("This device's certificate template is linked to Active Directory, which issues only to a machine authenticated with Kerberos, and the server recorded this device as Claimed (not authenticated). Join the machine to the domain, or assign its group a template that is not linked to Active Directory. Requests will be refused until then.");
            _warnedAdLinkedClaimed = true;
        }

        var state = await _stateStore.ReadAsync(ct);

        // A missing state file yields null, which maps to NotStarted and therefore to a fresh
        // submission.
        switch (state?.Lifecycle ?? EnrollmentLifecycle.NotStarted)
        {
            case EnrollmentLifecycle.Issued:
                // Healthy steady state. Renewal is handled by RenewalWorker, not us.
                _logger.LogDebug("Enrollment already complete (serial={Serial}); nothing to do.", state?.SerialNumber);
                return;

            case EnrollmentLifecycle.Renewing:
                // RenewalWorker is mid-flight on this request. Don't poll or resubmit — that would race it and could
                // queue a duplicate pending request. RenewalWorker owns polling until it issues the new cert and rewrites the state.
                _logger.LogDebug("Renewal in progress (request={RequestId}); RenewalWorker handles polling.", state?.RequestId);
                return;

            case EnrollmentLifecycle.Rejected:
                // Default policies reject a private-key request for a pre-enrollment template, so a device can legitimately
                // land here — warn about it rather than stay silent, and re-attempt once the backoff has elapsed. If the device
                // then succeeds, the now-Issued state stops this branch.
                //
                // BUT: at service start, auto-resubmit ONCE even within the backoff — that covers a browser enrollment whose
                // device cert was denied at the TLS gate, which left no cert for the short-probe fail-safe to finish with.
                // SubmitNewAsync parks while no enrollment template is yet assigned.
                var rejectedRetry = TimeSpan.FromSeconds(Math.Max(60, _settings.Current.RejectedRetrySeconds > 0 ? _settings.Current.RejectedRetrySeconds : _localOptions.RejectedRetrySeconds));
                // The server value wins when positive, else the local one, floored at 60s.
                // Example: server 0 and local 30 give Max(60, 30) = 60s; server 300 gives 300s. A
                // null SubmittedAt becomes DateTime.MinValue, so the backoff always counts as
                // elapsed. A state rejected while polling keeps its original SubmittedAt, so its
                // backoff runs from the first submission.
                var rejectedBackoffElapsed = DateTime.UtcNow >= (state?.SubmittedAt ?? DateTime.MinValue) + rejectedRetry;
                // True only for the first rejected tick of this process that lands inside the
                // backoff; once the backoff has elapsed, the ordinary retry path takes over
                // instead.
                var serviceStartRetry = !_rejectedRetriedThisProcess && !rejectedBackoffElapsed;
                // While a service-start retry is pending the warning is held back, because that
                // tick re-attempts immediately and the information log below says so.
                if (!_rejectedWarnedOnce && !serviceStartRetry)
                {
                    if (rejectedBackoffElapsed)
                    {
                        // Don't tell the operator we're "retrying" when the backoff has actually elapsed and the next line
                        // ("re-attempting now …") will re-submit right now. This warning fires at most once per process, so say what WILL happen.
                        _logger.LogWarning(
                            "Enrollment was rejected by the server (request {RequestId}); the {Backoff} backoff has already elapsed, so it is being re-attempted now. If it keeps failing, fix the template/approval policy.",
                            state?.RequestId, rejectedRetry);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Enrollment was rejected by the server (request {RequestId}); will re-attempt after {Backoff} (next at {NextAttempt:o}). Fix the template/approval policy to have it succeed on the next attempt; restarting the agent re-attempts immediately.",
                            state?.RequestId, rejectedRetry, (state?.SubmittedAt ?? DateTime.MinValue) + rejectedRetry);
                    }
                    _rejectedWarnedOnce = true;
                }
                if (rejectedBackoffElapsed || serviceStartRetry)
                {
                    if (!_reattemptAnnounced) // say it once per process: service start or elapsed-backoff — not every poll tick (a parked submit returns false)
                    {
                        if (serviceStartRetry)
                            _logger.LogInformation("Agent started with a rejected enrollment (request {RequestId}); re-attempting now rather than waiting until {NextAttempt:o}.", state?.RequestId, (state?.SubmittedAt ?? DateTime.MinValue) + rejectedRetry);
                        else
                            _logger.LogInformation("Rejected-enrollment backoff elapsed; re-attempting enrollment (previous request {RequestId}).", state?.RequestId);
                        _reattemptAnnounced = true;
                    }
                    // Only a template park returns false, so every other outcome, including an
                    // unrecognised one, uses up the one-shot and re-arms both log gates for the
                    // next rejection.
                    if (await SubmitNewAsync(ct)) // true = a request was actually sent (or terminal); false = parked waiting for a template, retry next tick
                    {
                        // Only burn the one-shot (and the log gate) once a template was in hand and a request actually went out:
                        // a service-start park must not consume the one-shot, or a device whose template arrives late would never auto-retry.
                        _rejectedRetriedThisProcess = true;
                        _rejectedWarnedOnce = false;
                        _reattemptAnnounced = false; // a later rejection may re-attempt again
                    }
                }
                return;

            case EnrollmentLifecycle.Pending:
                // State cannot be null here, since a null state was mapped to NotStarted above, so
                // only the request id needs checking.
                if (state.RequestId is null)
                {
                    _logger.LogWarning("Pending state has no request id; treating as NotStarted and re-submitting.");
                    // The return value is ignored here: Pending has no one-shot to protect, and a
                    // park simply leaves the state unchanged for the next tick.
                    await SubmitNewAsync(ct);
                    return;
                }
                await PollAsync(state, ct);
                return;

            case EnrollmentLifecycle.NotStarted:
            default:
                await SubmitNewAsync(ct);
                return;
        }
    }

    internal async Task<bool> SubmitNewAsync(CancellationToken ct)
    {
        // Make sure the device is registered and has a stable id before enrolling.
        var deviceId = await _artifacts.EnsureDeviceRegisteredAsync("enrollment", _logger, ct);

        // Re-read settings each loop so a server-pushed update takes effect on the very
        // next tick rather than waiting for an agent restart.
        var settings = _settings.Current;

        var templateNullable = settings.MachineTemplateId;
        // A missing template id is the only case that returns false, and it writes no state, so
        // the lifecycle seen by RunOnceAsync stays as it was.
        if (templateNullable == null)
        {
            // Park here and let the worker loop re-tick on a FAST fixed interval (AwaitTemplateRetryInterval), rather than a log +
            // no-submit on the 30s poll floor — otherwise every service (re)start waited ~30s before the first attempt.
            if (!_awaitingTemplateAssignment)
                _logger.LogInformation(
                    "Waiting for a machine template: this device is not in an agent group with enrollment enabled, or the first heartbeat has not landed yet. " +
                    "Re-checking every {Retry}s; enrollment resumes automatically once the template arrives.",
                    AwaitTemplateRetryInterval.TotalSeconds);
            else
                _logger.LogDebug("Still awaiting a machine template; re-checking in {Retry}s.", AwaitTemplateRetryInterval.TotalSeconds);
            _awaitingTemplateAssignment = true;
            return false; // parked — NOT a completed round
        }
        if (_awaitingTemplateAssignment) _logger.LogInformation("Machine template received; resuming enrollment.");
        // Clearing the flag here switches the loop back to the server poll interval on the very
        // next sleep.
        _awaitingTemplateAssignment = false;
        var templateId = templateNullable.Value;

        // Machine cert identity comes from the agent's group config (settings snapshot). Tokens expand here, not
        // server-side, so device-specific values stay legible in the UI.
        var subjectTemplate = _artifacts.ApplyPlaceholders(settings.MachineSubjectTemplate, deviceId);
        // Each SAN template is expanded before parsing, so placeholders can appear inside SAN
        // values; ToList makes the logged count match the list handed to the generator.
        var san = settings.MachineSanTemplates
            .Select(t => _artifacts.ApplyPlaceholders(t, deviceId))
            .Select(WorkerArtifacts.ParseSan)
            .ToList();

        _logger.LogInformation(
            "Generating {KeySize}-bit RSA keypair and CSR (subject='{Subject}', SAN count={SanCount}).",
            settings.MachineKeySize, subjectTemplate, san.Count);

        // Key size, subject and SANs all come from the server snapshot, so a settings change
        // alters only the next key that is generated.
        var keyAndCsr = _keyGen.GenerateRsaWithCsr(settings.MachineKeySize, subjectTemplate, san);

        var keyPath = WorkerArtifacts.ResolvePath(_localOptions.KeyFilePath);
        var certPath = WorkerArtifacts.ResolvePath(_localOptions.CertFilePath);
        // The chain sits beside the certificate; for example, a certificate path of
        // certs/machine.pem gives certs/machine.pem.chain.pem.
        var chainPath = certPath + ".chain.pem";
        // Clear ANY existing key file before persisting a new one — with a path change between retries the
        // previous key would otherwise be orphaned (unreferenced, undeleted key material, wherever that path was).
        WorkerArtifacts.TryDeleteFile(keyPath + ".tmp");
        // The leftover temporary file and the old key are both removed first, so a failed persist
        // leaves no key file rather than a stale one.
        WorkerArtifacts.TryDeleteFile(keyPath);
        // The key is written before the request goes out, so it already exists on disk when an
        // immediate or later issuance needs its certificate paired with it.
        await _artifacts.PersistProtectedKeyAsync(keyPath, keyAndCsr.PrivateKeyPem, ct);

        _logger.LogInformation(
            "Submitting CSR to Syvanex TeldaBex (template={TemplateId}, deviceId={DeviceId}).",
            templateId, deviceId);

        // Only the CSR, template id and device id are sent; the private key stays on the device.
        var submission = new EnrollmentSubmission(keyAndCsr.CsrPem, templateId, deviceId);
        var result = await _client.EnrollAsync(submission, ct);

        switch (result.Outcome)
        {
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
            {
                // The certificate is written before the state, so if the state write fails the
                // state file stays unchanged and the next tick submits a new request.
                await WorkerArtifacts.WriteCertPemAsync(certPath, cert.CertificatePem, ct);
                if (!string.IsNullOrWhiteSpace(cert.ChainPem))
                {
                    await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
                }

                // A fresh state object replaces whatever was stored, including a previous
                // rejection reason, with both timestamps set to the current time.
                await _stateStore.WriteAsync(new EnrollmentState
                {
                    Lifecycle = EnrollmentLifecycle.Issued,
                    TemplateId = templateId,
                    RequestId = result.RequestId,
                    SerialNumber = cert.SerialNumber,
                    Thumbprint = cert.Thumbprint,
                    NotBefore = cert.NotBefore,
                    NotAfter = cert.NotAfter,
                    KeyFilePath = keyPath,
                    CertFilePath = certPath,
                    ChainPemPath = string.IsNullOrWhiteSpace(cert.ChainPem) ? null : chainPath,
                    SubmittedAt = DateTime.UtcNow,
                    IssuedAt = DateTime.UtcNow
                }, ct);

                _logger.LogInformation(
                    "Certificate issued (serial={Serial}, thumbprint={Thumbprint}, notAfter={NotAfter:o}).",
                    cert.SerialNumber, cert.Thumbprint, cert.NotAfter);
                return true;
            }

            case EnrollmentOutcome.PendingApproval:
                // No certificate path is recorded for a pending request; PollAsync falls back to
                // the configured path when it is issued.
                await _stateStore.WriteAsync(new EnrollmentState
                {
                    Lifecycle = EnrollmentLifecycle.Pending,
                    TemplateId = templateId,
                    RequestId = result.RequestId,
                    KeyFilePath = keyPath,
                    SubmittedAt = DateTime.UtcNow
                }, ct);
                _logger.LogInformation(
                    "Enrollment pending approval (request={RequestId}); will poll on next tick.", result.RequestId);
                return true;

            case EnrollmentOutcome.Rejected:
                // SubmittedAt is reset to now, so the rejected backoff in RunOnceAsync restarts
                // from this submission.
                await _stateStore.WriteAsync(new EnrollmentState
                {
                    Lifecycle = EnrollmentLifecycle.Rejected,
                    TemplateId = templateId,
                    RequestId = result.RequestId,
                    KeyFilePath = keyPath,
                    SubmittedAt = DateTime.UtcNow,
                    RejectReason = result.Reason
                }, ct);
                // Rejection can be legitimate (private-key request against a pre-enrollment template under default policies) rather than a bug — WARN
                // here and let the Rejected branch of RunOnceAsync re-surface it, so it doesn't stay a quiet Information/grey log line
                // that nobody sees again.
                _logger.LogWarning("Enrollment rejected by server (request={RequestId}): {Reason}", result.RequestId, result.Reason ?? "(no reason given)");
                return true;

            // Any other outcome writes no state, so the stored lifecycle is left as it was, and a
            // fresh key is generated on the next submission.
            default:
                _logger.LogWarning(
                    "Enrollment submission did not succeed (outcome={Outcome}); will retry on next tick.",
                    result.Outcome);
                return true;
        }
    }

    internal async Task PollAsync(EnrollmentState state, CancellationToken ct)
    {
        // RequestId is matched as a Guid, so a null value is logged and ignored without contacting
        // the server or changing state.
        if (state.RequestId is not Guid requestId)
        {
            _logger.LogWarning("PollAsync called without a RequestId; ignoring.");
            return;
        }

        var result = await _client.GetEnrollmentStatusAsync(requestId, ct);

        switch (result.Outcome)
        {
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
            {
                // Paths stored in the state win over configuration, so a path change made after
                // submission does not move where this certificate lands.
                var certPath = state.CertFilePath ?? WorkerArtifacts.ResolvePath(_localOptions.CertFilePath);
                var chainPath = state.ChainPemPath ?? (certPath + ".chain.pem");

                await WorkerArtifacts.WriteCertPemAsync(certPath, cert.CertificatePem, ct);
                if (!string.IsNullOrWhiteSpace(cert.ChainPem))
                {
                    await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
                }

                // The with expression keeps the template, request id, key path and original
                // SubmittedAt from the pending state and overwrites only the issuance fields.
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = EnrollmentLifecycle.Issued,
                    SerialNumber = cert.SerialNumber,
                    Thumbprint = cert.Thumbprint,
                    NotBefore = cert.NotBefore,
                    NotAfter = cert.NotAfter,
                    CertFilePath = certPath,
                    ChainPemPath = string.IsNullOrWhiteSpace(cert.ChainPem) ? state.ChainPemPath : chainPath,
                    IssuedAt = DateTime.UtcNow
                }, ct);

                _logger.LogInformation(
                    "Certificate issued after approval (serial={Serial}, notAfter={NotAfter:o}).",
                    cert.SerialNumber, cert.NotAfter);
                return;
            }

            case EnrollmentOutcome.Rejected:
                // Only the lifecycle changes, so SubmittedAt is still the original submission
                // time, which may make the rejected backoff already elapsed on the next tick.
                await _stateStore.WriteAsync(state with { Lifecycle = EnrollmentLifecycle.Rejected }, ct);
                _logger.LogWarning("Enrollment request {RequestId} was rejected; will not retry.", requestId);
                return;

            case EnrollmentOutcome.NotFound:
                _logger.LogWarning(
                    "Enrollment request {RequestId} not found on the server; clearing state to re-submit.",
                    requestId);
                // Clearing the state makes the next tick read null, map it to NotStarted and
                // submit a new request.
                await _stateStore.ClearAsync(ct);
                return;

            // Outcomes not listed, including Issued without a certificate, fall through with no
            // state change, so the same request is polled again next tick.
            case EnrollmentOutcome.PendingApproval:
                _logger.LogDebug("Enrollment request {RequestId} still pending approval.", requestId);
                return;
        }
    }

    /// <summary>
    /// Exposes the same placeholder expansion that SubmitNewAsync applies to the subject and SAN
    /// templates.
    /// </summary>
    internal string ApplyPlaceholders(string template, Guid deviceId) => _artifacts.ApplyPlaceholders(template, deviceId);
}
