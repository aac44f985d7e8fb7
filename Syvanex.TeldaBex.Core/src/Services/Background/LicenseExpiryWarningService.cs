/*
 * Each tick compares the licence's expiry date against a day window and saves at most one
 * notification. The window comes from the enabled alert rows and a configured fallback, and the
 * tick stops early when there is no expiry or the expiry lies outside that window. Inside the
 * window, it picks a severity from those rows and reads the latest notification saved for the
 * fixed licence resource id. It saves a new notification unless a recent one of equal or higher
 * severity already exists. ResolveSeverity and BuildNotification depend only on their arguments,
 * so the tick method does all repository and clock access.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Watches for an approaching licence expiry and raises a
/// <see cref="AlertEventType.LicenseExpiryWarning"/> notification, so an
/// operator is warned before the installation falls back to FREE limits rather
/// than discovering it when Pro features silently disappear.
/// </summary>
/// <remarks>
/// <para>
/// Thresholds and severities come from the existing alert settings
/// (<c>LicenseExpiryWarning</c> rows,
/// <see cref="IAlertConfigRepository.GetEnabledByEventTypeAsync"/>). The
/// larger of the widest enabled threshold and the configured fallback defines
/// the window the service acts inside; each enabled row provides the severity
/// for the band it covers, so the configured warning severity can differ from
/// the configured critical one. When no threshold is enabled the service uses
/// the configured fallback threshold.
/// </para>
/// </remarks>
public sealed class LicenseExpiryWarningService : PeriodicBackgroundServiceBase<LicenseExpiryWarningOptions>
{
    /// <summary>
    /// Both fields are kept here because the base class holds its own copies privately; the options
    /// value is read once, at construction.
    /// </summary>
    private readonly ILogger<LicenseExpiryWarningService> _logger;
    private readonly LicenseExpiryWarningOptions _options;

    /// <summary>
    /// The notification's resource reference for the licence (the licence
    /// itself is not an entity with an id). Keep it stable, as the dedup query
    /// is keyed on it. Internal so tests can assert it directly.
    /// </summary>
    internal static readonly Guid LicenseResourceId = new("9e7c1a10-0000-4000-8000-000000000001");

    public LicenseExpiryWarningService(
        IServiceScopeFactory scopeFactory,
        IOptions<LicenseExpiryWarningOptions> options,
        ILogger<LicenseExpiryWarningService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Every dependency comes from the scope the base loop creates and disposes for this tick. The
    /// clock is read once, so every comparison in this tick uses the same instant.
    /// </summary>
    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var licenseService = scoped.GetRequiredService<ILicenseService>();
        var notifications = scoped.GetRequiredService<INotificationRepository>();
        var alertConfigs = scoped.GetRequiredService<IAlertConfigRepository>();
        var clock = scoped.GetRequiredService<IClock>();
        var now = clock.UtcNow;

        var constraints = licenseService.GetConstraints();
        // A licence without an expiry date has nothing to warn about, so the tick ends here with
        // only a debug line.
        if (constraints.ExpiresAt is not { } expiresAt)
        {
            _logger.LogDebug(
                "LicenseExpiryWarning tick: tier={Tier} has no expiry date; nothing to check.",
                constraints.Tier);
            return;
        }

        // The window is the widest ENABLED threshold, but never narrower than
        // the configured fallback.
        var enabled = await alertConfigs.GetEnabledByEventTypeAsync(
            AlertEventType.LicenseExpiryWarning, ct);
        // Example: a fallback of 14 with enabled rows at 7 and 30 days gives a 30-day window; with
        // only a 7-day row enabled, the fallback of 14 still wins.
        var thresholdDays = enabled.Count > 0
            ? Math.Max(_options.FallbackThresholdDays, enabled.Max(t => t.ThresholdValue))
            : _options.FallbackThresholdDays;

        // The value is fractional and signed, so a licence that expired a day and a half ago gives
        // about -1.5. That passes this check for any non-negative window, so expired licences keep
        // flowing through to severity and dedup.
        var daysUntilExpiry = (expiresAt - now).TotalDays;
        if (daysUntilExpiry > thresholdDays)
        {
            _logger.LogDebug(
                "LicenseExpiryWarning tick: expires {ExpiresAt:yyyy-MM-dd} ({Days:F0} days), outside the {Threshold}-day window.",
                expiresAt, daysUntilExpiry, thresholdDays);
            return;
        }

        var severity = ResolveSeverity(daysUntilExpiry, enabled);

        // A warning raised within the window with the same or a higher severity
        // suppresses this one; an escalation (e.g. Warning → Critical) re-raises.
        var latest = await notifications.GetLatestForResourceAsync(
            LicenseResourceId, AlertEventType.LicenseExpiryWarning, ct);
        // Only a notification created within the last thresholdDays counts, so one from before the
        // current window never suppresses. The severity test relies on the ordering of the
        // AlertSeverity values.
        if (latest is not null &&
            latest.CreatedAt > now.AddDays(-thresholdDays) &&
            severity <= latest.Severity)
        {
            _logger.LogDebug(
                "LicenseExpiryWarning suppressed: a {Severity} warning was already raised at {At:u}.",
                latest.Severity, latest.CreatedAt);
            return;
        }

        // The notification is saved before logging. If SaveAsync throws, nothing exists for the
        // dedup check to find, so the base loop logs the failure and the next tick tries again.
        await notifications.SaveAsync(
            BuildNotification(constraints, severity, daysUntilExpiry, expiresAt, now), ct);

        _logger.LogWarning(
            "LicenseExpiryWarning raised: licence for '{LicensedTo}' ({Tier}) expires {ExpiresAt:yyyy-MM-dd} " +
            "({Days:F0} day(s)), severity={Severity}.",
            constraints.LicensedTo ?? "unknown", constraints.Tier, expiresAt, daysUntilExpiry, severity);
    }

    /// <summary>
    /// Pure function: picks the severity for the band the expiry falls in. A
    /// licence already past expiry is always critical; otherwise the first row,
    /// in the list's ascending threshold order, whose threshold still covers
    /// the remaining days wins, falling back to a warning. Exposed
    /// <see langword="internal"/> so tests can pin down the banding without
    /// running the whole hosted service.
    /// </summary>
    internal static AlertSeverity ResolveSeverity(
        double daysUntilExpiry,
        IReadOnlyList<AlertConfig> tiersAsc)
    {
        if (daysUntilExpiry <= 0)
        {
            return AlertSeverity.Critical;
        }

        // The first matching row wins, so the result follows the order the list arrives in from
        // GetEnabledByEventTypeAsync. Example: with rows [7 → Critical, 30 → Warning] and 20 days
        // left, the 7 row is skipped and Warning is returned; with 5 days left, Critical is
        // returned.
        foreach (var tier in tiersAsc)
        {
            if (daysUntilExpiry <= tier.ThresholdValue)
            {
                return tier.Severity;
            }
        }

        // This is reached when no row covers the remaining days, including an empty list, i.e.
        // when the window came from the fallback alone.
        return AlertSeverity.Warning;
    }

    /// <summary>
    /// Builds the persisted notification. While still in date it names the
    /// days remaining; once expired it instead names the remaining grace days,
    /// if any, before the installation reverts to Free limits.
    /// Internal for tests.
    /// </summary>
    internal static Notification BuildNotification(
        LicenseConstraints constraints,
        AlertSeverity severity,
        double daysUntilExpiry,
        DateTime expiresAt,
        DateTime now)
    {
        // Null, empty and whitespace-only names all fall back to the generic phrase.
        var who = string.IsNullOrWhiteSpace(constraints.LicensedTo)
            ? "this installation"
            : constraints.LicensedTo;

        string title;
        string message;
        if (daysUntilExpiry <= 0)
        {
            var grace = constraints.GraceDaysRemaining;
            title = "License has expired";
            // The `is > 0` pattern also treats a null grace count as no grace, which selects the
            // "may already have reverted" wording.
            message =
                $"The {constraints.Tier} license for {who} expired on {expiresAt:yyyy-MM-dd}. " +
                (grace is > 0
                    ? $"Pro features continue for approximately {grace} more day(s) of grace, after which this " +
                      "installation reverts to Free limits."
                    : "This installation may already have reverted to Free limits.") +
                " Install a renewed license key under Settings → License.";
        }
        else
        {
            // Rounding up counts a partial day as a whole one, so 2.3 days shows as 3 and 0.2
            // shows as 1. The Math.Max guard keeps the figure non-negative.
            var wholeDays = Math.Max(0, (int)Math.Ceiling(daysUntilExpiry));
            title = $"License expiring in {wholeDays} day(s)";
            message =
                $"The {constraints.Tier} license for {who} expires on {expiresAt:yyyy-MM-dd} " +
                $"({wholeDays} day(s) from now). Renew it and install the new key under " +
                "Settings → License. When it lapses this installation reverts to Free limits, which disables EST, SCEP " +
                "and the REST API and caps certificates, devices and deployment targets.";
        }

        // CreatedAt is this tick's clock time, which later ticks compare against the start of
        // their window when deciding whether to suppress.
        return new Notification
        {
            EventType = AlertEventType.LicenseExpiryWarning,
            Severity = severity,
            Title = title,
            Message = message,
            RelatedResourceId = LicenseResourceId,
            RelatedResourceType = "License",
            CreatedAt = now,
        };
    }
}
