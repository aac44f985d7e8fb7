/*
 * Periodically finds devices whose last heartbeat, or whose registration if they never sent one,
 * is older than the configured number of days. It revokes their live certificates, deletes them
 * and records an audit entry. RunOnceAsync reads the settings first and returns before resolving
 * any other service when cleanup is off. Stale devices are processed one at a time, each inside
 * its own try/catch, and revocations go through EnrollmentService so they follow the same path as
 * manual revocation. A device is deleted only after all of its certificates were revoked without
 * error, so a device that failed stays in place for a later tick.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Background-service tunables for <see cref="DeviceCleanupService"/>. The
/// service's HEARTBEAT is a crude offline detector — the agent pings once
/// per cycle and the most recent timestamp tells you roughly when the device
/// was last online. Combined with the operator-tunable
/// <c>SystemSettings.DeviceCleanupInactiveDays</c> threshold, the service
/// auto-revokes every active or suspended cert for any device whose last
/// heartbeat (or registration, for devices that never heartbeated) is older
/// than the cutoff, then deletes the device row itself.
/// </summary>
public sealed class DeviceCleanupOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Colon-separated key path under which host configuration overrides these options.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:DeviceCleanup";

    /// <summary>
    /// Kill-switch. <c>false</c> means the host registration guard in
    /// <c>AddTeldaBexCore</c> won't instantiate this service at all.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Wake interval in seconds. Default 3600 (1 hour) — the cleanup
    /// threshold is in days, so an hourly check is ample.
    /// </summary>
    public int IntervalSeconds { get; set; } = 3600;
}

/// <summary>
/// Hosted periodic service that auto-revokes every active or suspended
/// certificate enrolled against devices that have been inactive for at least
/// <c>SystemSettings.DeviceCleanupInactiveDays</c> and then deletes the
/// device row itself. Per-tick flow:
///   1. Read the operator-tunable settings from
///      <see cref="ISystemSettingsRepository.GetAsync"/>. The cleanup stays
///      disabled while the threshold is at its "0 = disabled" default.
///   2. Compute <c>cutoff = clock.UtcNow - threshold</c> and pull every
///      device whose <c>LastHeartbeatAt</c> (or <c>RegisteredAt</c> for
///      devices that never heartbeated) is below the cutoff.
///   3. For each stale device: revoke every active or suspended certificate via
///      the existing <see cref="EnrollmentService.RevokeAsync"/> path so
///      the CRL refresh + audit log fire through the same code used by
///      operator-initiated revocation. Then delete the device row via
///      <see cref="IDeviceRepository.DeleteAsync"/> and write an audit
///      entry summarising the cleanup.
///   4. Per-tick recoverable: a revoke or delete failure on one device
///      surfaces as a service-level error log but does NOT abort the
///      batch — the next tick retries the device that failed.
///
/// Idempotent across services instances: the second cleanup instance
/// just sees no >threshold-inactive devices and exits.
/// </summary>
public sealed class DeviceCleanupService : PeriodicBackgroundServiceBase<DeviceCleanupOptions>
{
    /// <summary>
    /// Used for the per-tick summaries and for failures on individual devices.
    /// </summary>
    private readonly ILogger<DeviceCleanupService> _logger;

    public DeviceCleanupService(
        IServiceScopeFactory scopeFactory,
        IOptions<DeviceCleanupOptions> options,
        ILogger<DeviceCleanupService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var settingsRepo = scoped.GetRequiredService<ISystemSettingsRepository>();
        var settings = await settingsRepo.GetAsync(ct);
        // Gated on the flag rather than on the day count; when the flag is off, no other service
        // is resolved.
        if (!settings.DeviceCleanupEnabled)
        {
            // Disabled — the threshold is 0 (or missing). Skip the query
            // entirely so we don't pay one DB roundtrip per tick on hosts
            // where the operator hasn't opted in.
            return;
        }

        var devices = scoped.GetRequiredService<IDeviceRepository>();
        var certs = scoped.GetRequiredService<ICertificateRepository>();
        var enrollment = scoped.GetRequiredService<EnrollmentService>();
        var audit = scoped.GetRequiredService<IAuditRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        // Floored at 1, so an enabled setting of 0 or less still means at least one day. Example:
        // 30 days at noon UTC give a threshold exactly 30 days earlier at noon.
        var days = Math.Max(1, settings.DeviceCleanupInactiveDays);
        var threshold = clock.UtcNow.AddDays(-days);

        // Ask the repository for devices with no heartbeat since the threshold,
        // then re-check in memory against the last activity (heartbeat, or
        // registration for devices that never heartbeated).
        var stale = (await devices.GetInactiveHeartbeatAsync(threshold, ct))
            .Where(d => (d.LastHeartbeatAt ?? d.RegisteredAt) < threshold)
            .ToList();

        if (stale.Count == 0)
        {
            _logger.LogDebug(
                "DeviceCleanup tick: no devices offline > {Days}d (threshold {Threshold:yyyy-MM-dd}).",
                days, threshold);
            return;
        }

        int deleted = 0;
        int revoked = 0;

        foreach (var device in stale)
        {
            // Stops between devices rather than throwing, so the summary log still reports what
            // finished; unprocessed devices remain for the next tick.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                // Pull every active or suspended cert against this device and
                // route each through EnrollmentService.RevokeAsync.
                // Going through the existing revoke path (rather than
                // directly toggling Status) keeps the CRL publication and
                // audit trail identical to an operator-initiated revocation,
                // so the auto-cleaned device's certs drop off the trust chain.
                var deviceCerts = await certs.GetByDeviceIdAsync(device.Id, ct);
                // Other statuses are skipped, so retrying a device after a partial failure only
                // revokes certificates that are still Active or Suspended.
                var activeCerts = deviceCerts
                    .Where(c => c.Status == CertificateStatus.Active
                             || c.Status == CertificateStatus.Suspended)
                    .ToList();

                foreach (var cert in activeCerts)
                {
                    await enrollment.RevokeAsync(
                        cert.SerialNumber,
                        RevocationReason.CessationOfOperation,
                        actor: "system:device-cleanup",
                        comment: $"Device '{device.Fqdn}' auto-cleaned after {days} days offline.",
                        ct: ct);
                    // Counted across all devices, including ones whose later delete or audit step
                    // fails.
                    revoked++;
                }

                // Reached only when every revoke above succeeded; if one throws, the device and
                // its remaining certificates stay for the next tick.
                await devices.DeleteAsync(device.Id, ct);
                deleted++;

                // The count comes from activeCerts, the certificates selected for revocation on
                // this pass.
                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "Device.AutoCleaned",
                    ActorIdentity = "system:device-cleanup",
                    ResourceId = device.Id,
                    ResourceType = nameof(Device),
                    Description = $"Device '{device.Fqdn}' auto-deleted after {days} days offline; "
                                + $"{activeCerts.Count} certificate(s) revoked."
                }, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "DeviceCleanup: failed to clean up device {Fqdn} ({DeviceId}); will retry next tick.",
                    device.Fqdn, device.Id);
                // Continue to the next device — one failure shouldn't
                // abort the rest of the batch.
            }
        }

        // Nothing is logged at Information level when every stale device failed or the loop was
        // cancelled before any delete.
        if (deleted > 0)
        {
            _logger.LogInformation(
                "DeviceCleanup: deleted {Deleted} device(s) offline > {Days}d and revoked {Revoked} certificate(s).",
                deleted, days, revoked);
        }
    }
}
