/*
 * Keeps a user's client certificate renewed by running a periodic tick that reads the stored
 * enrollment state and branches on its lifecycle. When an Issued state's NotAfter falls inside the
 * threshold window, a fresh RSA key is sealed to a ".new" file beside the active key. A CSR with a
 * Kerberos-derived token then goes to the server, and the outcome either promotes the new key and
 * certificate at once, records Renewing with a request id, or records Rejected. Renewing states
 * are polled on later ticks until the request is issued, rejected or unknown to the server. The
 * state store is the only record carried between ticks, and the ".new" key must stay on disk from
 * submission until promotion.
 */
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
/// Background polling worker responsible for renewing the user's client certificate ahead of
/// its <c>NotAfter</c>.
/// <list type="bullet">
///   <item>The user UPN is read from <see cref="IUpnProvider"/> for every renewal submission.</item>
///   <item>Renewal threshold and interval are read from <see cref="IUserAgentSettingsProvider"/> on
///     every tick.</item>
///   <item>The renewal flow: new keypair under <c>.new</c>, submit the CSR, then promote/replace on
///     <see cref="EnrollmentOutcome.Issued"/>;
///     <see cref="EnrollmentOutcome.PendingApproval"/> transitions to
///     <see cref="UserEnrollmentLifecycle.Renewing"/> for later polling; submission failure discards
///     <c>.new</c>.</item>
/// </list>
/// </summary>
public sealed class UserRenewalWorker : BackgroundService
{
    private readonly IUserAgentClient _client;
    private readonly IUserEnrollmentStateStore _stateStore;
    private readonly IKeyGenerator _keyGen;
    private readonly IKeyProtector _protector;
    private readonly IUpnProvider _upnProvider;
    private readonly IDeviceIdLookup _deviceIdLookup;
    /// <summary>
    /// Read through Current at each use, so thresholds, intervals and templates follow policy
    /// changes between ticks.
    /// </summary>
    private readonly IUserAgentSettingsProvider _settings;
    private readonly INegotiateTargetSource _targetSource;
    private readonly IUserKerberos _userKerberos;
    /// <summary>
    /// Captured once at construction from the options value, so unlike _settings these values do
    /// not change while the worker runs.
    /// </summary>
    private readonly UserEnrollmentOptions _enrollOptions;
    private readonly UserRenewalOptions _renewalOptions;
    private readonly ILogger<UserRenewalWorker> _logger;

    public UserRenewalWorker(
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
        ILogger<UserRenewalWorker> logger)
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
        _enrollOptions = options.Value.Enrollment;
        _renewalOptions = options.Value.Renewal;
        _logger = logger;
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // When renewal is disabled, the method returns immediately and the hosted service
        // completes without ever ticking.
        if (!_renewalOptions.Enabled)
        {
            _logger.LogInformation("UserRenewalWorker disabled via configuration; exiting.");
            return;
        }

        // A negative InitialDelaySeconds clamps to zero, e.g. -30 gives no delay, and zero skips
        // the Task.Delay entirely.
        var initialDelay = TimeSpan.FromSeconds(Math.Max(0, _renewalOptions.InitialDelaySeconds));
        _logger.LogInformation(
            "UserRenewalWorker starting: initialDelay={InitialDelay}s, archiveOld={ArchiveOld}.",
            initialDelay.TotalSeconds,
            _renewalOptions.ArchiveOldFiles);

        try
        {
            if (initialDelay > TimeSpan.Zero)
            {
                await Task.Delay(initialDelay, ct);
            }

            // Each pass computes its interval before the tick so the error log can report the
            // wait. A RenewalCheckIntervalSeconds below 60, e.g. 10, still yields a 60-second
            // wait.
            while (!ct.IsCancellationRequested)
            {
                // Re-read interval each iteration so policy changes take effect on the next tick
                // without restarting the service.
                var interval = TimeSpan.FromSeconds(Math.Max(60, _settings.Current.RenewalCheckIntervalSeconds));

                // Cancellation during a tick ends the worker. Any other exception is logged and
                // swallowed, so one failed tick, e.g. a network error, does not stop later ticks.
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
                    _logger.LogError(ex, "User renewal tick failed; will retry in {Interval}s.", interval.TotalSeconds);
                }

                // Cancellation while waiting breaks the loop rather than throwing, so the finally
                // block logs shutdown and ExecuteAsync completes normally.
                try
                {
                    await Task.Delay(interval, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
        finally
        {
            _logger.LogInformation("UserRenewalWorker stopping.");
        }
    }

    /// <summary>
    /// Performs one tick: it reads the state, then dispatches on Lifecycle. Only Issued and
    /// Renewing are acted on; a missing state or any other lifecycle leaves disk untouched.
    /// </summary>
    internal async Task RunOnceAsync(CancellationToken ct)
    {
        var state = await _stateStore.ReadAsync(ct);
        if (state is null)
        {
            _logger.LogDebug("No user enrollment state on disk; nothing to renew.");
            return;
        }

        switch (state.Lifecycle)
        {
            case UserEnrollmentLifecycle.Issued:
                await EvaluateIssuedAsync(state, ct);
                break;

            case UserEnrollmentLifecycle.Renewing:
                // A Renewing state without a request id cannot be polled. The .new key is removed
                // and the state reverts to Issued, so the next tick re-evaluates the window and
                // may submit again.
                if (state.RequestId is null)
                {
                    _logger.LogWarning(
                        "Renewing state has no RequestId; rolling back to Issued for re-evaluation next tick.");
                    var keyPath = state.KeyFilePath ?? UserAgentPaths.Resolve(_enrollOptions.KeyFilePath);
                    TryDeleteFile(keyPath + ".new");
                    await _stateStore.WriteAsync(
                        state with { Lifecycle = UserEnrollmentLifecycle.Issued, RenewalAttemptedAt = null, RequestId = null },
                        ct);
                    break;
                }
                await PollRenewalAsync(state, ct);
                break;

            default:
                _logger.LogDebug("Lifecycle={Lifecycle} is not UserRenewalWorker's responsibility; skipping.", state.Lifecycle);
                break;
        }
    }

    /// <summary>
    /// Renewal starts once the current time reaches NotAfter minus the threshold. Example: with
    /// NotAfter 30 days away and UserRenewalThresholdDays 14, renewAt is 16 days from now, so this
    /// returns until then. A negative threshold clamps to zero, so renewal waits until NotAfter
    /// itself.
    /// </summary>
    internal async Task EvaluateIssuedAsync(UserEnrollmentState state, CancellationToken ct)
    {
        // Without NotAfter the state stays Issued and is skipped on every tick.
        if (state.NotAfter is null)
        {
            _logger.LogWarning("Issued state has no NotAfter; cannot evaluate renewal window. Skipping.");
            return;
        }

        var threshold = TimeSpan.FromDays(Math.Max(0, _settings.Current.UserRenewalThresholdDays));
        var renewAt = state.NotAfter.Value - threshold;
        if (DateTime.UtcNow < renewAt)
        {
            _logger.LogDebug(
                "User cert {Serial} NotAfter={NotAfter:o} not yet in renewal window (renew at {RenewAt:o}).",
                state.SerialNumber, state.NotAfter, renewAt);
            return;
        }

        _logger.LogInformation(
            "User cert {Serial} entering renewal window (NotAfter={NotAfter:o}, thresholdDays={ThresholdDays}); submitting renewal CSR.",
            state.SerialNumber, state.NotAfter, _settings.Current.UserRenewalThresholdDays);

        await SubmitRenewalAsync(state, ct);
    }

    /// <summary>
    /// Reads one settings snapshot so that the subject, SANs, key size and fallback template all
    /// come from the same policy values.
    /// </summary>
    internal async Task SubmitRenewalAsync(UserEnrollmentState state, CancellationToken ct)
    {
        var snap = _settings.Current;
        var upn = _upnProvider.GetUpn();
        var deviceId = await _deviceIdLookup.GetDeviceIdAsync(ct);

        // An empty TemplateId in state falls back to the policy's UserTemplateId. If that is also
        // null, the method returns before any key is generated or written.
        Guid? templateId = state.TemplateId == Guid.Empty ? snap.UserTemplateId : state.TemplateId;
        if (templateId is null)
        {
            _logger.LogWarning(
                "Cannot renew user cert {Serial}: no template id available. Will retry next tick.",
                state.SerialNumber);
            return;
        }

        // The {upn} placeholder is replaced case-insensitively, so {UPN} also matches. Each SAN
        // template is expanded the same way before parsing, and a malformed one throws out of the
        // tick before a key is generated.
        var subject = snap.UserSubjectTemplate.Replace("{upn}", upn, StringComparison.OrdinalIgnoreCase);
        var sans = snap.UserSanTemplates
            .Select(t => t.Replace("{upn}", upn, StringComparison.OrdinalIgnoreCase))
            .Select(ParseSan)
            .ToList();

        _logger.LogInformation(
            "Generating fresh {KeySize}-bit RSA keypair for user '{Upn}' renewal (subject='{Subject}').",
            snap.UserKeySize,
            upn,
            subject);

        var keyAndCsr = _keyGen.GenerateRsaWithCsr(snap.UserKeySize, subject, sans);

        // Paths recorded in state take precedence over configured ones, so a key placed by an
        // earlier promotion is replaced where it is. The new key sits beside the active one with a
        // .new suffix.
        var activeKeyPath = state.KeyFilePath ?? UserAgentPaths.Resolve(_enrollOptions.KeyFilePath);
        var activeCertPath = state.CertFilePath ?? UserAgentPaths.Resolve(_enrollOptions.CertFilePath);
        var newKeyPath = activeKeyPath + ".new";

        // The new key is sealed and written before the request is sent, so a certificate issued
        // now or approved on a later poll can be paired with it during promotion.
        await PersistKeyAsync(newKeyPath, keyAndCsr.PrivateKeyPem, ct);

        // If token acquisition throws, the .new file remains and the state stays Issued; the next
        // tick overwrites that file with a fresh key.
        var authToken = await UserEnrollmentWorker.AcquireUserTokenAsync(_targetSource, _userKerberos, ct);

        var submission = new UserEnrollmentSubmission(
            keyAndCsr.CsrPem,
            upn,
            templateId.Value,
            deviceId,
            authToken);

        var result = await _client.EnrollUserAsync(submission, ct);

        switch (result.Outcome)
        {
            // Issued only counts when a certificate is attached. An Issued outcome without one
            // falls to default and is handled like a failed submission.
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
                await PromoteRenewalAsync(state, activeKeyPath, activeCertPath, newKeyPath, cert, ct);
                _logger.LogInformation(
                    "User cert renewal auto-issued (oldSerial={OldSerial}, newSerial={NewSerial}, notAfter={NotAfter:o}).",
                    state.SerialNumber,
                    cert.SerialNumber,
                    cert.NotAfter);
                break;

            // Pending keeps both the .new key and the old certificate in use. The request id lets
            // RunOnceAsync route later ticks to PollRenewalAsync.
            case EnrollmentOutcome.PendingApproval:
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = UserEnrollmentLifecycle.Renewing,
                    RequestId = result.RequestId,
                    RenewalAttemptedAt = DateTime.UtcNow,
                }, ct);
                _logger.LogInformation(
                    "User cert renewal pending approval (request={RequestId}); existing cert remains in use.",
                    result.RequestId);
                break;

            // Rejected ends renewal for this worker: RunOnceAsync skips that lifecycle, so no
            // further attempt is made until the state changes.
            case EnrollmentOutcome.Rejected:
                TryDeleteFile(newKeyPath);
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = UserEnrollmentLifecycle.Rejected,
                    RequestId = result.RequestId,
                    RenewalAttemptedAt = DateTime.UtcNow,
                }, ct);
                _logger.LogWarning(
                    "User cert renewal rejected (request={RequestId}). Existing cert (serial={Serial}) preserved; operator must clear state to retry.",
                    result.RequestId,
                    state.SerialNumber);
                break;

            // Any other outcome leaves the state Issued, so the next tick submits again with a new
            // key if the window is still open.
            default:
                TryDeleteFile(newKeyPath);
                _logger.LogWarning(
                    "User cert renewal submission did not succeed (outcome={Outcome}); leaving Issued and discarding .new key.",
                    result.Outcome);
                break;
        }
    }

    /// <summary>
    /// Checks the stored request and derives the active and .new paths the same way
    /// SubmitRenewalAsync does, so an approval is promoted with the key generated at submission
    /// time.
    /// </summary>
    internal async Task PollRenewalAsync(UserEnrollmentState state, CancellationToken ct)
    {
        if (state.RequestId is not { } requestId)
        {
            _logger.LogWarning("PollRenewalAsync called without RequestId; ignoring.");
            return;
        }

        var activeKeyPath = state.KeyFilePath ?? UserAgentPaths.Resolve(_enrollOptions.KeyFilePath);
        var activeCertPath = state.CertFilePath ?? UserAgentPaths.Resolve(_enrollOptions.CertFilePath);
        var newKeyPath = activeKeyPath + ".new";

        var result = await _client.GetEnrollmentStatusAsync(requestId, ct);

        switch (result.Outcome)
        {
            case EnrollmentOutcome.Issued when result.Certificate is { } cert:
                await PromoteRenewalAsync(state, activeKeyPath, activeCertPath, newKeyPath, cert, ct);
                _logger.LogInformation(
                    "User cert renewal request {RequestId} approved (newSerial={Serial}, notAfter={NotAfter:o}).",
                    requestId,
                    cert.SerialNumber,
                    cert.NotAfter);
                break;

            // Rejection keeps RequestId and RenewalAttemptedAt from the Renewing state and changes
            // only Lifecycle.
            case EnrollmentOutcome.Rejected:
                TryDeleteFile(newKeyPath);
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = UserEnrollmentLifecycle.Rejected,
                }, ct);
                _logger.LogWarning(
                    "User cert renewal request {RequestId} was rejected. Existing cert (serial={Serial}) preserved.",
                    requestId,
                    state.SerialNumber);
                break;

            // NotFound clears the request and reverts to Issued, so the next tick re-evaluates the
            // window and generates a fresh key instead of reusing the discarded one.
            case EnrollmentOutcome.NotFound:
                TryDeleteFile(newKeyPath);
                await _stateStore.WriteAsync(state with
                {
                    Lifecycle = UserEnrollmentLifecycle.Issued,
                    RequestId = null,
                    RenewalAttemptedAt = null,
                }, ct);
                _logger.LogWarning(
                    "User cert renewal request {RequestId} not found on server; rolling back to Issued. Next tick will re-submit.",
                    requestId);
                break;

            // While still pending, the state and the .new key are left unchanged, and the same
            // request is polled again on the next tick.
            case EnrollmentOutcome.PendingApproval:
                _logger.LogDebug(
                    "User cert renewal request {RequestId} still pending approval.",
                    requestId);
                break;
        }
    }

    /// <summary>
    /// Swaps in the renewed material in a fixed order. Old files are archived or deleted, the .new
    /// key is moved onto the active key path, and the certificate and optional chain are written.
    /// Only then is the state rewritten to Issued with the new serial, validity and paths.
    /// </summary>
    private async Task PromoteRenewalAsync(
        UserEnrollmentState state,
        string activeKeyPath,
        string activeCertPath,
        string newKeyPath,
        IssuedCertificateInfo cert,
        CancellationToken ct)
    {
        // With archiving, the key and certificate become .old copies, each overwriting any earlier
        // .old file, so only one previous generation is kept. The key is moved only when a .new
        // key is there to replace it.
        var newKeyPresent = File.Exists(newKeyPath);
        if (_renewalOptions.ArchiveOldFiles)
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
                TryDeleteFile(activeKeyPath);
            }
            TryDeleteFile(activeCertPath);
        }

        if (File.Exists(newKeyPath))
        {
            File.Move(newKeyPath, activeKeyPath, overwrite: true);
        }
        else
        {
            _logger.LogError(
                ".new key file missing at {Path} during user cert renewal promotion; new cert will be written and the active key is left in place.",
                newKeyPath);
        }

        await WriteCertPemAsync(activeCertPath, cert.CertificatePem, ct);

        // The chain goes beside the certificate, e.g. user.pem gives user.pem.chain.pem. It is
        // written only when the response carries a non-blank chain; otherwise the state keeps its
        // earlier ChainPemPath.
        var chainPath = activeCertPath + ".chain.pem";
        if (!string.IsNullOrWhiteSpace(cert.ChainPem))
        {
            await File.WriteAllTextAsync(chainPath, cert.ChainPem, ct);
        }

        // Clearing RequestId and RenewalAttemptedAt returns the state to the plain Issued form
        // that EvaluateIssuedAsync expects. The new NotAfter moves the next renewal window
        // forward.
        await _stateStore.WriteAsync(state with
        {
            Lifecycle = UserEnrollmentLifecycle.Issued,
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
        }, ct);
    }

    /// <summary>
    /// Encrypts the PEM through the protector and writes it to a .tmp sibling first, then moves it
    /// onto the target, so the target is replaced only after the whole blob is written. A path
    /// without a directory part throws before anything is written.
    /// </summary>
    private async Task PersistKeyAsync(string path, string keyPem, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"Key path has no directory: {path}");
        Directory.CreateDirectory(dir);

        var plaintext = System.Text.Encoding.UTF8.GetBytes(keyPem);
        var sealedBlob = _protector.Protect(plaintext);
        var tmpPath = path + ".tmp";
        await File.WriteAllBytesAsync(tmpPath, sealedBlob, ct);
        File.Move(tmpPath, path, overwrite: true);
    }

    /// <summary>
    /// Uses the same write-then-move pattern as PersistKeyAsync, but stores the certificate PEM as
    /// plain text.
    /// </summary>
    private static async Task WriteCertPemAsync(string path, string certPem, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException($"Cert path has no directory: {path}");
        Directory.CreateDirectory(dir);

        var tmpPath = path + ".tmp";
        await File.WriteAllTextAsync(tmpPath, certPem, ct);
        File.Move(tmpPath, path, overwrite: true);
    }

    /// <summary>
    /// Deletion is best-effort: failures are logged at debug level and never propagate, so cleanup
    /// cannot fail a tick.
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

    private static void ArchiveIfExists(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        File.Move(path, path + ".old", overwrite: true);
    }

    /// <summary>
    /// Splits on the first colon only, so "upn:a:b" yields type "upn" and value "a:b". A colon at
    /// the start or the end, e.g. ":a" or "dns:", throws; a value made only of spaces passes this
    /// check but trims to empty.
    /// </summary>
    private static SanEntry ParseSan(string s)
    {
        var colon = s.IndexOf(':');
        if (colon <= 0 || colon == s.Length - 1)
        {
            throw new InvalidOperationException($"Invalid SAN template '{s}': expected '<Type>:<Value>'.");
        }

        var typeStr = s[..colon].Trim();
        var value = s[(colon + 1)..].Trim();

        // Type names match case-insensitively, with several aliases each. An unknown type throws,
        // which aborts the whole submission before the key is generated.
        var kind = typeStr.ToLowerInvariant() switch
        {
            "dns" or "dnsname" => SanKind.DnsName,
            "ip" or "ipaddress" => SanKind.IpAddress,
            "email" or "rfc822" or "rfc822name" => SanKind.Rfc822Name,
            "upn" => SanKind.Upn,
            "uri" or "url" => SanKind.Uri,
            _ => throw new InvalidOperationException($"Unknown SAN type '{typeStr}' in template '{s}'."),
        };

        return new SanEntry(kind, value);
    }
}
