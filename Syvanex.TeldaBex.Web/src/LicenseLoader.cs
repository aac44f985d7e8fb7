/*
 * Restores the licence state at startup from the one active licence record. First the stored raw
 * key is installed through the licence service and checked against this install's site ID. Then
 * the call-home authorization cached on the same record is re-evaluated offline, with a grace
 * length taken from the cached token, and applied on top. The key is installed before the cached
 * verdict is applied, so the verdict adjusts the terms of an installed key. With no record, both
 * steps are skipped.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;

namespace Syvanex.TeldaBex.Web;

/// <summary>
/// Re-installs the persisted license key into <see cref="ILicenseService"/> on startup,
/// then applies the locally cached call-home authorization (the signed token plus the
/// timestamp of the last successful server check). The background <c>LicenseCallHomeService</c>
/// then re-checks in with the licensing server on its own interval.
/// Silent on failure — degrades to Free if the key is invalid or no key is stored.
/// </summary>
public sealed class LicenseLoader
{
    /// <summary>
    /// Only the licence service is changed by this class; the licence and settings repositories are
    /// only read.
    /// </summary>
    private readonly ILicenseService                  _licenseService;
    private readonly ILicenseRepository               _licenseRepo;
    private readonly ISystemSettingsRepository        _settingsRepo;
    private readonly Microsoft.Extensions.Logging.ILogger<LicenseLoader> _logger;

    public LicenseLoader(
        ILicenseService          licenseService,
        ILicenseRepository       licenseRepo,
        ISystemSettingsRepository settingsRepo,
        Microsoft.Extensions.Logging.ILogger<LicenseLoader> logger)
    {
        _licenseService = licenseService;
        _licenseRepo    = licenseRepo;
        _settingsRepo   = settingsRepo;
        _logger         = logger;
    }

    /// <summary>
    /// A LicenseException from installing the key is logged inside TryInstallAsync, so the cached
    /// verdict below is still evaluated and applied even when the key fails validation.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        var record = await _licenseRepo.GetActiveAsync(ct);
        if (record is null) return;

        await TryInstallAsync(record.RawKey, ct);

        // Re-apply whatever authorization the background worker cached the last time the
        // licensing server vouched for this install. The persisted authoritative expiry plus
        // the LastCallHomeUtc clock keep the grace calculation correct while offline, and
        // applying the cached verdict (not a blind "server unreachable") means we never
        // silently re-grant Pro to a licence the server has said no to.
        var auth = CallHome.EvaluateCached(
            cachedVerdictIsServerIssued: !string.IsNullOrWhiteSpace(record.CachedAuthorizationJwt),
            cachedVerdictCode:           record.CallHomeStatus,
            licenseExpiresAt:            record.CallHomeLicenseExpiresAt,
            lastCheckUtc:                record.LastCallHomeUtc,
            installedAt:                 record.InstalledAt,
            toleranceDays:               ToleranceDaysFromToken(record.CachedAuthorizationJwt),
            nowUtc:                      DateTime.UtcNow);
        // Each result is reassigned to auth, so the entitlement limits and the bound site read
        // from the cached token both end up in the single value applied below.
        auth = CallHome.WithEntitlements(auth, CallHome.ReadEntitlements(record.CachedAuthorizationJwt));
        auth = CallHome.WithSite(auth, CallHome.ReadSiteId(record.CachedAuthorizationJwt));

        // Applying is skipped only when there is nothing to change: the verdict is Unchanged and
        // there is no expiry and no limit. A bound site on its own does not trigger an apply.
        if (auth.Verdict != CallHomeVerdict.Unchanged
            || auth.AuthoritativeExpiresAt is not null
            || auth.MaxCertificates is not null
            || auth.MaxDeploymentTargets is not null)
        {
            await _licenseService.ApplyCallHomeAsync(auth, ct);
        }
    }

    /// <summary>
    /// Reads the licence's grace-window length (days past expiry for which the product keeps
    /// working unreachable, before switching to Free) from the cached authorization JWT's
    /// <c>toleranceDays</c> claim. Unsigned extraction — this only feeds the grace calculation.
    /// Defaults to 30 when absent/unparseable.
    /// </summary>
    private static int ToleranceDaysFromToken(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return 30;
        try
        {
            // A compact JWT is header.payload.signature; any other number of dot-separated parts
            // falls back to the default of 30.
            var parts = jwt.Split('.');
            if (parts.Length != 3) return 30;
            // Converts base64url to standard base64 by mapping '-' and '_' back to '+' and '/'.
            // Padding is then restored: length mod 4 of 2 needs "==", 3 needs "=", 0 needs none.
            // For example, a 10-character segment gets "==" to reach 12. A remainder of 1 cannot
            // be valid, so FromBase64String throws and the catch returns 30.
            var payloadB64 = parts[1].Replace('-', '+').Replace('_', '/');
            switch (payloadB64.Length % 4) { case 2: payloadB64 += "=="; break; case 3: payloadB64 += "="; break; }
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payloadB64));
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A missing claim, a zero or a negative value all give 30, and so does a non-number,
            // because TryGetInt32 throws and the catch handles it. For example, toleranceDays 14
            // returns 14 and 0 returns 30.
            return doc.RootElement.TryGetProperty("toleranceDays", out var t) && t.TryGetInt32(out var days) && days > 0
                ? days : 30;
        }
        catch { return 30; }
    }

    /// <summary>
    /// Only LicenseException is caught here; any other exception from the licence service or the
    /// settings repository propagates out of LoadAsync.
    /// </summary>
    private async Task TryInstallAsync(string key, CancellationToken ct)
    {
        try
        {
            await _licenseService.InstallKeyAsync(key, ct);

            // Silently degrade to Free if the persisted key is site-bound to a different install.
            var constraints = _licenseService.GetConstraints();
            // The local site ID is turned into a string and compared with the key's binding
            // ignoring case.
            var localSite   = (await _settingsRepo.GetAsync(ct)).SiteId.ToString();

            // A key with a blank binding is accepted on any install; only a non-blank binding that
            // differs from the local site triggers the reset.
            if (!string.IsNullOrWhiteSpace(constraints.BoundSiteId) &&
                !string.Equals(constraints.BoundSiteId, localSite, StringComparison.OrdinalIgnoreCase))
            {
                // InstallKeyAsync has already succeeded at this point, so the key is installed and
                // then dropped; the return skips the Pro log lines below.
                await _licenseService.ResetToFreeAsync(ct);
                _logger.LogWarning(
                    "Installed license is bound to site {BoundSiteId} but this install is site {LocalSiteId}. " +
                    "Ignoring it and running in Free edition.",
                    constraints.BoundSiteId, localSite);
                return;
            }

            _logger.LogInformation(
                "Pro license loaded. LicensedTo={LicensedTo} ExpiresAt={ExpiresAt:u} Status={Status}",
                constraints.LicensedTo, constraints.ExpiresAt, constraints.Status);

            // Grace and Expired statuses add a warning after the information line; any other
            // status logs only that line.
            if (constraints.Status == Syvanex.TeldaBex.Core.Abstractions.LicenseStatus.GracePeriod)
                _logger.LogWarning(
                    "Syvanex TeldaBex Pro license expired on {ExpiresAt:u}. Grace period: {Days} day(s) remaining.",
                    constraints.ExpiresAt, constraints.GraceDaysRemaining);
            else if (constraints.Status == Syvanex.TeldaBex.Core.Abstractions.LicenseStatus.Expired)
                _logger.LogWarning(
                    "Syvanex TeldaBex Pro license expired more than 30 days ago. Running in Free edition.");
        }
        catch (LicenseException ex)
        {
            // The exception message is logged as the reason; no stack trace is written.
            _logger.LogWarning(
                "Installed license failed validation ({Reason}). Running in Free edition.",
                ex.Message);
        }
    }
}
