/*
 * Makes sure System.keychain holds an identity preference that names the machine certificate for
 * the announced SSID, using the security command-line tool. A tick runs only when an SSID is
 * announced, enrollment is active with a certificate file, the file yields a thumbprint, and the
 * certificate is listed as a valid identity in System.keychain. It then reads the current
 * preference and stops if that preference already names the same SHA-1 hash. Otherwise it runs
 * set-identity-preference. Attempts for each SSID and thumbprint pair are capped and spaced out by
 * in-memory counters that reset when the pair changes or the process restarts.
 */
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.State;

namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>
/// Binds the machine certificate to the managed Wi-Fi network. It sets an identity preference
/// in System.keychain for the announced SSID, so nobody has to pick the certificate by hand when
/// joining that network.
/// </summary>
public sealed partial class MacWifiIdentityWorker : BackgroundService
{
    private const string SystemKeychain = "/Library/Keychains/System.keychain";
    private const string Security = "/usr/bin/security";

    private readonly IAgentSettingsProvider _settings;
    private readonly IEnrollmentStateStore _enrollment;
    private readonly IProcessRunner _runner;
    private readonly MacProfileOptions _options;
    private readonly ILogger<MacWifiIdentityWorker> _logger;
    private readonly TimeProvider _time;
    /// <summary>
    /// Maps a certificate file path to its thumbprint, or returns null when the file cannot be
    /// read. It defaults to Sha1OfPemFile and can be replaced through the constructor.
    /// </summary>
    private readonly Func<string, string?> _sha1Of;

    // Attempts per (ssid, cert) are bounded and spaced out, so a failing
    // set-identity-preference never sprays the keychain.
    private string? _attemptKey;
    /// <summary>
    /// Number of set attempts made for the current _attemptKey.
    /// </summary>
    private int _attempts;
    /// <summary>
    /// Time of the last set attempt, used to space retries.
    /// </summary>
    private DateTimeOffset _lastAttemptAt;
    /// <summary>
    /// SSID and thumbprint pair last logged as bound, so the bound message appears once per pair.
    /// </summary>
    private string? _loggedBoundKey;

    public MacWifiIdentityWorker(
        IAgentSettingsProvider settings,
        IEnrollmentStateStore enrollment,
        IProcessRunner runner,
        IOptions<MacProfileOptions> options,
        ILogger<MacWifiIdentityWorker> logger,
        TimeProvider? time = null,
        Func<string, string?>? sha1Of = null)
    {
        _settings = settings;
        _enrollment = enrollment;
        _runner = runner;
        _options = options.Value;
        _logger = logger;
        _time = time ?? TimeProvider.System;
        _sha1Of = sha1Of ?? Sha1OfPemFile;
    }

    private static string? Sha1OfPemFile(string path)
    {
        try
        {
            using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(path));
            // Thumbprint is the uppercase hex SHA-1 of the certificate, which is the form the
            // security tool prints.
            return cert.Thumbprint;
        }
        catch
        {
            // Unreadable or incomplete file; the next tick reads it again.
            return null;
        }
    }

    /// <summary>
    /// The identity preference name for an SSID. The SSID is appended verbatim. It is passed as a
    /// single process argument and never through a shell.
    /// </summary>
    public static string PreferenceName(string ssid) =>
        "com.apple.network.eap.system.identity.wlan.ssid." + ssid;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_options.Enabled)
        {
            return;
        }
        // As in the profile worker, ContinueWith keeps a stop during the initial delay from
        // throwing.
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, _options.InitialDelaySeconds)), ct)
            .ContinueWith(_ => { }, CancellationToken.None);
        while (!ct.IsCancellationRequested)
        {
            try { await TickAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "Wi-Fi identity check failed; will retry."); }
            // Ticks are at least 15 seconds apart, whatever IntervalSeconds is set to.
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(15, _options.IntervalSeconds)), ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    internal async Task TickAsync(CancellationToken ct)
    {
        var ssid = _settings.Current.MacProfile?.Ssid;
        if (string.IsNullOrWhiteSpace(ssid))
        {
            return; // not a managed Wi-Fi enrollment
        }
        // Bind only once enrollment is active and a certificate file is on disk.
        var state = await _enrollment.ReadAsync(ct);
        // The pattern requires a non-null state with Lifecycle Issued or Renewing and a non-empty
        // CertFilePath, and captures that path as cert.
        if (state is not { Lifecycle: EnrollmentLifecycle.Issued or EnrollmentLifecycle.Renewing, CertFilePath: { Length: > 0 } cert })
        {
            return;
        }
        // Strips colons and spaces and uppercases the value, so a custom _sha1Of returning "ab:cd
        // ..." still compares as "ABCD...".
        var thumb = _sha1Of(cert)?.Replace(":", "").Replace(" ", "").ToUpperInvariant();
        if (string.IsNullOrEmpty(thumb))
        {
            return;
        }
        // The key ties the attempt counters and the bound-logging to one pair, so a new
        // certificate or SSID starts over.
        var key = ssid + "|" + thumb;
        var name = PreferenceName(ssid);

        // The cert must be present in System.keychain before a preference can name it.
        var list = await _runner.RunAsync(Security, ["find-identity", "-v", SystemKeychain], ct: ct);
        // find-identity -v lists valid identities with their hashes. A plain substring check on
        // the thumbprint decides presence.
        if (!list.Success || !list.StdOut.Contains(thumb, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Already bound to this exact cert: done, stay quiet.
        var existing = await _runner.RunAsync(Security, ["get-identity-preference", "-s", name, "-Z"], ct: ct);
        if (existing.Success)
        {
            // Only the first SHA-1 line in the output is compared with the thumbprint.
            var m = Sha1Line().Match(existing.StdOut);
            if (m.Success && string.Equals(m.Groups[1].Value, thumb, StringComparison.OrdinalIgnoreCase))
            {
                if (_loggedBoundKey != key)
                {
                    _logger.LogInformation(
                        "Machine certificate {Thumbprint} is bound to the '{Ssid}' 802.1X network; no certificate pick is needed.",
                        thumb, ssid);
                    _loggedBoundKey = key;
                }
                return;
            }
        }
        // Reset so that, once bound again, the bound message is logged anew.
        _loggedBoundKey = null;

        var now = _time.GetUtcNow();
        if (_attemptKey != key)
        {
            _attemptKey = key;
            _attempts = 0;
        }
        // Math.Max keeps at least one attempt. For example, WifiIdentityMaxAttempts of 0 still
        // allows one try.
        if (_attempts >= Math.Max(1, _options.WifiIdentityMaxAttempts))
        {
            return; // bounded: the certificate can still be picked by hand when joining
        }
        // Retries wait at least one minute. For example, with 10 minutes and a last attempt at
        // minute 0, a tick at minute 4 is skipped and one at minute 10 runs.
        if (_attempts > 0 && now - _lastAttemptAt < TimeSpan.FromMinutes(Math.Max(1, _options.WifiIdentityRetryMinutes)))
        {
            return;
        }
        // The attempt is counted before the command runs, so a call that throws still uses up an
        // attempt.
        _attempts++;
        _lastAttemptAt = now;

        // Each value is its own process argument, so the SSID inside the preference name is never
        // split or interpreted.
        var set = await _runner.RunAsync(Security, ["set-identity-preference", "-s", name, "-Z", thumb, SystemKeychain], ct: ct);
        if (set.Success)
        {
            _logger.LogInformation("Bound machine certificate {Thumbprint} to the '{Ssid}' 802.1X network (identity preference set).", thumb, ssid);
        }
        else
        {
            _logger.LogWarning(
                "Could not bind machine certificate {Thumbprint} to the '{Ssid}' network (attempt {Attempt}, exit {Exit}): {Err}. The certificate can still be chosen by hand when joining the network.",
                thumb, ssid, _attempts, set.ExitCode, set.StdErr.Trim());
        }
    }

    /// <summary>
    /// Captures the 40 hex digits that follow "SHA-1 hash:" in the security tool's output.
    /// </summary>
    [GeneratedRegex(@"SHA-1 hash:\s*([0-9A-Fa-f]{40})")]
    private static partial Regex Sha1Line();
}
