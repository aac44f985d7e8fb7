/*
 * Deletes stored device heartbeat records older than RetentionDays on each tick. It passes a
 * cutoff of now minus that many days to the device repository, then logs how many rows were
 * removed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Deletes per-device <c>DeviceHeartbeat</c> rows older than the configured
/// retention window. Heartbeats are operational telemetry, not audit, so we
/// keep this narrow and short (default 7 days).
/// </summary>
public sealed class HeartbeatRetentionOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:HeartbeatRetention";

    public bool Enabled { get; set; } = true;

    /// <summary>Default: run hourly.</summary>
    public int IntervalSeconds { get; set; } = 3600;

    /// <summary>Heartbeats older than this many days are deleted each tick.</summary>
    public int RetentionDays { get; set; } = 7;
}

public sealed class HeartbeatRetentionService : PeriodicBackgroundServiceBase<HeartbeatRetentionOptions>
{
    private readonly ILogger<HeartbeatRetentionService> _logger;
    private readonly HeartbeatRetentionOptions _options;

    public HeartbeatRetentionService(
        IServiceScopeFactory scopeFactory,
        IOptions<HeartbeatRetentionOptions> options,
        ILogger<HeartbeatRetentionService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        // Captured once at construction, so a RetentionDays change after startup is not picked up.
        _options = options.Value;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var devices = scoped.GetRequiredService<IDeviceRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        // Example: RetentionDays=7 gives a cutoff exactly seven days before the clock's UTC now;
        // the log prints only its date, so the time of day is not shown.
        var cutoff = clock.UtcNow.AddDays(-_options.RetentionDays);
        var deleted = await devices.PurgeOldHeartbeatsAsync(cutoff, ct);

        // Information is logged only when rows were removed; empty ticks log at Debug so hourly
        // runs stay quiet.
        if (deleted > 0)
        {
            _logger.LogInformation(
                "HeartbeatRetention: deleted {Count} heartbeat rows older than {Cutoff:yyyy-MM-dd} (retentionDays={Days})",
                deleted, cutoff, _options.RetentionDays);
        }
        else
        {
            _logger.LogDebug(
                "HeartbeatRetention tick: no rows to delete (cutoff={Cutoff:yyyy-MM-dd})",
                cutoff);
        }
    }
}
