/*
 * Raises AgentNotSeen notifications for devices whose last heartbeat is older than a threshold.
 * Each tick, ResolveThresholdAsync takes the threshold hours and the severity from the first
 * enabled alert config, or else from the options fallback. The repository then returns the devices
 * inactive since that cutoff. Each such device gets a new notification unless ShouldSkip finds an
 * earlier one that still covers its current silence. _fallbackWarned is the only state kept across
 * ticks.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class HeartbeatMonitorOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:HeartbeatMonitor";

    public bool Enabled { get; set; } = true;

    /// <summary>Default: run every 10 minutes. Keep ≥60s to avoid hammering the DB.</summary>
    public int IntervalSeconds { get; set; } = 600;

    /// <summary>
    /// Used only when no matching enabled <see cref="AlertConfig"/> row exists for
    /// <see cref="AlertEventType.AgentNotSeen"/>. The DB config is the source of truth.
    /// </summary>
    public int FallbackThresholdHours { get; set; } = 48;
}

public sealed class HeartbeatMonitorService : PeriodicBackgroundServiceBase<HeartbeatMonitorOptions>
{
    private readonly ILogger<HeartbeatMonitorService> _logger;
    private readonly HeartbeatMonitorOptions          _options;
    /// <summary>
    /// Set to 1 the first time the fallback is used, so its warning is logged once per service
    /// instance rather than on every tick.
    /// </summary>
    private          int                              _fallbackWarned;

    public HeartbeatMonitorService(
        IServiceScopeFactory scopeFactory,
        IOptions<HeartbeatMonitorOptions> options,
        ILogger<HeartbeatMonitorService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var devices = scoped.GetRequiredService<IDeviceRepository>();
        var notifications = scoped.GetRequiredService<INotificationRepository>();
        var alertConfigs = scoped.GetRequiredService<IAlertConfigRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        var (thresholdHours, severity) = await ResolveThresholdAsync(alertConfigs, ct);
        // Example: a threshold of 48 puts the cutoff two days before now; the value is always read
        // as hours, whether it came from the config row or from the fallback.
        var cutoff = clock.UtcNow.AddHours(-thresholdHours);
        var offline = await devices.GetInactiveHeartbeatAsync(cutoff, ct);

        if (offline.Count == 0)
        {
            _logger.LogDebug(
                "HeartbeatMonitor tick: thresholdHours={Hours}, offline=0", thresholdHours);
            return;
        }

        var raised = 0;
        var skipped = 0;

        foreach (var device in offline)
        {
            ct.ThrowIfCancellationRequested();

            // Only the latest AgentNotSeen notification for the device is compared; older ones
            // play no part.
            var existing = await notifications.GetLatestForResourceAsync(
                device.Id, AlertEventType.AgentNotSeen, ct);

            // A skipped device gets no notification this tick and counts only toward skipped.
            if (ShouldSkip(existing, device.LastHeartbeatAt))
            {
                skipped++;
                continue;
            }

            // CreatedAt is read from the clock for each device, and it is the time ShouldSkip
            // compares against on later ticks.
            await notifications.SaveAsync(BuildNotification(device, severity, clock.UtcNow), ct);
            raised++;

            _logger.LogDebug(
                "AgentNotSeen alert raised for device {Fqdn} (lastSeen={LastSeen:O})",
                device.Fqdn, device.LastHeartbeatAt);
        }

        _logger.LogInformation(
            "HeartbeatMonitor tick: thresholdHours={Hours}, offline={Offline}, raised={Raised}, skipped={Skipped}",
            thresholdHours, offline.Count, raised, skipped);
    }

    private async Task<(int Hours, AlertSeverity Severity)> ResolveThresholdAsync(
        IAlertConfigRepository alertConfigs, CancellationToken ct)
    {
        var configs = await alertConfigs.GetEnabledByEventTypeAsync(AlertEventType.AgentNotSeen, ct);
        if (configs.Count > 0)
        {
            // When several enabled configs exist, only the first one returned is used.
            var c = configs[0];
            return (c.ThresholdValue, c.Severity);
        }

        // Interlocked.Exchange returns the old value, so exactly one caller ever sees 0, even if
        // two ticks overlap.
        if (Interlocked.Exchange(ref _fallbackWarned, 1) == 0)
        {
            _logger.LogWarning(
                "No enabled AlertConfig found for AgentNotSeen; using fallback threshold of {Hours}h. " +
                "Re-run the DatabaseSeeder or insert an AlertConfig row to silence this warning.",
                _options.FallbackThresholdHours);
        }

        // The fallback always raises at Warning severity.
        return (_options.FallbackThresholdHours, AlertSeverity.Warning);
    }

    /// <summary>
    /// Skips creating a duplicate notification while the previous one is still
    /// newer than the device's last heartbeat —
    /// avoids spamming one row per cycle for a still-dead device.
    /// </summary>
    private static bool ShouldSkip(
        Notification? existing,
        DateTime?     lastHeartbeatAt)
    {
        // With no earlier notification, the device gets its first alert.
        if (existing is null) return false;
        // A device that has never reported therefore gets one notification in total; every later
        // tick skips it.
        if (!lastHeartbeatAt.HasValue) return true; // never seen — don't restack
        // Example: an alert created at 10:00 with the last heartbeat at 09:00 is skipped; if the
        // device reports at 11:00 and then falls silent again, 10:00 is earlier than 11:00 and a
        // new alert is raised once the threshold passes.
        return existing.CreatedAt >= lastHeartbeatAt.Value;
    }

    /// <summary>
    /// The message shows the last heartbeat in round-trip "O" format, or "never" when it is null.
    /// </summary>
    private static Notification BuildNotification(
        Device device,
        AlertSeverity severity,
        DateTime now)
        => new()
        {
            EventType = AlertEventType.AgentNotSeen,
            Severity = severity,
            Title = $"Agent offline: {device.Fqdn}",
            Message = $"No heartbeat received from '{device.Fqdn}' since {device.LastHeartbeatAt?.ToString("O") ?? "never"}.",
            RelatedResourceId = device.Id,
            RelatedResourceType = "Device",
            CreatedAt = now,
        };
}
