/*
 * Keeps the directory computer objects recorded on SCEP-issued certificates in step with
 * certificate status. Each tick reads the options and takes the repositories, the provisioning
 * service and the clock from the tick's service scope. It loads two candidate lists up front: one
 * for the enabled-state sweep and one for the delete sweep. Suspended certificates have their
 * object disabled and lifted holds have it re-enabled, before revoked or expired certificates have
 * their object deleted. Both sweeps share one cache of per-endpoint cleanup settings for the tick.
 * Each change is saved to the certificate and then audited, and deletes that keep failing raise a
 * critical notification.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Scep;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Options for the SCEP AD-object reaper. 15-minute cadence by default, so
/// that NPS, which does not check revocation, stops accepting a revoked
/// cert soon after the revoke.
/// </summary>
public sealed class ScepProvisionedObjectReaperOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:ScepProvisionedObjectReaper";

    public bool Enabled { get; set; } = true;

    /// <summary>Seconds between ticks. Default 900 (15 min).</summary>
    public int IntervalSeconds { get; set; } = 900;

    /// <summary>
    /// Hours an object can sit undeleted before a critical alert is raised. AD
    /// being down for a short while shouldn't wake anyone; a longer outage
    /// means a dead cert is still able to authenticate through NPS.
    /// </summary>
    public int AlertAfterHours { get; set; } = 6;
}

/// <summary>
/// Maintains the AD computer objects TeldaBex created for SCEP-issued
/// certificates, one <c>RunOnceAsync</c> per interval.
///
/// Each tick:
/// <list type="number">
///   <item>Disables the object of a suspended cert and re-enables it once the
///         hold is lifted, for endpoints that have cleanup enabled.</item>
///   <item>Deletes the object of any cert that is revoked or expired and still
///         has an object recorded, for endpoints that have cleanup enabled.
///         The link on the cert is cleared only once the delete succeeded.</item>
///   <item>Alerts once a revoked/expired cert's object has been failing to
///         delete for longer than <see cref="ScepProvisionedObjectReaperOptions.AlertAfterHours"/>.</item>
/// </list>
/// </summary>
public sealed class ScepProvisionedObjectReaperService
    : PeriodicBackgroundServiceBase<ScepProvisionedObjectReaperOptions>
{
    /// <summary>
    /// Kept for this class's own tick summaries and alert log lines; the same logger is also handed
    /// to the base class.
    /// </summary>
    private readonly ILogger<ScepProvisionedObjectReaperService> _logger;

    public ScepProvisionedObjectReaperService(
        IServiceScopeFactory scopeFactory,
        IOptions<ScepProvisionedObjectReaperOptions> options,
        ILogger<ScepProvisionedObjectReaperService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var certs = scoped.GetRequiredService<ICertificateRepository>();
        var provisioning = scoped.GetRequiredService<ScepAdProvisioningService>();
        var notifications = scoped.GetRequiredService<INotificationRepository>();
        var audit = scoped.GetRequiredService<IAuditRepository>();
        var clock = scoped.GetRequiredService<IClock>();
        // Read again on every tick from the tick's scope, so the alert threshold used below comes
        // from the current options value.
        var options = scoped.GetRequiredService<IOptions<ScepProvisionedObjectReaperOptions>>().Value;
        var endpoints = scoped.GetRequiredService<IScepEndpointRepository>();

        // Captured once, so every update, audit entry and alert in this tick carries the same
        // timestamp.
        var now = clock.UtcNow;

        // Both lists are fetched before any change is made, so the delete list reflects state from
        // before this tick's enable/disable sweep.
        var toReap = await certs.GetProvisionedObjectsToReapAsync(now, ct);
        var toReconcile = await certs.GetProvisionedObjectsNeedingEnableStateChangeAsync(ct);

        // One endpoint lookup per distinct endpoint across both sweeps — by
        // the time we act, these queries can cover multiple endpoints each.
        var cleanupEnabled = new Dictionary<Guid, bool>();
        // Returns true when the certificate has no endpoint, or when its endpoint is not found. A
        // missing endpoint therefore still gets cleanup.
        async Task<bool> IsCleanupEnabled(IssuedCertificate cert)
        {
            var endpointId = cert.ScepEndpointId;
            if (endpointId is null)
            {
                return true;
            }

            // The cache is local to the tick. An endpoint is fetched at most once per tick, and a
            // changed setting takes effect on the next tick.
            if (cleanupEnabled.TryGetValue(endpointId.Value, out var cached))
            {
                return cached;
            }

            var enabled = (await endpoints.GetByIdAsync(endpointId.Value, ct))?.CleanUpProvisionedObjects ?? true;
            cleanupEnabled[endpointId.Value] = enabled;
            return enabled;
        }

        // Reconcile the enabled state before reaping.
        await ReconcileEnabledStateAsync(toReconcile, IsCleanupEnabled, certs, provisioning, audit, now, ct);

        // Exits only after the reconcile sweep has already run, so an empty delete list never
        // skips enable/disable work.
        if (toReap.Count == 0)
        {
            _logger.LogDebug("ScepProvisionedObjectReaper tick: nothing to reap.");
            return;
        }

        var deleted = 0;
        var failing = 0;

        foreach (var cert in toReap)
        {
            // Cancellation is checked between certificates. Certificates already handled keep
            // their saved updates and audit entries.
            ct.ThrowIfCancellationRequested();

            if (!await IsCleanupEnabled(cert))
            {
                continue;
            }

            if (cert.AdProvisionedObjectDn is null)
            {
                continue;
            }

            // Without a domain id there is nothing to call delete against. Only the DN is cleared
            // and saved, and no audit entry or counter records it.
            if (cert.AdProvisionedDomainId is null)
            {
                _logger.LogWarning(
                    "Certificate {Serial} has a provisioned object DN '{Dn}' but no domain id; cannot delete it. Clearing the dangling link.",
                    cert.SerialNumber,
                    cert.AdProvisionedObjectDn);
                cert.AdProvisionedObjectDn = null;
                await certs.UpdateAsync(cert, ct);
                continue;
            }

            // The boolean result decides everything below. False leaves both link fields in place,
            // so the certificate stays a candidate on the next tick.
            var succeeded = await provisioning.DeleteOrphanAsync(cert.AdProvisionedDomainId.Value, cert.AdProvisionedObjectDn, ct);

            if (succeeded)
            {
                // Clear the link only once the object is confirmed gone, so a
                // failed delete keeps being retried on the next tick.
                var dn = cert.AdProvisionedObjectDn;
                cert.AdProvisionedObjectDn = null;
                cert.AdProvisionedDomainId = null;
                await certs.UpdateAsync(cert, ct);

                deleted++;

                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "ScepProvisionedObject.Deleted",
                    ActorIdentity = "system",
                    ResourceId = cert.Id,
                    ResourceType = nameof(IssuedCertificate),
                    Description = $"Deleted AD object '{dn}' for {(cert.Status == CertificateStatus.Revoked ? "revoked" : "expired")} certificate {cert.SerialNumber}.",
                    OccurredAt = now,
                }, ct);
            }
            else
            {
                // Counted on every failed attempt, whether or not the failure has lasted long
                // enough to alert.
                failing++;

                // A revoked certificate counts as dead from RevokedAt, or from NotAfter when
                // RevokedAt is null. Any other certificate counts from NotAfter.
                var deadSince = cert.Status == CertificateStatus.Revoked ? cert.RevokedAt ?? cert.NotAfter : cert.NotAfter;
                // The threshold is at least one hour, so a zero or negative setting is treated as
                // 1. The comparison is strict. With the default 6, revoked at 10:00 and now 16:30,
                // the gap is 6.5 h and an alert is raised; exactly 6 h does not alert.
                if (now - deadSince > TimeSpan.FromHours(Math.Max(1, options.AlertAfterHours)))
                {
                    await RaiseFailingAlertAsync(notifications, cert, deadSince, now, ct);
                }
            }
        }

        // A tick whose candidates were all skipped logs nothing at information level.
        if (deleted > 0 || failing > 0)
        {
            _logger.LogInformation(
                "ScepProvisionedObjectReaper tick: deleted {Deleted} object(s), {Failing} still failing to delete.",
                deleted,
                failing);
        }
    }

    /// <summary>
    /// Disables AD objects that belong to a suspended cert and re-enables
    /// those whose cert is no longer suspended.
    /// </summary>
    private async Task ReconcileEnabledStateAsync(
        IReadOnlyList<IssuedCertificate> certsToReconcile,
        Func<IssuedCertificate, Task<bool>> isCleanupEnabled,
        ICertificateRepository certs,
        ScepAdProvisioningService provisioning,
        IAuditRepository audit,
        DateTime now,
        CancellationToken ct)
    {
        var disabled = 0;
        var reEnabled = 0;
        var failed = 0;

        foreach (var cert in certsToReconcile)
        {
            ct.ThrowIfCancellationRequested();

            // Re-check the nullables rather than relying on the repository.
            if (cert.AdProvisionedObjectDn is null || cert.AdProvisionedDomainId is null)
            {
                continue;
            }

            if (!await isCleanupEnabled(cert))
            {
                continue;
            }

            // Only Suspended means disabled; every other status asks for the object to be enabled.
            var shouldBeEnabled = cert.Status != CertificateStatus.Suspended;
            var toggled = await provisioning.SetObjectEnabledAsync(
                cert.AdProvisionedDomainId.Value,
                cert.AdProvisionedObjectDn,
                shouldBeEnabled,
                ct);

            // On failure the stored AdProvisionedObjectDisabled flag is left untouched and nothing
            // is audited.
            if (!toggled)
            {
                failed++;
                continue;
            }

            // The flag is written only after the directory call succeeded, so it records the state
            // actually applied.
            cert.AdProvisionedObjectDisabled = !shouldBeEnabled;
            await certs.UpdateAsync(cert, ct);

            if (shouldBeEnabled)
            {
                reEnabled++;
            }
            else
            {
                disabled++;
            }

            // The audit entry follows the certificate save. A save failure therefore leaves no
            // audit entry for a change already made in the directory.
            await audit.AddAsync(new AuditLogEntry
            {
                EventType = shouldBeEnabled ? "ScepProvisionedObject.Enabled" : "ScepProvisionedObject.Disabled",
                ActorIdentity = "system",
                ResourceId = cert.Id,
                ResourceType = nameof(IssuedCertificate),
                Description = shouldBeEnabled
                    ? $"Re-enabled AD object '{cert.AdProvisionedObjectDn}' after the hold on certificate {cert.SerialNumber} was lifted."
                    : $"Disabled AD object '{cert.AdProvisionedObjectDn}' because certificate {cert.SerialNumber} is suspended.",
                OccurredAt = now,
            }, ct);
        }

        if (disabled > 0 || reEnabled > 0 || failed > 0)
        {
            _logger.LogInformation(
                "ScepProvisionedObjectReaper tick: disabled {Disabled} object(s), re-enabled {ReEnabled}, {Failed} failed.",
                disabled,
                reEnabled,
                failed);
        }
    }

    /// <summary>
    /// The hours figure is measured from deadSince to this tick's time and shown with no decimals.
    /// For example, 30.4 h prints as "30".
    /// </summary>
    private async Task RaiseFailingAlertAsync(INotificationRepository notifications, IssuedCertificate cert, DateTime deadSince, DateTime now, CancellationToken ct)
    {
        // At most one alert per cert per day, so the same object doesn't
        // re-alert on every tick.
        var existing = await notifications.GetLatestForResourceAsync(cert.Id, AlertEventType.ScepProvisionedObjectDeleteFailing, ct);
        // The most recent alert of this type for the certificate suppresses a new one while it is
        // under 24 h old. An alert from 20 h ago is skipped, while one from 25 h ago lets a new
        // alert be saved. At the default 15-minute cadence, this stops up to 96 identical alerts a
        // day.
        if (existing is not null && existing.CreatedAt > now.AddDays(-1))
        {
            return;
        }

        var hours = (now - deadSince).TotalHours;
        await notifications.SaveAsync(new Notification
        {
            EventType = AlertEventType.ScepProvisionedObjectDeleteFailing,
            Severity = AlertSeverity.Critical,
            Title = "Revoked certificate's AD object could not be deleted",
            Message =
                $"The AD computer object '{cert.AdProvisionedObjectDn}' for {(cert.Status == CertificateStatus.Revoked ? "revoked" : "expired")} certificate {cert.SerialNumber} has failed to delete for {hours:F0} hour(s). "
                + "Until it is removed, this certificate can still authenticate to NPS where certificate revocation is not checked. Check that Active Directory is reachable and the "
                + "provisioning service account still has delete rights on the target OU.",
            RelatedResourceId = cert.Id,
            RelatedResourceType = nameof(IssuedCertificate),
            CreatedAt = now,
        }, ct);

        // Logged only when a notification was actually saved. Suppressed repeats return before
        // this line.
        _logger.LogError(
            "SCEP provisioned object '{Dn}' for dead certificate {Serial} has failed to delete for {Hours:F0}h — alerting.",
            cert.AdProvisionedObjectDn,
            cert.SerialNumber,
            hours);
    }
}
