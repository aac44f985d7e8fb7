/*
 * Checks the agent's mTLS client certificate about once an hour and renews it when it is near
 * expiry, when the machine's name no longer matches the certificate's common name, or when a rekey
 * has been signalled. ExecuteAsync runs the loop: it takes the rekey signal before each tick and
 * only peeks at it while waiting, so a request cuts the wait short. TickAsync reads the
 * certificate from disk and passes its common name and remaining lifetime to the pure IsRenamed
 * and ShouldRenew checks. When renewal is due, it generates a new key and CSR, sends the CSR to
 * the server, writes the issued certificate and the protected key back to the same paths, and
 * publishes the new certificate to the provider.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Crypto;
using Syvanex.TeldaBex.Agent.Core.Hardware;
using Syvanex.TeldaBex.Agent.Core.Http;
using Syvanex.TeldaBex.Agent.Core.Platform;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Agent.Core.Workers;

/// <summary>
/// Renews the agent's mTLS cert some days before it expires, rotating its key
/// in the process.
///
/// <para><b>Decision logic.</b> The worker renews when EITHER:</para>
/// <list type="bullet">
///   <item>at most <see cref="DefaultRenewalThresholdDays"/> (30) days
///         remain on the cert's NotAfter (the ordinary expiry rule), OR</item>
///   <item>the machine has been renamed since enrollment (<see cref="IsRenamed"/>)
///         — the cert's subject still names the OLD hostname; or</item>
///   <item>a rekey rollover has been requested (<see cref="MtlsRekeySignal"/>).</item>
/// </list>
///
/// <para>On every successful renewal the re-materialised cert is published to
/// <see cref="MtlsCertificateProvider"/>.</para>
///
/// <para>If the renewal call fails, the worker leaves the old cert untouched
/// and retries on the next tick.</para>
/// </summary>
public sealed class MtlsRenewalWorker : BackgroundService
{
    /// <summary>
    /// The threshold is inclusive, because ShouldRenew compares with &lt;=. A certificate with
    /// exactly 30.0 days left is renewed.
    /// </summary>
    private const int DefaultRenewalThresholdDays = 30;

    private readonly ITeldaBexClient _client;
    private readonly IKeyGenerator _keyGen;
    private readonly IKeyProtector _protector;
    private readonly MtlsCertificateProvider _certProvider;
    private readonly IClientCertificateFactory _certFactory;
    private readonly MtlsRekeySignal _rekeySignal;
    private readonly IHardwareInfoProvider _hardware;
    private readonly ServerOptions _serverOptions;
    private readonly EnrollmentOptions _enrollOptions;
    private readonly ILogger<MtlsRenewalWorker> _logger;

    public MtlsRenewalWorker(
        ITeldaBexClient client,
        IKeyGenerator keyGen,
        IKeyProtector protector,
        MtlsCertificateProvider certProvider,
        IClientCertificateFactory certFactory,
        MtlsRekeySignal rekeySignal,
        IHardwareInfoProvider hardware,
        IOptions<AgentOptions> options,
        ILogger<MtlsRenewalWorker> logger)
    {
        _client = client;
        _keyGen = keyGen;
        _protector = protector;
        _certProvider = certProvider;
        _certFactory = certFactory;
        _rekeySignal = rekeySignal;
        _hardware = hardware;
        // Only the Server section (the file paths) and the Enrollment section (the key size) of
        // the options are kept after construction.
        _serverOptions = options.Value.Server;
        _enrollOptions = options.Value.Enrollment;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Give the agent a moment to enroll before checking.
        await Task.Delay(TimeSpan.FromSeconds(20), ct).ConfigureAwait(false);

        // Check once an hour, but cut the wait short as soon as a rekey is requested.
        while (!ct.IsCancellationRequested)
        {
            // The flag is taken before the tick so that TickAsync can renew regardless of expiry.
            // The wait loop below only uses Peek, so a request it sees is taken here on the next
            // pass.
            var forced = _rekeySignal.ConsumeIfRequested();
            try
            {
                await TickAsync(forced, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of ct ends the loop. The when filter sends any other
                // OperationCanceledException to the general handler below, which logs it and
                // carries on.
                break;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop continues, so one bad tick does not
                // stop the worker.
                _logger.LogWarning(ex, "MtlsRenewalWorker tick threw unexpectedly; will retry on next tick.");
            }

            // Wait up to 60 minutes, re-checking once a minute for a pending rekey rollover.
            for (var i = 0; i < 60 && !ct.IsCancellationRequested; i++)
            {
                // Breaking here skips the rest of the hour. For example, a rekey requested 5
                // minutes into the wait is seen at the next one-minute check, and the next tick
                // starts then.
                if (_rekeySignal.Peek()) break;
                // Cancellation during the delay returns at once instead of finishing the hour.
                try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    // ---- decision seams (internal + pure so they're unit-testable) ----

    /// <summary>
    /// A machine rename invalidates the mTLS cert: its subject still names the
    /// OLD hostname, so a rename has to trigger a re-key under the NEW name.
    /// The comparison is case-insensitive.
    /// </summary>
    internal static bool IsRenamed(string certCn, string currentFqdn)
        => !string.IsNullOrWhiteSpace(certCn) && !string.IsNullOrWhiteSpace(currentFqdn)
           && !string.Equals(certCn, currentFqdn, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The renewal decision: a server-requested rollover, a renamed machine, or a
    /// cert within <see cref="DefaultRenewalThresholdDays"/> of expiry.
    /// </summary>
    internal static bool ShouldRenew(bool serverForcedRekey, bool renamed, double daysRemaining)
        => serverForcedRekey || renamed || daysRemaining <= DefaultRenewalThresholdDays;

    /// <summary>
    /// Returns without changing anything if the cert file is absent, no renewal is due, or the
    /// server call returns null. Only a successful call writes the cert and key files and swaps the
    /// live certificate.
    /// </summary>
    private async Task TickAsync(bool force, CancellationToken ct)
    {
        // The paths are resolved on every tick, and the renewed files overwrite these same paths,
        // so the next tick reads the new certificate.
        var certPath = WorkerArtifacts.ResolvePath(_serverOptions.MtlsCertPath);
        var keyPath = WorkerArtifacts.ResolvePath(_serverOptions.MtlsKeyPath);

        // Until a certificate has been written there is nothing to renew, and this check repeats
        // every tick.
        if (!File.Exists(certPath))
        {
            _logger.LogDebug("mTLS cert not yet on disk; skipping renewal check.");
            return;
        }

        var certPem = await File.ReadAllTextAsync(certPath, ct);

        // X509Certificate2.CreateFromPem takes the cert (no key). Read NotAfter without prompting the CSP.
        using var cert = X509Certificate2.CreateFromPem(certPem);

        // Parse the cert's subject CN, then detect a machine rename by comparing
        // it to the current (auto-detected) FQDN. Without a detected FQDN the
        // cert's own CN is used, so no rename is seen.
        //
        // Subject e.g. "CN=host01" or "CN=host.example.com" (X500DistinguishedName.Format(false)).
        var certCn = cert.Subject.Split(',', StringSplitOptions.TrimEntries)
            .FirstOrDefault(p => p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            ?["CN=".Length..];
        // For example, a CN of host01 and a detected FQDN of host01.example.com count as a rename,
        // because the strings differ even though only the domain was added. With no detected FQDN
        // the value falls back to the CN, or to the whole subject if there is no CN. IsRenamed
        // then returns false, because the strings match or certCn is null.
        var currentFqdn = string.IsNullOrWhiteSpace(_hardware.Fqdn)
            ? certCn ?? cert.Subject
            : _hardware.Fqdn;
        var renamed = IsRenamed(certCn, currentFqdn);

        // NotAfter is in local time, so it is converted to UTC before subtracting. For example,
        // 45.5 days left means no renewal unless forced or renamed, while 29.9 days renews. An
        // expired certificate gives a negative value and also renews.
        var daysRemaining = (cert.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays;
        if (!ShouldRenew(force, renamed, daysRemaining))
        {
            _logger.LogDebug(
                "mTLS cert has {Days:F0} days remaining and the machine name is unchanged; no renewal needed.",
                daysRemaining);
            return;
        }

        // When several reasons apply, only the first in the order rename, forced, expiry is
        // logged. The choice of message does not change what happens next.
        if (renamed)
            _logger.LogInformation(
                "Machine appears renamed ('{Old}' -> '{New}'); re-keying the mTLS identity under the new name so its authenticated identity matches the directory.",
                certCn, currentFqdn);
        else if (force)
            _logger.LogInformation("Rekey rollover requested by server; renewing mTLS cert now ({Days:F0} days remaining).", daysRemaining);
        else
            _logger.LogInformation(
                "mTLS cert expires in {Days:F0} days (threshold={Threshold}); initiating renewal.",
                daysRemaining, DefaultRenewalThresholdDays);

        // Re-key: generate a fresh keypair + CSR carrying the CURRENT FQDN as both
        // the subject CN and DNS SAN, so the new cert names the agent under its
        // current machine name.
        var subject = "CN=" + currentFqdn;
        // currentFqdn equals the old CN when no FQDN was detected, so an expiry-driven renewal
        // then keeps the old name.
        var sans = new List<SanEntry> { new(SanKind.DnsName, currentFqdn) };
        var keyAndCsr = _keyGen.GenerateRsaWithCsr(_enrollOptions.KeySize, subject, sans);

        // Only the CSR is sent. The private key stays in keyAndCsr.
        var issued = await _client.RenewMtlsAsync(keyAndCsr.CsrPem, ct);

        // A null result leaves both files and the live certificate unchanged.
        if (issued is null)
        {
            _logger.LogWarning("mTLS renewal call failed; will retry on next tick.");
            return;
        }

        try
        {
            // The private key is written to disk only in protected form. The plain PEM is still
            // used in memory to build the live certificate below.
            var encKey = _protector.Protect(System.Text.Encoding.UTF8.GetBytes(keyAndCsr.PrivateKeyPem));
            await File.WriteAllBytesAsync(keyPath, encKey, ct);
            // The certificate is written after its key, so a failure above leaves the old
            // certificate on disk and the next tick renews again.
            await File.WriteAllTextAsync(certPath, issued.CertificatePem, ct);

            // Publishing to the provider is the last step, so it happens only after both files
            // have been written without an exception.
            var newCert = _certFactory.Materialize(issued.CertificatePem, keyAndCsr.PrivateKeyPem);
            _certProvider.SetCertificate(newCert);

            _logger.LogInformation(
                "mTLS cert renewed successfully (serial={Serial}, notAfter={NotAfter:o}).",
                issued.SerialNumber, issued.NotAfter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "mTLS renewal succeeded on server but failed to persist/swap cert on disk. The old cert remains active; renewal will be reattempted on next tick.");
        }
    }
}
