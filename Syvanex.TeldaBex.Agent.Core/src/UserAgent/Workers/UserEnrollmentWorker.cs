/*
 * Runs a hosted loop that, on each tick, reads the stored enrollment record and then does one of
 * four things: nothing, poll a pending request, re-submit after a rejection backoff, or make a
 * brand-new key and signing request. A submission deletes old key files, writes the new key in
 * protected form through a temp file, attaches an optional Kerberos token and stores the server's
 * outcome. Polling later turns a pending record into issued or rejected, or clears it. Instance
 * flags shared across ticks limit warnings to one per cycle, and one of them shortens the sleep
 * while no template is assigned. Settings are read fresh on every use; the options are captured
 * once at construction.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Http;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Kerberos;
using Syvanex.TeldaBex.Agent.Core.UserAgent.State;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

/// <summary>
/// <see cref="BackgroundService"/> that drives the current user's first certificate through the enrollment
/// state machine. Submits a CSR on first tick, persists the keypair and request id, then polls until the
/// server issues, the request is rejected, or the operator decides to cancel.
/// </summary>
public sealed class UserEnrollmentWorker : BackgroundService
{
    private readonly IUserAgentClient _client;
    private readonly IUserEnrollmentStateStore _stateStore;
    private readonly IKeyGenerator _keyGen;
    private readonly IKeyProtector _protector;
    private readonly IUpnProvider _upnProvider;
    private readonly IDeviceIdLookup _deviceIdLookup;
    /// <summary>
    /// Always read through Current at the point of use, so each tick and each submission sees the
    /// latest values.
    /// </summary>
    private readonly IUserAgentSettingsProvider _settings;
    private readonly INegotiateTargetSource _targetSource;
    private readonly IUserKerberos _userKerberos;
    /// <summary>
    /// Holds only the Enrollment section, taken once from the options value in the constructor;
    /// later changes to the options are not seen by this instance.
    /// </summary>
    private readonly UserEnrollmentOptions _options;
    private readonly ILogger<UserEnrollmentWorker> _logger;

    /// <summary>Cadence at which a not-yet-issued worker re-attempts enrollment.</summary>
    private static readonly TimeSpan AwaitTemplateRetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Logs the "rejected" diagnostic once per rejection cycle so subsequent ticks don't repeat it.
    /// </summary>
    private bool _rejectedWarnedOnce;

    /// <summary>
    /// Warns once per process when the device's assigned user template is AD-linked and therefore unusable
    /// by a local (non-domain) account.
    /// </summary>
    private bool _warnedAdLinkedClaimed;

    /// <summary>Emits the "re-attempting" operator breadcrumb once per rejected transition.</summary>
    private bool _reattemptAnnounced;

    /// <summary>
    /// Set once a rejected enrollment has been re-attempted this process lifetime (a backstop).
    /// </summary>
    private bool _rejectedRetriedThisProcess;

    /// <summary>
    /// Gates the "no user template assigned" log line — flips false once a template resolves so the
    /// two states (waiting-for-template vs. template received) log distinctly.
    /// </summary>
    private volatile bool _awaitingTemplateAssignment;

    /// <summary>
    /// Creates the worker with every collaborator DI-injected; only the one option snapshot is captured
    /// eagerly, so the interval-dependent settings are read fresh each tick.
    /// </summary>
    public UserEnrollmentWorker(
        IUserAgentClient client,
        IUserEnrollmentStateStore stateStore,
        IKeyGenerator keyGen,
        IKeyProtector protector,
        IUpnProvider upnProvider,
        IDeviceIdLookup deviceIdLookup,
        IUserAgentSettingsProvider settings,
        INegotiateTargetSource targetSource,
        IUserKerberos userKerberos,
        IOptions<UserAgentOptions> options,
        ILogger<UserEnrollmentWorker> logger)
    {
        _client = client;
        _stateStore = stateStore;
        _keyGen = keyGen;
        _protector = protector;
        _upnProvider = upnProvider;
        _deviceIdLookup = deviceIdLookup;
        _settings = settings;
        _targetSource = targetSource;
        _userKerberos = userKerberos;
        _options = options.Value.Enrollment;
        _logger = logger;
    }

    /// <summary>
    /// Resolves the negotiate target and fetches a Kerberos token for it. Returns
    /// <see langword="null"/> when no target can be resolved, in which case the submission carries no token.
    /// </summary>
    public static async Task<string?> AcquireUserTokenAsync(
        INegotiateTargetSource target,
        IUserKerberos kerberos,
        CancellationToken ct)
    {
        // The resolved target name is what gets passed to the Kerberos provider as the principal
        // to get a token for.
        var spn = await target.GetNegotiateTargetAsync(ct);
        if (string.IsNullOrWhiteSpace(spn)) return null;

        // Whatever the provider returns, including null, goes unchanged into the submission.
        return await kerberos.GetTokenAsync(spn, ct);
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When disabled, ExecuteAsync returns before the try block, so neither the loop nor the
        // stopping log line ever runs.
        if (!_options.Enabled)
        {
            _logger.LogInformation("UserEnrollmentWorker disabled via configuration; exiting.");
            return;
        }

        // An optional startup stagger — skew first polls on a large org so they don't land in lockstep.
        var delay = TimeSpan.FromSeconds(Math.Max(0, _options.InitialDelaySeconds));
        _logger.LogInformation(
            "UserEnrollmentWorker starting: upn={Upn}, initialDelay={Delay}s.",
            _upnProvider.GetUpn(),
            delay.TotalSeconds);

        try
        {
            // Negative configured delays were clamped to zero above, so only a positive value
            // sleeps. A cancellation during this sleep throws out of ExecuteAsync after the
            // finally block has run.
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, ct);
            }

            // Each pass runs one tick and then sleeps; the loop ends only through cancellation.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Any exception other than a host-requested cancellation is logged and
                    // swallowed, so one failed tick never stops the worker.
                    await RunOnceAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // A cancellation counts as shutdown only when the host token asked for it; a
                    // cancellation from anywhere else falls through to the general handler and the
                    // loop keeps going.
                    return;
                }
                catch (Exception ex)
                {
                    // Re-read the interval per failure tick so a settings change takes effect live.
                    var errRetry = TimeSpan.FromSeconds(Math.Max(30, _settings.Current.EnrollmentPollIntervalSeconds));
                    // The logged delay uses the same 30-second floor as the normal pacing: a
                    // configured 10 becomes 30, and 120 stays 120.
                    _logger.LogError(ex, "User enrollment tick failed; will retry in {Interval}s.", errRetry.TotalSeconds);
                }

                // A worker waiting for a template re-attempts on the fast AwaitTemplateRetryInterval
                // cadence; steady-state pacing stays the configured interval.
                var interval = _awaitingTemplateAssignment
                    ? AwaitTemplateRetryInterval
                    : TimeSpan.FromSeconds(Math.Max(30, _settings.Current.EnrollmentPollIntervalSeconds));

                // The interval is chosen after the tick, so a tick that has just set the awaiting
                // flag sleeps only 5 seconds. ContinueWith absorbs the cancellation thrown by the
                // delay, so shutdown during the sleep reaches the check below and leaves by break
                // rather than by throwing.
                await Task.Delay(interval, ct).ContinueWith(_ => { }, CancellationToken.None);
                if (ct.IsCancellationRequested) break;
            }
        }
        finally
        {
            // Runs on normal exit and on cancellation during the initial delay.
            _logger.LogInformation("UserEnrollmentWorker stopping.");
        }
    }

    /// <summary>
    /// One worker tick. Internal so tests can drive the state machine without spinning up the BackgroundService
    /// host or injecting a fake cancellation token to interrupt the polling sleep.
    /// </summary>
    internal async Task RunOnceAsync(CancellationToken ct)
    {
        // Warn once when the assigned user template is AD-linked.
        if (!_warnedAdLinkedClaimed && _settings.Current.UserTemplateAdLinked)
        {
            // The flag is set right after the warning and never reset, so the check runs on every
            // tick but the warning appears at most once per process.
            _logger.LogWarning(
                "This device's user certificate template is linked to Active Directory, which issues only to " +
                "a user authenticated with Kerberos. Local accounts cannot use it.");
            _warnedAdLinkedClaimed = true;
        }

        // A null record is treated as NotStarted below, so a missing record leads to a fresh
        // submission.
        var state = await _stateStore.ReadAsync(ct);

        switch (state?.Lifecycle ?? UserEnrollmentLifecycle.NotStarted)
        {
            case UserEnrollmentLifecycle.Issued:
                // Issued is terminal for this worker. State cannot be null here, because a null
                // record maps to NotStarted.
                _logger.LogDebug("User cert issued (serial={Serial}); nothing to do.", state?.SerialNumber);
                return;

            case UserEnrollmentLifecycle.Renewing:
                // Renewing belongs to another worker; this one only logs and returns.
                _logger.LogDebug("Renewal in progress (request={RequestId}); UserRenewalWorker handles polling.", state?.RequestId);
                return;

            case UserEnrollmentLifecycle.Rejected:
                // Once the rejected-retry backoff has elapsed since submission, start a fresh
                // enrollment. A successful re-attempt re-arms the warning and announcement for the fresh outcome.
                var retryInterval = TimeSpan.FromSeconds(Math.Max(
                    60,
                    _settings.Current.RejectedRetrySeconds > 0
                        ? _settings.Current.RejectedRetrySeconds
                        : _options.RejectedRetrySeconds));
                // The backoff is the larger of 60 seconds and the settings value, falling back to
                // the options value when settings give zero or less. For example, settings 0 with
                // options 30 gives 60, and settings 600 gives 600. A missing SubmittedAt counts as
                // MinValue, which makes the retry due at once.
                var retryAt = (state?.SubmittedAt ?? DateTime.MinValue) + retryInterval;
                // Compared against UtcNow because this class always stamps SubmittedAt with
                // DateTime.UtcNow.
                var retryDue = DateTime.UtcNow >= retryAt;

                // Within-process backstop: if the agent process started under a rejected state whose backoff
                // still hasn't elapsed, take one inline retry now.
                var startupReattempt = !_rejectedRetriedThisProcess && !retryDue;

                // The warning is held back on the inline startup retry, which goes straight to
                // submission. It fires on the first tick where either the backoff is due or an
                // inline retry has already happened in this process.
                if (!_rejectedWarnedOnce && !startupReattempt)
                {
                    var reasonBeforeRetry = string.IsNullOrWhiteSpace(state?.RejectReason)
                        ? "no reason recorded (rejected before this reason was captured — re-attempt will surface the current reason)"
                        : state.RejectReason;

                    // The two wordings differ only in whether the next attempt is immediate or
                    // scheduled for retryAt.
                    if (retryDue)
                    {
                        _logger.LogWarning(
                            "User enrollment for '{Upn}' was rejected (request {RequestId}): {Reason}. The {Backoff} backoff has already elapsed, so it is being re-attempted now.",
                            state?.Upn, state?.RequestId, reasonBeforeRetry, retryInterval);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "User enrollment for '{Upn}' was rejected (request {RequestId}): {Reason}. Will re-attempt after {Backoff} (next at {NextAttempt:o}); the request self-heals once the underlying cause is fixed.",
                            state?.Upn, state?.RequestId, reasonBeforeRetry, retryInterval, retryAt);
                    }

                    _rejectedWarnedOnce = true;
                }

                // A due backoff always re-submits. A backoff that is not yet due re-submits only
                // if no successful retry has happened in this process; after one, a new rejection
                // waits for the full interval.
                if (retryDue || startupReattempt)
                {
                    if (!_reattemptAnnounced)
                    {
                        _logger.LogInformation(
                            startupReattempt
                                ? "User agent started with a rejected enrollment (request {RequestId}); re-attempting now."
                                : "Rejected-enrollment backoff elapsed; re-attempting user enrollment (previous request {RequestId}).",
                            state?.RequestId);
                        _reattemptAnnounced = true;
                    }

                    // SubmitNewAsync returns false only when no template is assigned. In that case
                    // the flags stay as they are, so the next fast tick retries without repeating
                    // the announcement.
                    if (await SubmitNewAsync(ct))
                    {
                        // From here on, any later rejection in this process waits for the full
                        // backoff instead of getting another inline retry.
                        _rejectedRetriedThisProcess = true;
                        _rejectedWarnedOnce = false; // re-armed for the fresh Rejected outcome (retryDue path).
                        _reattemptAnnounced = false;
                    }
                }
                return;

            case UserEnrollmentLifecycle.Pending:
                // A Pending record without a RequestId cannot be polled, so it is replaced by a
                // brand-new submission with a new key.
                if (state.RequestId is null)
                {
                    _logger.LogWarning("Pending state has no RequestId; re-submitting.");
                    await SubmitNewAsync(ct);
                    return;
                }

                // Polls on the normal interval; PollAsync decides whether the record moves to
                // Issued or Rejected, is cleared, or is left as it is.
                await PollAsync(state, ct);
                return;

            case UserEnrollmentLifecycle.NotStarted:
            default:
                // Any lifecycle value not handled above is treated like NotStarted and leads to a
                // fresh submission.
                await SubmitNewAsync(ct);
                return;
        }
    }

    /// <summary>
    /// Returns false only while no template is assigned. Every path that reaches the server returns
    /// true, including failed or unrecognised outcomes, so true means that a request was made.
    /// </summary>
    internal async Task<bool> SubmitNewAsync(CancellationToken ct)
    {
        // One settings snapshot serves the whole submission, so template, subject, SANs and key
        // size all come from the same read.
        var snap = _settings.Current;
        var upn = _upnProvider.GetUpn();

        // A user cert needs an assigned user template, which may not have landed on this device's
        // first tick. Idle quietly until the template arrives; the caller re-attempts within
        // AwaitTemplateRetryInterval.
        if (snap.UserTemplateId is not { } templateId)
        {
            // The first miss logs at information level and later misses at debug level, so each
            // waiting period shows one visible line.
            if (!_awaitingTemplateAssignment)
            {
                _logger.LogInformation(
                    "Waiting for a user template: this device is not in an agent group with user enrollment enabled, or the first heartbeat has not landed yet. Re-checking every {Retry}s; enrollment resumes automatically once the template arrives.",
                    AwaitTemplateRetryInterval.TotalSeconds);
            }
            else
            {
                _logger.LogDebug(
                    "Still awaiting a user template; re-checking in {Retry}s.",
                    AwaitTemplateRetryInterval.TotalSeconds);
            }

            // While this flag is set, ExecuteAsync sleeps the short retry interval instead of the
            // configured one.
            _awaitingTemplateAssignment = true;
            return false;
        }

        if (_awaitingTemplateAssignment)
        {
            _logger.LogInformation("User template received; resuming enrollment.");
        }

        // Cleared before any key or network work, so the loop goes back to normal pacing even if
        // the rest of this submission throws.
        _awaitingTemplateAssignment = false;

        // Re-resolve the DeviceId every submit.
        var deviceId = await _deviceIdLookup.GetDeviceIdAsync(ct);

        // Placeholder replacement ignores case, so {UPN} and {upn} both become the UPN; a template
        // without the placeholder passes through unchanged.
        var subject = snap.UserSubjectTemplate.Replace("{upn}", upn, StringComparison.OrdinalIgnoreCase);
        // ToList forces every SAN to be parsed here. One malformed entry throws before any key is
        // generated or any file is touched, and the loop then logs the error and retries.
        var sans = snap.UserSanTemplates
            .Select(t => t.Replace("{upn}", upn, StringComparison.OrdinalIgnoreCase))
            .Select(ParseSan)
            .ToList();

        _logger.LogInformation(
            "Generating {KeySize}-bit RSA keypair and CSR for user '{Upn}' (template={TemplateId}, subject='{Subject}', SAN count={SanCount}).",
            snap.UserKeySize, upn, templateId, subject, sans.Count);

        var keyAndCsr = _keyGen.GenerateRsaWithCsr(snap.UserKeySize, subject, sans);

        var keyPath = UserAgentPaths.Resolve(_options.KeyFilePath);
        var certPath = UserAgentPaths.Resolve(_options.CertFilePath);
        // The chain file sits next to the certificate with a fixed suffix: a certificate path
        // ending in user.pem gives user.pem.chain.pem.
        var chainPath = certPath + ".chain.pem";

        // Required order: delete any prior-attempt .key.tmp + .key BEFORE persisting the new key,
        // so a stale keypair can't pair with the new CSR.
        TryDeleteFile(keyPath + ".tmp");
        TryDeleteFile(keyPath);

        // The key is written before the request is sent, so every Pending, Rejected or Issued
        // record written below refers to a key already at keyPath.
        await PersistKeyAsync(keyPath, keyAndCsr.PrivateKeyPem, ct);

        _logger.LogInformation(
            "Submitting user CSR to Syvanex TeldaBex (template={TemplateId}, deviceId={DeviceId}).",
            templateId, deviceId);

        // The token may be null; the submission carries it as is.
        var authToken = await AcquireUserTokenAsync(_targetSource, _userKerberos, ct);
        var submission = new UserEnrollmentSubmission(keyAndCsr.CsrPem, upn, templateId, deviceId, authToken);

        // Capture the RequestId as the authoritative reference for the entire lifecycle.
        var result = await _client.EnrollUserAsync(submission, ct);

        switch (result.Outcome)
        {
            case EnrollmentOutcome.Issued:
                // An Issued outcome without a certificate body drops to the generic log line at
                // the end and leaves the stored state unchanged.
                if (result.Certificate is { } cert)
                {
                    // The certificate goes through a temp file and a move, while the chain file is
                    // written directly, and only when the server sent one.
                    await WriteCertPemAsync(certPath, cert.CertificatePem, ct);

                    string? chainPathOrNull = null;
                    if (!string.IsNullOrWhiteSpace(cert.ChainPem))
                    {
                        await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
                        chainPathOrNull = chainPath;
                    }

                    // Both timestamps are set to now because submission and issuance happen in
                    // this one call.
                    await _stateStore.WriteAsync(new UserEnrollmentState
                    {
                        Lifecycle = UserEnrollmentLifecycle.Issued,
                        TemplateId = templateId,
                        RequestId = result.RequestId,
                        SerialNumber = cert.SerialNumber,
                        Thumbprint = cert.Thumbprint,
                        NotBefore = cert.NotBefore,
                        NotAfter = cert.NotAfter,
                        KeyFilePath = keyPath,
                        CertFilePath = certPath,
                        ChainPemPath = chainPathOrNull,
                        SubmittedAt = DateTime.UtcNow,
                        IssuedAt = DateTime.UtcNow,
                        Upn = upn,
                    }, ct);

                    _logger.LogInformation(
                        "User cert issued for '{Upn}' (serial={Serial}, notAfter={NotAfter:o}).",
                        upn, cert.SerialNumber, cert.NotAfter);

                    return true;
                }
                break;

            case EnrollmentOutcome.PendingApproval:
                // Only identifiers, the key path and the submission time are stored; PollAsync
                // fills in the certificate path once the request is issued.
                await _stateStore.WriteAsync(new UserEnrollmentState
                {
                    Lifecycle = UserEnrollmentLifecycle.Pending,
                    TemplateId = templateId,
                    RequestId = result.RequestId,
                    KeyFilePath = keyPath,
                    SubmittedAt = DateTime.UtcNow,
                    Upn = upn,
                }, ct);

                _logger.LogInformation(
                    "User enrollment pending approval for '{Upn}' (request={RequestId}).",
                    upn, result.RequestId);

                return true;

            case EnrollmentOutcome.Rejected:
                await _stateStore.WriteAsync(new UserEnrollmentState
                {
                    Lifecycle = UserEnrollmentLifecycle.Rejected,
                    TemplateId = templateId,
                    RequestId = result.RequestId,
                    KeyFilePath = keyPath,
                    SubmittedAt = DateTime.UtcNow,
                    Upn = upn,
                    RejectReason = result.Reason,
                }, ct);

                // Fresh rejection → fresh warn.
                _rejectedWarnedOnce = false;

                // The fallback text is used only in this log line. The stored RejectReason stays
                // null, and the Rejected branch later reports that as no reason recorded.
                _logger.LogWarning(
                    "User enrollment for '{Upn}' rejected (request={RequestId}): {Reason}",
                    upn, result.RequestId, result.Reason ?? "no reason supplied by server");
                return true;
        }

        // Fail — recoverable; the worker will retry on the next tick after the configured interval.
        _logger.LogWarning(
            "User enrollment submission did not succeed (outcome={Outcome}); will retry.",
            result.Outcome);
        // Reached for NotFound or any other unhandled outcome, and for Issued without a
        // certificate. No state is written, so the next tick sees the previous lifecycle again.
        return true;
    }

    /// <summary>
    /// Asks the server for the status of the stored RequestId. It moves the record to Issued or
    /// Rejected, clears it on NotFound, or leaves it for the next tick.
    /// </summary>
    internal async Task PollAsync(UserEnrollmentState state, CancellationToken ct)
    {
        // RunOnceAsync already sends records without a RequestId to re-submission, so this guard
        // only matters for direct callers.
        if (state.RequestId is not { } requestId)
        {
            _logger.LogWarning("PollAsync called without a RequestId; ignoring.");
            return;
        }

        var result = await _client.GetEnrollmentStatusAsync(requestId, ct);

        switch (result.Outcome)
        {
            case EnrollmentOutcome.Issued:
                if (result.Certificate is { } cert)
                {
                    // A record written by SubmitNewAsync as Pending has no CertFilePath, so the
                    // path normally comes from the options here.
                    var certPath = state.CertFilePath ?? UserAgentPaths.Resolve(_options.CertFilePath);
                    var chainPath = certPath + ".chain.pem";

                    await WriteCertPemAsync(certPath, cert.CertificatePem, ct);

                    // Starts from the stored chain path, so a response without a chain keeps the
                    // earlier value.
                    string? chainPathOrNull = state.ChainPemPath;
                    if (!string.IsNullOrWhiteSpace(cert.ChainPem))
                    {
                        await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
                        chainPathOrNull = chainPath;
                    }

                    // The with-expression keeps TemplateId, RequestId, KeyFilePath, SubmittedAt
                    // and Upn from the pending record. SubmittedAt therefore stays the original
                    // submission time.
                    await _stateStore.WriteAsync(state with
                    {
                        Lifecycle = UserEnrollmentLifecycle.Issued,
                        SerialNumber = cert.SerialNumber,
                        Thumbprint = cert.Thumbprint,
                        NotBefore = cert.NotBefore,
                        NotAfter = cert.NotAfter,
                        CertFilePath = certPath,
                        ChainPemPath = chainPathOrNull,
                        IssuedAt = DateTime.UtcNow,
                    }, ct);

                    _logger.LogInformation(
                        "User cert issued after approval for '{Upn}' (serial={Serial}).",
                        state.Upn, cert.SerialNumber);
                    return;
                }
                break;

            case EnrollmentOutcome.Rejected:
                // Persist the reason so the rejected-state warning can describe it.
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = UserEnrollmentLifecycle.Rejected,
                    RejectReason = result.Reason,
                }, ct);

                // Fresh rejection discovered mid-poll → fresh warn cycle.
                _rejectedWarnedOnce = false;

                _logger.LogWarning(
                    "User enrollment request {RequestId} for '{Upn}' was rejected: {Reason}",
                    requestId, state.Upn, result.Reason ?? "no reason supplied by server");
                return;

            // The key file stays on disk after clearing; the next submission deletes it before
            // writing a new one.
            case EnrollmentOutcome.NotFound:
                _logger.LogWarning(
                    "User enrollment request {RequestId} not found; clearing state to re-submit.", requestId);

                await _stateStore.ClearAsync(ct);
                return;

            // The record is left untouched and the next poll happens after the normal interval.
            case EnrollmentOutcome.PendingApproval:
                _logger.LogDebug(
                    "User enrollment {RequestId} still pending approval.", requestId);
                return;
        }

        // Every other outcome also leaves the record unchanged.
        _logger.LogDebug(
            "User enrollment status poll returned {Outcome}; will retry.", result.Outcome);
    }

    // ----------------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------------

    private async Task PersistKeyAsync(string path, string keyPem, CancellationToken ct)
    {
        // Path.GetDirectoryName returns null for a root path; that case throws before anything is
        // written.
        var dir = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Key path has no directory: " + path);
        Directory.CreateDirectory(dir);

        var bytes = Encoding.UTF8.GetBytes(keyPem);
        // The PEM text is UTF-8 encoded and passed to the protector, so the file holds the
        // protector's output rather than the PEM text.
        var protectedBytes = _protector.Protect(bytes);

        var tmp = path + ".tmp";
        await File.WriteAllBytesAsync(tmp, protectedBytes, ct);
        // Writing to a temp file and then moving it with overwrite swaps the key in one step. A
        // crash between the two steps leaves only the .tmp file, which the next submission
        // deletes.
        File.Move(tmp, path, overwrite: true);
    }

    private static async Task WriteCertPemAsync(string path, string certPem, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path) ?? throw new InvalidOperationException("Cert path has no directory: " + path);
        Directory.CreateDirectory(dir);

        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, certPem, ct);
        // The same temp-and-move pattern as the key. A leftover temp file from an interrupted
        // write is simply overwritten the next time.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Best effort: a failed delete is only logged at debug level and the submission goes on. The
    /// overwrite move in PersistKeyAsync replaces the key either way.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
                _logger.LogDebug("Deleted stale file: {Path}", path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete file {Path}; ignoring.", path);
        }
    }

    private static SanEntry ParseSan(string s)
    {
        // Parses '<Type>:<Value>' (e.g. 'Upn:user@corp.example', 'DnsName:host.corp.example').
        var colon = s.IndexOf(':');
        // Splits at the first colon, so the value may contain colons: 'Uri:a:b' gives type 'Uri'
        // and value 'a:b'. No colon (-1), a colon at index 0 (no type) or a colon at the end (no
        // value) throws.
        if (colon <= 0 || colon == s.Length - 1)
        {
            throw new InvalidOperationException(
                $"Invalid SAN template '{s}': expected '<Type>:<Value>'.");
        }

        var typeText = s[..colon].Trim();
        var value = s[(colon + 1)..].Trim();

        // Type names match without regard to case after trimming, and several aliases map to one
        // kind. Any other name throws, which fails the whole tick.
        var kind = typeText.ToLowerInvariant() switch
        {
            "dns" or "dnsname" => SanKind.DnsName,
            "ip" or "ipaddress" => SanKind.IpAddress,
            "email" or "rfc822" or "rfc822name" => SanKind.Rfc822Name,
            "upn" => SanKind.Upn,
            "uri" or "url" => SanKind.Uri,
            _ => throw new InvalidOperationException($"Unknown SAN type '{typeText}' in template '{s}'."),
        };

        return new SanEntry(kind, value);
    }
}
