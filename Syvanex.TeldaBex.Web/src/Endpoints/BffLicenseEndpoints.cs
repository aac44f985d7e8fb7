/*
 * Registers the licence administration API under one route group that only callers meeting the
 * console authorisation policy can reach. Install validates the key through the licence service
 * and rejects a key bound to another Site ID. When call-home is enabled, it then tries to activate
 * with the licence server before storing the record, and applies any non-accepted verdict to the
 * service. The status, sync and delete routes share the same sources: the repository's active
 * record, the service's current constraints and the effective call-home settings.
 * LicenseSyncMessages turns a sync outcome into the text and severity the settings page shows.
 */
using System.Security.Claims;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.Licensing;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Body of the install POST; the key is trimmed before use, and a null, empty or whitespace key is
/// refused with 400.
/// </summary>
internal sealed record InstallLicenseRequest(string LicenseKey);

/// <summary>Settings → Licensing: install key, view status, remove.</summary>
public static class BffLicenseEndpoints
{
    /// <summary>
    /// Extension method called once at startup; every route below inherits the group's prefix and
    /// its authorization policy.
    /// </summary>
    public static void MapBffLicenseEndpoints(this WebApplication app)
    {
        var group = app.MapGroup("/bff/license")
            .RequireAuthorization("teldabex:console");

        // Manual "sync now" button on the server-settings page. Forces one immediate
        // licensing-server round-trip and reports the outcome in a human-readable way.
        group.MapPost("/sync", async Task<IResult> (
            LicenseCallHomeService callHome, ILicenseService license, ILicenseRepository licenseRepo,
            IAuditRepository audit, HttpContext http, Microsoft.Extensions.Logging.ILogger<Program> logger,
            CancellationToken ct) =>
        {
            var active = await licenseRepo.GetActiveAsync(ct);
            // Checked before any network call, so a site with no stored record gets a 400 and the
            // licence server is never contacted.
            if (active is null)
                return Results.Problem("There is no license to synchronise. Install a license key first.",
                    statusCode: 400, title: "No license installed");
            LicenseSyncResult sync;
            // Any exception from the sync becomes a 502; the audit entry below is then never
            // written, and neither is the success body.
            try { sync = await callHome.SyncNowAsync(ct); }
            catch (Exception ex)
            {
                logger.LogError(ex, "Manual license sync failed.");
                return Results.Problem("The license check could not be completed. See the server log for detail. " +
                    "Your installed license is unaffected.", statusCode: 502, title: "Sync failed");
            }

            // Re-read after the sync so the response and audit text show the status and expiry the
            // sync may have just written, not the pre-sync values from the read above.
            var refreshed = await licenseRepo.GetActiveAsync(ct);
            var constraints = license.GetConstraints();

            await audit.AddAsync(new AuditLogEntry
            {
                EventType    = "License.Synced",
                ActorIdentity = http.User.Identity?.Name ?? "admin",
                ActorIpAddress = http.Connection.RemoteIpAddress?.ToString(),
                ResourceType = "License",
                Description  = $"Manual license sync: {sync.Outcome}" +
                               $"{(sync.Error is null ? "" : $" ({sync.Error})")}; " +
                               $"status '{refreshed?.CallHomeStatus}', expiry {refreshed?.CallHomeLicenseExpiresAt:yyyy-MM-dd}.",
            }, ct);

            // The tier is taken after the sync, so a Downgraded outcome names the tier the
            // installation now runs as.
            var (message, level) = LicenseSyncMessages.Describe(sync, constraints.Tier.ToString());
            return Results.Ok(new
            {
                outcome          = sync.Outcome.ToString(),
                severity         = level,            // "success" | "error" | "info"
                synced           = sync.Outcome == LicenseSyncOutcome.Synced,
                status           = refreshed?.CallHomeStatus,
                licenseExpiresAt = refreshed?.CallHomeLicenseExpiresAt,
                lastCallHomeUtc  = refreshed?.LastCallHomeUtc,
                tier             = constraints.Tier.ToString(),
                message,
            });
        });

        // Current effective limits and where they came from.
        group.MapGet("/", async (ILicenseService license, ILicenseUsageService licenseUsage, IDeviceRepository deviceRepo, ISystemSettingsRepository settingsRepo,
            ILicenseRepository licenseRepo, ICaRepository caRepo, IEnrollmentApprovalRuleRepository approvalRuleRepo, ILicenseConfigProvider licenseConfig, CancellationToken ct) =>
        {
            // Combines the service's effective limits with live counts from several repositories;
            // each await runs in turn, so one slow repository delays the whole response.
            var c = license.GetConstraints();
            var activeCerts = await licenseUsage.CountLicensedCertificatesAsync(ct);
            var activeTargets = await licenseUsage.CountLicensedDeploymentTargetsAsync(ct);
            var activeDevices = await deviceRepo.CountActiveAsync(ct);
            var siteId = (await settingsRepo.GetAsync(ct)).SiteId;
            var activeRecord = await licenseRepo.GetActiveAsync(ct);
            var licOpts = await licenseConfig.GetEffectiveAsync(ct);
            var allCas = await caRepo.GetAllAsync(ct);
            // A CA with no parent counts as a root and any other as an intermediate; every CA the
            // repository returns is counted, whatever its state.
            var activeRootCas = allCas.Count(x => x.ParentCaId is null);
            var activeIntCas = allCas.Count(x => x.ParentCaId is not null);
            var approvalRuleCount = (await approvalRuleRepo.GetAllAsync(ct)).Count;
            return Results.Ok(new
            {
                tier = c.Tier, status = c.Status.ToString(),
                licensedTo = c.LicensedTo, licenseeEmail = c.LicenseeEmail, expiresAt = c.ExpiresAt,
                siteId,
                boundSiteId = c.BoundSiteId,
                graceDaysRemaining = c.GraceDaysRemaining,
                maxDevices = c.MaxDevices, maxCertificates = c.MaxCertificates,
                maxDeploymentTargets = c.MaxDeploymentTargets,
                activeDevices, activeCertificates = activeCerts, activeDeploymentTargets = activeTargets,
                certificateUsagePct = c.MaxCertificates > 0
                    ? (int)Math.Round(activeCerts * 100.0 / c.MaxCertificates) : 0,
                deploymentTargetUsagePct = c.MaxDeploymentTargets > 0
                    ? (int)Math.Round(activeTargets * 100.0 / c.MaxDeploymentTargets) : 0,
                scepEnabled = c.ScepEnabled, estEnabled = c.EstEnabled,
                apiEnabled = c.ApiEnabled,
                maxApprovalRules = c.MaxApprovalRules,
                maxRootCas = c.MaxRootCas,
                maxIntermediateCas = c.MaxIntermediateCas,
                activeApprovalRules = approvalRuleCount,
                activeRootCas,
                activeIntermediateCas = activeIntCas,
                // Call-home coordinates for the "Server settings" page.
                callHomeEnabled = licOpts.Enabled,
                callHomeServerUrl = licOpts.ServerUrl,
                callHomeStatus = activeRecord?.CallHomeStatus,
                lastCallHomeAt = activeRecord?.LastCallHomeUtc,
            });
        });

        // The small set of effective licensing/call-home settings the server-settings page shows.
        group.MapGet("/settings", async (ILicenseConfigProvider licenseConfig, CancellationToken ct) =>
        {
            // Reads the stored settings rather than the effective options the status route uses,
            // so the two routes can show different values.
            var s = await licenseConfig.GetSettingsAsync(ct);
            return Results.Ok(new
            {
                enabled = s.Enabled,
                serverUrl = s.ServerUrl,
                allowUntrustedTls = s.AllowUntrustedTls,
                heartbeatIntervalHours = s.HeartbeatIntervalHours,
            });
        });

        // Save call-home coordinates.
        group.MapPut("/settings", async (UpdateLicensingSettingsRequest req, ILicenseConfigProvider licenseConfig, HttpContext ctx, CancellationToken ct) =>
        {
            // The licence-server URL is fixed — this product only ever phones home to the
            // publisher's own servers — so it is never read from the request.
            var settings = new LicensingSettings
            {
                Enabled = req.Enabled,
                ServerUrl = "https://license-server.example",
                AllowUntrustedTls = req.AllowUntrustedTls,
                HeartbeatIntervalHours = req.HeartbeatIntervalHours > 0 ? req.HeartbeatIntervalHours : 12,
            };
            // The caller's name is passed along with the settings, and it may be null when the
            // identity has no name.
            await licenseConfig.SaveSettingsAsync(settings, ctx.User.Identity?.Name, ct);

            // Echoes the values actually saved, so the client sees the fixed server URL and any
            // defaulted interval rather than what it sent.
            return Results.Ok(new
            {
                enabled = settings.Enabled,
                serverUrl = settings.ServerUrl,
                allowUntrustedTls = settings.AllowUntrustedTls,
                heartbeatIntervalHours = settings.HeartbeatIntervalHours,
            });
        });

        group.MapPost("/", async (
            InstallLicenseRequest req,
            ILicenseService license,
            ILicenseRepository licenseRepo,
            ISystemSettingsRepository settingsRepo,
            ILicenseServerClient licenseServer,
            ILicenseConfigProvider licenseConfig,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            // Logs under a fixed category name instead of a typed logger, so install and delete
            // messages share one category.
            var logger = loggerFactory.CreateLogger("Syvanex.TeldaBex.License");

            if (string.IsNullOrWhiteSpace(req.LicenseKey))
                return Results.Problem(statusCode: 400, title: "License key is required");

            try
            {
                // Loads the key into the licence service and throws LicenseException for an
                // invalid key, which the catch at the end turns into a 422; constraints read right
                // after reflect the new key.
                await license.InstallKeyAsync(req.LicenseKey.Trim(), ct);
                var constraints = license.GetConstraints();

                // Verify the license's bound Site ID actually matches this installation
                var siteSettings = await settingsRepo.GetAsync(ct);
                var localSiteId = siteSettings.SiteId.ToString();
                // An empty bound Site ID means the key is not tied to a site and is accepted;
                // otherwise the comparison ignores letter case.
                if (!string.IsNullOrWhiteSpace(constraints.BoundSiteId) &&
                    !string.Equals(constraints.BoundSiteId, localSiteId, StringComparison.OrdinalIgnoreCase))
                {
                    // The key was already loaded into the service, so it is reset to Free before
                    // rejecting; no record has been stored at this point.
                    await license.ResetToFreeAsync(ct);
                    logger.LogWarning("License install rejected: bound to site {BoundSiteId} but this install is site {LocalSiteId}.",
                        constraints.BoundSiteId, localSiteId);
                    return Results.Problem(
                        $"This license was issued for Site ID {constraints.BoundSiteId}, but this " +
                        $"installation's Site ID is {localSiteId}. Request a license issued for this Site ID.",
                        statusCode: 422, title: "License is bound to a different site");
                }

                // The record is built from the key's own claims; a key without an expiry is stored
                // as DateTime.MaxValue, and missing names become empty strings.
                var record = new LicenseRecord
                {
                    RawKey = req.LicenseKey.Trim(),
                    LicensedTo = constraints.LicensedTo ?? string.Empty,
                    LicenseeEmail = constraints.LicenseeEmail ?? string.Empty,
                    ExpiresAt = constraints.ExpiresAt ?? DateTime.MaxValue,
                    IsActive = true,
                };

                // Activate with the licensing server right away when call-home is configured.
                // A failed or unreachable activation leaves the record unconfirmed; the
                // background service retries.
                CallHomeAuthorization? installAuthorization = null;
                // Activation is attempted only when call-home is enabled and a server URL is set;
                // otherwise the record is stored with no activation data.
                var licSettings = await licenseConfig.GetEffectiveAsync(ct);
                if (licSettings.Enabled && !string.IsNullOrWhiteSpace(licSettings.ServerUrl))
                {
                    try
                    {
                        // This installation's Site ID is sent as both the site and the instance
                        // identifier.
                        var result = await licenseServer.ActivateAsync(
                            record.RawKey, siteId: localSiteId, instanceId: localSiteId, ct);
                        if (result is { Reached: true, Token: not null } ok)
                        {
                            // An expiry in or before the year 2000, such as a default
                            // DateTimeOffset, is treated as absent and stored as null.
                            var tokenExpiry = ok.Token.LicenseExpiresAt.UtcDateTime.Year > 2000
                                ? ok.Token.LicenseExpiresAt.UtcDateTime
                                : (DateTime?)null;

                            record.ActivationId = result.ActivationId;
                            record.InstanceId = localSiteId;
                            record.LastCallHomeUtc = DateTime.UtcNow;
                            record.CallHomeStatus = ok.Token.Status;
                            record.CachedAuthorizationJwt = ok.Token.RawJwt;
                            record.CallHomeLicenseExpiresAt = tokenExpiry;

                            // Builds the authorisation from the token's status verdict and expiry,
                            // then layers on its entitlements and site; it is applied below only
                            // when the verdict is not Accepted.
                            installAuthorization = CallHome.WithSite(
                                CallHome.WithEntitlements(
                                    new CallHomeAuthorization(
                                        CallHomeVerdicts.FromStatus(ok.Token.Status),
                                        tokenExpiry,
                                        null,
                                        null,
                                        null),
                                    ok.Token.Entitlements),
                                ok.Token.SiteId);

                            logger.LogInformation("Call-home activation on install ok: status={Status}.", ok.Token.Status);
                        }
                        else if (result.Reached)
                        {
                            // When the server answers without a token, its error code is stored as
                            // the call-home status, and the verdict derived from it is applied
                            // after the record is saved.
                            record.CallHomeStatus = result.Error;
                            var verdict = CallHomeVerdicts.FromError(result.Error);
                            installAuthorization = new CallHomeAuthorization(
                                verdict,
                                null,
                                null,
                                null,
                                null);

                            if (string.Equals(result.Error, "site_mismatch", StringComparison.OrdinalIgnoreCase))
                            {
                                logger.LogWarning(
                                    "Call-home activation on install rejected: license is already bound to a different install (site_mismatch). " +
                                    "This install's Site ID is {SiteId}.", localSiteId);
                            }
                            else
                            {
                                logger.LogWarning("Call-home activation on install rejected: {Error}.", result.Error);
                            }
                        }
                        else
                        {
                            // Nothing is recorded on the record and no verdict is applied, so the
                            // install still succeeds with the activation left for the background
                            // retry.
                            logger.LogWarning("Call-home server unreachable on install; will retry in background.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is logged and the install continues, exactly
                        // as it does when the server is unreachable.
                        logger.LogWarning("Call-home activation on install failed: {Reason}", ex.Message);
                    }
                }

                // The record is stored before any verdict is applied, so a rejected activation
                // still leaves an active record in the repository.
                await licenseRepo.InstallAsync(record, ct);

                // An Accepted verdict is not applied here, and neither is the case where no
                // authorisation was built; only verdicts other than Accepted are applied.
                if (installAuthorization is { Verdict: not CallHomeVerdict.Accepted } verdictAuthorization)
                {
                    await license.ApplyCallHomeAsync(verdictAuthorization, ct);
                }

                logger.LogInformation("License installed: Tier={Tier}, LicensedTo={LicensedTo}, Email={Email}, ExpiresAt={ExpiresAt}",
                    constraints.Tier, constraints.LicensedTo, constraints.LicenseeEmail,
                    constraints.ExpiresAt?.ToString("yyyy-MM-dd") ?? "never");

                // Constraints are read again because applying a verdict may have changed them; the
                // earlier snapshot is used only for the log line above.
                var installed = license.GetConstraints();
                // Any status other than UnconfirmedActivation counts as activated, so a rejected
                // verdict also reports activated as true.
                var activated = installed.Status is not LicenseStatus.UnconfirmedActivation;
                var message = activated
                    ? "License installed successfully."
                    : "License saved, but it has not been activated yet. Pro features switch on as soon as the " +
                      "licensing server accepts the activation (the server must be able to reach " +
                      "license-server.example over HTTPS; it retries automatically).";
                if (!activated)
                {
                    logger.LogWarning(
                        "License saved but NOT activated yet; Pro features stay off until the licensing server accepts it.");
                }

                // Return the effective licence bundle so the UI never re-derives it from the bare tier.
                return Results.Ok(new
                {
                    message,
                    activated,
                    tier = installed.Tier,
                    status = installed.Status.ToString(),
                    licensedTo = installed.LicensedTo,
                    licenseeEmail = installed.LicenseeEmail,
                    expiresAt = installed.ExpiresAt,
                    maxCertificates = installed.MaxCertificates,
                    maxDeploymentTargets = installed.MaxDeploymentTargets,
                });
            }
            catch (LicenseException ex)
            {
                logger.LogWarning("License installation failed: {Reason}", ex.Message);
                // Only LicenseException is mapped to 422; any other exception propagates, and
                // after the record is stored it can leave that record in place.
                return Results.Problem(ex.Message, statusCode: 422, title: "Invalid license key");
            }
        });

        group.MapDelete("/", async (ILicenseService license, ILicenseRepository licenseRepo, ISystemSettingsRepository settingsRepo, ILicenseServerClient licenseServer, ILoggerFactory loggerFactory, CancellationToken ct) =>
        {
            var logger = loggerFactory.CreateLogger("Syvanex.TeldaBex.License");

            // Constraints are captured before the reset so the removal log can name the tier and
            // licensee being removed.
            var constraints = license.GetConstraints();
            var active = await licenseRepo.GetActiveAsync(ct);

            // Deactivation is attempted only for a record that was activated with the licence
            // server, that is, one with an ActivationId.
            if (active is not null && !string.IsNullOrWhiteSpace(active.ActivationId))
            {
                try
                {
                    var siteSettings = await settingsRepo.GetAsync(ct);
                    var siteId = siteSettings.SiteId.ToString();
                    string? jti = null;
                    // Only a key with three dot-separated segments is parsed for a jti; any other
                    // key sends no deactivation.
                    var parts = active.RawKey.Split('.');
                    if (parts.Length == 3)
                    {
                        jti = DecodeJti(active.RawKey);
                    }

                    if (!string.IsNullOrWhiteSpace(jti))
                    {
                        // Uses the site's current Site ID, not the InstanceId stored at
                        // activation.
                        await licenseServer.DeactivateAsync(jti, siteId, active.ActivationId, ct);
                    }
                }
                catch (Exception ex)
                {
                    // A failed deactivation is only logged; the local removal below always
                    // proceeds.
                    logger.LogWarning("License server deactivate failed: {Reason}", ex.Message);
                }
            }

            // All stored records are marked inactive first, then the service is reset, so both end
            // in the Free edition even if the server call failed.
            await licenseRepo.DeactivateAllAsync(ct);
            await license.ResetToFreeAsync(ct);
            logger.LogInformation("License removed: previously Tier={Tier}, LicensedTo={LicensedTo}, Email={Email}. Reverted to Free edition.",
                constraints.Tier, constraints.LicensedTo ?? "—", constraints.LicenseeEmail ?? "—");
            return Results.Ok(new { message = "License key removed. Running in Free edition." });
        });

        // Install history
        group.MapGet("/history", async (ILicenseRepository licenseRepo, CancellationToken ct) =>
        {
            // Only the listed fields are returned, so the raw key and call-home data never leave
            // the server through this route.
            var history = await licenseRepo.GetHistoryAsync(ct);
            return Results.Ok(history.Select(r => new
            {
                r.Id,
                r.LicensedTo,
                r.LicenseeEmail,
                r.ExpiresAt,
                r.InstalledAt,
                r.IsActive
            }));
        });
    }
    // Decode the base64url payload segment and extract the top-level jti claim safely using System.Text.Json.
    private static string DecodeJti(string jwt)
    {
        // Any failure, such as malformed base64, invalid UTF-8 or non-JSON, returns an empty
        // string, and callers treat that as having no jti.
        try
        {
            var parts = jwt.Split('.');
            if (parts.Length != 3) return string.Empty;
            // Converts the base64url payload to standard base64 by mapping '-' and '_' back to '+'
            // and '/'.
            var base64 = parts[1]
                .Replace('-', '+')
                .Replace('_', '/');
            // Restores the padding base64url leaves off, e.g. a 22-character payload (22 % 4 = 2)
            // gets "==". A remainder of 1 cannot occur in valid base64, so it is left as is and
            // the decode throws into the catch.
            switch (base64.Length % 4)
            {
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
            }
            var bytes = Convert.FromBase64String(base64);
            var json = System.Text.Encoding.UTF8.GetString(bytes);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // Returns an empty string when the payload has no jti property or it is null; a
            // non-string jti makes GetString throw, which the catch also turns into an empty
            // string.
            return doc.RootElement.TryGetProperty("jti", out var jtiProp) ? jtiProp.GetString() ?? string.Empty : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>
/// Human-readable summary of a <see cref="LicenseSyncResult"/> for the settings page and
/// API callers.
/// </summary>
internal static class LicenseSyncMessages
{
    /// <summary>
    /// Maps each sync outcome to a message and a severity of "success", "error" or "info". Rejected
    /// and Unreachable say the installed licence keeps working, Downgraded names the new tier, and
    /// any other outcome falls to "info" with the sync's error text.
    /// </summary>
    internal static (string Message, string Level) Describe(LicenseSyncResult sync, string tier) => sync.Outcome switch
    {
        LicenseSyncOutcome.Synced => ("License synchronised with the license server.", "success"),
        LicenseSyncOutcome.Downgraded =>
            ($"The license server rejected this license ({sync.Error}). This installation now runs as {tier}.", "error"),
        LicenseSyncOutcome.Rejected =>
            ("Sync failed: the license server could not confirm this license (" + sync.Error + "). " +
             "Nothing was changed — your installed license continues to work.", "error"),
        LicenseSyncOutcome.Unreachable =>
            ("Sync failed: could not connect to the license server. Nothing was synchronised — " +
             "your installed license continues to work until its expiry date plus the grace period. " +
             "Check that this server can reach license-server.example on port 443, then try again.", "error"),
        _ => ("Nothing was synchronised: " + sync.Error + ".", "info"),
    };
}
