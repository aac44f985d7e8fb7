/*
 * Runs the periodic check-in with the licensing server and turns each answer into a licence
 * authorization. Each loop pass reloads the licensing settings. RunOnceAsync then resolves the
 * repositories and server client from a new scope, picks activate or heartbeat from the stored
 * record, persists what came back, and calls ApplyCallHomeAsync. When no answer arrives, it
 * rebuilds the authorization from the cached token the same way startup does. The UseNormalCadence
 * flag it returns feeds NextDelayAsync, which picks 15 minutes, one day or the configured
 * interval. Token claims are read by decoding the payload without checking the signature.
 */
using System.Text;
using System.Text.Json;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Licensing;

/// <summary>
/// Background worker that keeps the installed license honest by calling in to the licensing
/// server (<see cref="ILicenseServerClient"/>).
///
/// Per cycle it loads the persisted config fresh (admin changes apply without a restart),
/// then:
/// • disabled / no URL → nothing to do, re-checked every few minutes;
/// • otherwise → activate (first call) or heartbeat (subsequent), persist the signed
///   authorization token + the call-home timestamp, and apply the decision to
///   <see cref="ILicenseService"/>;
/// • unreachable / no verifiable answer → evaluate the cached authorization
///   (<c>expiry + toleranceDays</c> from the last successful call) and apply that instead.
///
/// First action after every start is a tick (~15s), so a container rebuild picks up the
/// persisted state immediately. The schedule is cadence-tiered: the configured interval
/// (default weekly) while the licence is comfortably in-support, daily once it's within the
/// warning window — so operators see a purchase come through promptly. A manual sync is
/// also available via <see cref="SyncNowAsync"/>. Keys without a license id ('jti') that
/// were already activated cannot heartbeat and skip the network.
/// </summary>
public sealed class LicenseCallHomeService : BackgroundService
{
    /// <summary>
    /// Grace length used when the cached token has no positive toleranceDays claim.
    /// </summary>
    private const int DefaultToleranceDays = 30;

    /// <summary>
    /// Repositories and the server client are resolved from a new scope on each pass, while the
    /// licence service is held directly and receives every applied authorization.
    /// </summary>
    private readonly IServiceScopeFactory _scopes;
    private readonly ILicenseService _license;
    private readonly ILicenseConfigProvider _config;
    private readonly ILogger<LicenseCallHomeService> _logger;

    /// <summary>
    /// A licence expiring within this many days is treated as "near expiry" and checked
    /// daily, so an extension made on the platform is picked up the same day.
    /// </summary>
    private const int DailyCheckWithinDays = 30;

    public LicenseCallHomeService(
        IServiceScopeFactory scopes,
        ILicenseService license,
        ILicenseConfigProvider config,
        ILogger<LicenseCallHomeService> logger)
    {
        _scopes = scopes;
        _license = license;
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A stop during the startup delay returns quietly; every later wait breaks out of the loop
        // the same way.
        try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
        catch (TaskCanceledException) { return; }

        _logger.LogInformation("License call-home worker started (config is DB-backed; poll each cycle).");

        // Lets the offline message be logged once per disabled stretch rather than every five
        // minutes; it resets as soon as call-home is enabled again.
        var announcedDisabled = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            LicensingOptions opts;
            try
            {
                // Settings are reloaded every pass, so a change takes effect at the next pass. A
                // load failure waits five minutes and retries rather than stopping the worker.
                opts = await _config.GetEffectiveAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load licensing settings; retrying shortly.");
                try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); } catch (TaskCanceledException) { break; }
                continue;
            }

            // Unconfigured/disabled servers don't get to pin the worker at the slow cadence:
            // an operator who enables call-home should see a connection within a few minutes.
            if (!opts.Enabled || string.IsNullOrWhiteSpace(opts.ServerUrl))
            {
                if (!announcedDisabled)
                {
                    _logger.LogInformation(
                        "License call-home is {State}; running offline-only. Re-checking periodically.",
                        opts.Enabled ? "enabled but has no server URL" : "disabled");
                    announcedDisabled = true;
                }
                try { await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken); } catch (TaskCanceledException) { break; }
                continue;
            }

            announcedDisabled = false;
            // Starts false, so an unexpected exception from RunOnceAsync counts as not reached and
            // gets the 15-minute retry.
            var reached = false;
            try
            {
                // Only the cadence flag is used here; the outcome and message matter to callers of
                // SyncNowAsync.
                reached = (await RunOnceAsync(stoppingToken)).UseNormalCadence;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "License call-home tick failed unexpectedly.");
            }

            // Computed after the pass, so the delay sees any expiry the pass has just stored.
            var delay = await NextDelayAsync(reached, opts, stoppingToken);
            _logger.LogDebug("Next license call-home in {Delay}.", delay);
            try { await Task.Delay(delay, stoppingToken); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// Cadence is tiered on how close the licence is to expiry:
    /// • no settled answer from the server → retry in 15 minutes;
    /// • inside the warning window (≤ <see cref="DailyCheckWithinDays"/>) → daily
    ///   (capped at the configured interval), so a purchase made on the platform is reflected
    ///   within a day;
    /// • otherwise → the configured interval (default weekly).
    /// </summary>
    private async Task<TimeSpan> NextDelayAsync(bool reached, LicensingOptions opts, CancellationToken ct)
    {
        // For example, an interval of 0 gives 7 days, and 48 gives 48 hours, or one day inside the
        // window. An interval of 12 gives 12 hours even inside the window, because the smaller
        // value wins.
        if (!reached) return TimeSpan.FromMinutes(15);
        var configured = opts.HeartbeatIntervalHours > 0
            ? TimeSpan.FromHours(opts.HeartbeatIntervalHours)
            : TimeSpan.FromDays(7);

        // Read the stored licence expiry only; the verdict is not re-evaluated here.
        try
        {
            using var scope = _scopes.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ILicenseRepository>();
            var expiresAt = (await repo.GetActiveAsync(ct))?.CallHomeLicenseExpiresAt;
            // An expiry already past also counts, since the difference is negative. An expiry 10
            // days ahead or 5 days ago gives daily checks, while 40 days ahead gives the
            // configured interval. A missing record or expiry keeps the configured interval.
            if (expiresAt is not null && expiresAt.Value - DateTime.UtcNow <= TimeSpan.FromDays(DailyCheckWithinDays))
                return TimeSpan.FromDays(1) < configured ? TimeSpan.FromDays(1) : configured;
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Could not read the licence expiry to pick a cadence; using the configured interval."); }

        // Also reached when reading the record fails, because the catch only logs.
        return configured;
    }

    /// <summary>
    /// Runs a single activate/heartbeat cycle on demand (the UI's "Sync now" button calls
    /// this via DI). Same persistence as the scheduled loop, one pass. Network and HTTP
    /// outcomes are reported through <see cref="LicenseSyncResult"/>.
    /// </summary>
    public Task<LicenseSyncResult> SyncNowAsync(CancellationToken ct) => RunOnceAsync(ct);

    /// <summary>
    /// Has three exits. No record, or an activated key without a jti, returns NotAttempted without
    /// any network call. A reached server returns Synced, Rejected or Unreachable. No answer falls
    /// through to the cached evaluation at the end.
    /// </summary>
    private async Task<LicenseSyncResult> RunOnceAsync(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var licenseRepo = scope.ServiceProvider.GetRequiredService<ILicenseRepository>();
        var settingsRepo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
        var client = scope.ServiceProvider.GetRequiredService<ILicenseServerClient>();

        var active = await licenseRepo.GetActiveAsync(ct);
        if (active is null)
            return new LicenseSyncResult(LicenseSyncOutcome.NotAttempted, "no license installed", UseNormalCadence: true);

        // A row without an InstanceId falls back to the installation SiteId so a sync
        // always has a value to send.
        var siteIdValue = (await settingsRepo.GetAsync(ct)).SiteId.ToString();
        var instanceId = string.IsNullOrWhiteSpace(active.InstanceId) ? siteIdValue : active.InstanceId;
        // Read from the raw key's payload without verifying the signature; a key that is not
        // three-part or lacks the claim gives an empty string, which counts as no jti below.
        var jti = DecodeJti(active.RawKey);

        // One timestamp serves as both LastCallHomeUtc and the offline evaluation's current time,
        // so both agree within the pass.
        var now = DateTime.UtcNow;
        CallHomeResult result;
        // Activation is used while no ActivationId is stored; once a reply supplies one and it is
        // saved, later passes heartbeat instead.
        if (string.IsNullOrWhiteSpace(active.ActivationId))
        {
            // First contact: bind this installation to the license.
            result = await client.ActivateAsync(active.RawKey, siteIdValue, instanceId, ct);
        }
        else if (!string.IsNullOrWhiteSpace(jti))
        {
            // The heartbeat identifies the licence by its jti and the stored activation rather
            // than sending the whole key.
            result = await client.HeartbeatAsync(jti, siteIdValue, active.ActivationId, instanceId, ct);
        }
        else
        {
            _logger.LogWarning("Installed license has no 'jti' claim; cannot heartbeat.");
            return new LicenseSyncResult(LicenseSyncOutcome.NotAttempted,
                "the installed license key has no license id, so it cannot be checked online",
                UseNormalCadence: true);
        }

        // Only a reached server that returned a token counts as a grant; reached without a token
        // falls to the branch below.
        if (result is not null && result.Reached)
        {
            var token = result.Token;
            if (token is not null)
            {
                // Defence-in-depth: the authorization is bound to the Site ID we sent, so a
                // mismatch should not occur — if it ever does, log it.
                if (!string.IsNullOrWhiteSpace(token.SiteId)
                    &&  !string.Equals(token.SiteId, siteIdValue, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning(
                        "Call-home authorization is bound to Site ID {TokenSiteId} but this install's Site ID is {LocalSiteId}. " +
                        "This should not happen (the server binds to the Site ID we send).",
                        token.SiteId, siteIdValue);
                }

                // The same value is stored and applied, so this pass and a later restart compute
                // grace from one expiry.
                var authoritativeExpiry = SaneExpiry(token.LicenseExpiresAt);

                // Keeps the previous ActivationId when the reply has none, so a reply without one
                // does not clear the stored binding.
                active.ActivationId = result.ActivationId ?? active.ActivationId;
                active.InstanceId = instanceId;
                active.LastCallHomeUtc = now;
                active.CallHomeStatus = token.Status;
                // The raw token is kept so later offline passes and startup can read
                // toleranceDays, entitlements and site from it.
                active.CachedAuthorizationJwt = token.RawJwt;
                active.CallHomeLicenseExpiresAt = authoritativeExpiry;
                // Persisted before applying, so if ApplyCallHomeAsync throws, the stored record
                // already holds the fresh answer for the next pass or restart.
                await licenseRepo.UpdateAsync(active, ct);

                // Layered in the same order as the offline path (verdict, then entitlements, then
                // site), but from the reply's token rather than cached claims.
                var verdict = CallHome.VerdictFromStatus(token.Status);
                var applied = CallHome.WithSite(
                    CallHome.WithEntitlements(
                        new CallHomeAuthorization(verdict, authoritativeExpiry), token.Entitlements),
                    token.SiteId);
                await _license.ApplyCallHomeAsync(applied, ct);
                _logger.LogInformation(
                    "License call-home ok: status={Status}, licenseExpiresAt={Exp}, maxCertificates={Certs}, maxDeploymentTargets={Targets}, next check ~{Next:u}.",
                    token.Status, authoritativeExpiry?.ToString("u") ?? "(none)",
                    applied.MaxCertificates?.ToString() ?? "(offline key)",
                    applied.MaxDeploymentTargets?.ToString() ?? "(offline key)", token.NextCheckAfter.UtcDateTime);
                return new LicenseSyncResult(LicenseSyncOutcome.Synced, null, UseNormalCadence: true);
            }

        }

        // Only CallHomeStatus is overwritten with the error code. The cached token, expiry and
        // last-check time are kept, so a later offline evaluation still starts from the last good
        // grant.
        if (result.Reached)
        {
            // Reached but no verifiable token: record the server's error code and apply the
            // verdict it maps to.
            active.CallHomeStatus = result.Error;
            var verdict = CallHome.VerdictFromError(result.Error);
            // An error that maps to Unchanged applies nothing and the current entitlements stay;
            // the record is still updated with the code.
            if (verdict != CallHomeVerdict.Unchanged)
                await _license.ApplyCallHomeAsync(
                    new CallHomeAuthorization(verdict, AuthoritativeExpiresAt: null), ct);
            await licenseRepo.UpdateAsync(active, ct);
            // site_mismatch gets a dedicated, actionable message: the licence is already bound
            // to a different installation, so the fix is to deactivate it there.
            if (string.Equals(result.Error, "site_mismatch", StringComparison.OrdinalIgnoreCase))
                _logger.LogError(
                    "License call-home rejected: this license is already bound to a different installation (site_mismatch). " +
                    "This install's Site ID is {SiteId}. Degrading to the base/Free tier; not retrying. " +
                    "Deactivate the license on the other install or obtain a separate license.",
                    siteIdValue);
            else
                _logger.LogWarning(
                    "License call-home rejected: {Error} → verdict {Verdict}.", result.Error, verdict);
            // An Unchanged mapping is reported as Unreachable with the 15-minute retry, while a
            // mapped rejection uses the normal cadence.
            return new LicenseSyncResult(
                verdict != CallHomeVerdict.Unchanged ? LicenseSyncOutcome.Rejected : LicenseSyncOutcome.Unreachable,
                result.Error,
                UseNormalCadence: verdict != CallHomeVerdict.Unchanged);   // a rejection is as final as a 200 — normal cadence
        }

        // Unreachable: judge the last-good authorization with CallHome.EvaluateCached. The JWT's
        // embedded toleranceDays is honoured when present; otherwise the default tolerance
        // window applies.
        var cached = CallHome.EvaluateCached(
            cachedVerdictIsServerIssued: !string.IsNullOrWhiteSpace(active.CachedAuthorizationJwt),
            cachedVerdictCode:           active.CallHomeStatus,
            licenseExpiresAt:            active.CallHomeLicenseExpiresAt,
            lastCheckUtc:                active.LastCallHomeUtc,
            installedAt:                 active.InstalledAt,
            toleranceDays:               ToleranceDaysOf(active),
            nowUtc:                      now);
        // Layered the same way as startup, and ToleranceDaysOf keeps the same rule as LoadAsync's
        // helper (positive claim, else 30). So an offline pass and a restart judge the cached
        // grant alike.
        cached = CallHome.WithEntitlements(cached, CallHome.ReadEntitlements(active.CachedAuthorizationJwt));
        // Carry the cached grant's bound site forward so the offline clock keeps honouring the
        // server binding.
        cached = CallHome.WithSite(cached, CallHome.ReadSiteId(active.CachedAuthorizationJwt));

        // An overdue install is degraded — say so plainly, including that an extension
        // purchased since then is only picked up once the server is reachable again.
        if (cached.Verdict == CallHomeVerdict.Grace)
        {
            // Marks the record overdue; this is the only repository write on the offline path.
            active.CallHomeStatus = "overdue";
            await licenseRepo.UpdateAsync(active, ct);
            _logger.LogWarning(
                "License expired at {Expiry:u} and the {Days}-day grace window has now lapsed; degrading. " +
                "The license server was also unreachable, so an extension purchased since then has not been " +
                "picked up — use Sync now once connectivity is restored.",
                active.CallHomeLicenseExpiresAt, ToleranceDaysOf(active));
        }
        else if (cached.Verdict == CallHomeVerdict.NoLicense)
        {
            _logger.LogWarning(
                "This license has not been activated yet and the licensing server could not be reached ({Error}); " +
                "Pro features stay off until activation succeeds. Retrying.", result.Error);
        }
        else
        {
            _logger.LogInformation(
                "License server unreachable; honoring the installed license until {Expiry:u} (+{Days}d grace). " +
                "Last successful check {Last:u}.",
                active.CallHomeLicenseExpiresAt?.ToString("u") ?? "(offline token exp)", ToleranceDaysOf(active),
                active.LastCallHomeUtc);
        }
        // Applied whatever its verdict, unlike startup, which skips an empty one. The pass then
        // reports Unreachable so the next try comes in 15 minutes.
        await _license.ApplyCallHomeAsync(cached, ct);
        return new LicenseSyncResult(LicenseSyncOutcome.Unreachable, result.Error, UseNormalCadence: false);
    }

    /// <summary>
    /// The authoritative licence expiry the install honours as the base of the tolerance
    /// window, or <c>null</c> when the server didn't issue a meaningful one (an absent
    /// <c>licenseExpiresAt</c> claim reads back as a year-1 default).
    /// </summary>
    private static DateTime? SaneExpiry(DateTimeOffset licenseExpiresAt)
    {
        // Year <= 2000 is treated as a placeholder, not a real expiry.
        if (licenseExpiresAt.UtcDateTime.Year <= 2000) return null;
        // For example, a default DateTimeOffset in year 1 returns null, while an expiry in any
        // year after 2000 passes through as UTC.
        return licenseExpiresAt.UtcDateTime;
    }

    /// <summary>
    /// The server-stamped tolerance window for this licence — used for the grace
    /// calculation in the offline path. Read from the cached signed authorization token
    /// when present, else the built-in default.
    /// </summary>
    private int ToleranceDaysOf(LicenseRecord active)
    {
        // An absent token, an unparseable payload, a zero or a negative claim all give the
        // default; for example, a claim of -5 gives 30.
        if (!string.IsNullOrWhiteSpace(active.CachedAuthorizationJwt))
        {
            var fromToken = DecodeIntClaim(active.CachedAuthorizationJwt, "toleranceDays");
            if (fromToken is > 0) return fromToken.Value;
        }
        return DefaultToleranceDays;
    }

    /// <summary>
    /// Any decoding failure maps to an empty string, which RunOnceAsync treats as having no licence
    /// id.
    /// </summary>
    private static string DecodeJti(string jwt) => DecodeStringClaim(jwt, "jti") ?? "";

    private static string? DecodeStringClaim(string jwt, string claim)
    {
        try
        {
            using var doc = JsonDocument.Parse(DecodePayload(jwt));
            // GetString returns null for a JSON null and throws for a number or object, which the
            // catch also turns into null.
            return doc.RootElement.TryGetProperty(claim, out var el) ? el.GetString() : null;
        }
        catch { return null; }
    }

    private static int? DecodeIntClaim(string jwt, string claim)
    {
        try
        {
            using var doc = JsonDocument.Parse(DecodePayload(jwt));
            // A non-integer or out-of-range number gives null; a non-number makes TryGetInt32
            // throw, which the catch also turns into null.
            return doc.RootElement.TryGetProperty(claim, out var el) && el.TryGetInt32(out var n)
                ? n
                : null;
        }
        catch { return null; }
    }

    /// <summary>Decodes the unsigned base64url payload segment of a JWT (no signature check).</summary>
    private static string DecodePayload(string jwt)
    {
        // Input that is not three-part, or a segment whose length is 1 mod 4 after the padding
        // below, throws FormatException; both claim readers catch it.
        var parts = jwt.Split('.');
        if (parts.Length != 3) throw new FormatException("not a JWT");
        // Same base64url handling as the startup helper: '-' and '_' map back to '+' and '/', and
        // 2 or 1 '=' pad a remainder of 2 or 3.
        var b64 = parts[1].Replace('-', '+').Replace('_', '/');
        switch (b64.Length % 4) { case 2: b64 += "=="; break; case 3: b64 += "="; break; }
        return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
    }
}
