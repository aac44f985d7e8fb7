/*
 * Scans every certificate authority once per tick. When the CA certificate or its SCEP RA
 * certificate, whichever lapses first, comes within the alert window, it records an expiry warning
 * notification, at most once per severity step. RunOnceAsync resolves its repositories and clock
 * from the scope for that tick and builds the window from the enabled alert-config tiers. It then
 * loops over a set of CAs keyed by Id. For each CA it calls TryGetRaNotAfter, picks the binding
 * expiry and maps it to a severity through ResolveSeverity. It then checks the latest stored
 * notification and saves a new one from BuildNotification only when that is warranted. The saved
 * notifications are the only state that carries from one tick to the next, and they drive the
 * deduplication.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using System.Security.Cryptography.X509Certificates;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Hosted service that proactively surfaces CA and RA expiry before agents stop
/// trusting certificates issued from a soon-to-expire CA. A cold-standby signing CA
/// gives you a same-key renewal *path*; THIS service gives that path an early
/// tripwire by raising a <see cref="AlertEventType.CaExpiryWarning"/> notification
/// when any in-scope CA or its paired SCEP Registration Authority crosses the
/// configured threshold.
///
/// Two expiry sources are checked per CA per tick:
///   <list type="bullet">
///     <item><description>
///       <see cref="CertificateAuthority.NotAfter"/> — the signing CA certificate
///       itself. Agent trust evaporates the instant this lapses, so it gets the
///       highest priority and is checked first.
///     </description></item>
///     <item><description>
///       The SCEP RA certificate (<see cref="CertificateAuthority.ScepRaCertPem"/>),
///       reusing the exact extractor <c>GetIntegrationScepRequest</c> uses to build
///       the <c>x-ms-sscep</c> <c>RaCertificateThumbprint</c> hint. An explicit
///       Registration Authority is issued with its own validity window that is
///       independent of the parent CA's, so it is checked separately.
///     </description></item>
///   </list>
///
/// On each tick:
///   1. Pull every CA from <see cref="ICaRepository.GetAllAsync"/>, plus the
///      singleton Agent-Identity CA resolved via
///      <see cref="ICaRepository.GetAgentIdentityCaAsync"/> (so a CA that exists
///      in the agent-identity slot but is unlinked from the active CA list still
///      gets watched). De-duplicated by <see cref="CertificateAuthority.Id"/>.
///   2. Load every enabled <see cref="AlertEventType.CaExpiryWarning"/>
///      <see cref="AlertConfig"/> as the tiered-threshold set (30d/60d/90d/180d
///      by default — extensible via config rows with no code change).
///   3. For each CA, compute the effective trigger instant: the CA cert's
///      NotAfter, unless a parseable RA cert expires EARLIER, in which case the
///      SCEP RA is the binding constraint. Skip the CA entirely when that
///      binding instant is more than the widest threshold away.
///   4. Otherwise resolve the priority tier: the SMALLEST configured threshold
///      the binding instant falls within (an already-expired instant is Critical).
///      Deduplicate against the most recent <see cref="AlertEventType.CaExpiryWarning"/>
///      <see cref="Notification"/> for this CA within the widest tier window: a
///      notification whose severity is already at least as severe as the current
///      tier suppresses re-raising, so a daily tick does NOT spam a new
///      notification every day while still raising immediately once the CA
///      crosses into a stricter tier (35d Warning -> 12d Critical re-raises).
///   5. When raising, write a <see cref="Notification"/> with
///      <see cref="Notification.EventType"/> = <see cref="AlertEventType.CaExpiryWarning"/>,
///      <see cref="Notification.Severity"/> mapped from the tier,
///      <see cref="Notification.RelatedResourceId"/> = CA.Id,
///      <see cref="Notification.RelatedResourceType"/> = "CertificateAuthority",
///      and a Message naming the CA and how long remains (or that it has expired,
///      and whether the trigger is the CA cert or the SCEP RA cert).
///
/// Lifecycle:
///   <list type="bullet">
///     <item><description>
///       <see cref="Options.Enabled"/> = false → no-op on every tick.
///     </description></item>
///     <item><description>
///       No CAs in scope (post-teardown or pre-install) → no-op.
///     </description></item>
///     <item><description>
///       Thresholds live in DB <see cref="AlertConfig"/> rows, NOT
///       <see cref="Options"/> — operators tune them via the Configuration →
///       Alerts UI without an app restart, and the alerts page treats them as
///       first-class thresholds. <see cref="Options.FallbackThresholdDays"/>
///       only applies when that source is empty.
///     </description></item>
///   </list>
///
/// Host-orchestrated: relies on <see cref="ICaRepository"/>,
/// <see cref="INotificationRepository"/>, <see cref="IAlertConfigRepository"/>,
/// and <see cref="IClock"/> being resolvable from the scoped provider
/// <see cref="PeriodicBackgroundServiceBase{TOptions}"/> opens on every tick.
/// </summary>
public sealed class CaExpiryWarningService : PeriodicBackgroundServiceBase<CaExpiryWarningOptions>
{
    /// <summary>
    /// Stored here so RunOnceAsync and TryGetRaNotAfter can log; the same logger is also handed to
    /// the base constructor.
    /// </summary>
    private readonly ILogger<CaExpiryWarningService> _logger;
    /// <summary>
    /// IOptions gives a value fixed for the app's lifetime, so FallbackThresholdDays read from this
    /// field does not follow later configuration changes.
    /// </summary>
    private readonly CaExpiryWarningOptions _options;

    /// <summary>
    /// Only captures the logger and the options value; scheduling and scope creation are left to
    /// the base class.
    /// </summary>
    public CaExpiryWarningService(
        IServiceScopeFactory scopeFactory,
        IOptions<CaExpiryWarningOptions> options,
        ILogger<CaExpiryWarningService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Every service comes from the scope passed in for this tick, so repository state does not
    /// carry across ticks; cancellation is honoured per CA and by each awaited repository call.
    /// </summary>
    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var cas = scoped.GetRequiredService<ICaRepository>();
        var notifications = scoped.GetRequiredService<INotificationRepository>();
        var alertConfigs = scoped.GetRequiredService<IAlertConfigRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        // Read once so every CA in the tick is measured against the same instant, and the same
        // value stamps each notification's CreatedAt and sets the dedup cut-off.
        var now = clock.UtcNow;

        // Tiered thresholds come from the enabled AlertConfig rows (not Options)
        // so the Configuration → Alerts page is authoritative. Ordered ascending,
        // so the last entry is the widest trigger window.
        var tiers = await alertConfigs.GetEnabledByEventTypeAsync(AlertEventType.CaExpiryWarning, ct);
        // The scan window is the larger of the fallback and the widest enabled tier, so the
        // fallback still counts when tiers exist. Example: tiers of 30, 90 and 180 days with a
        // fallback of 60 give 180; with no enabled tiers the fallback alone is used.
        var thresholdDays = tiers.Count > 0
            ? Math.Max(_options.FallbackThresholdDays, tiers.Max(t => t.ThresholdValue))
            : _options.FallbackThresholdDays;

        // Keyed by Id so a CA returned by both lookups is checked, and warned about, only once.
        var candidates = new Dictionary<Guid, CertificateAuthority>();

        foreach (var ca in await cas.GetAllAsync(ct))
        {
            candidates[ca.Id] = ca;
        }

        // The Agent-Identity CA lives in its own slot but is normally also linked
        // into the active CA list; the dictionary keeps a single entry per Id.
        var agentIdentityCa = await cas.GetAgentIdentityCaAsync(ct);
        if (agentIdentityCa is not null)
        {
            // Assigned after the full list, so for a shared Id the instance from the
            // agent-identity lookup replaces the earlier one and is the one evaluated.
            candidates[agentIdentityCa.Id] = agentIdentityCa;
        }

        // These counters feed only the closing debug log; a CA counts as skipped both when it is
        // outside the window and when dedup suppresses it.
        var raised = 0;
        var skipped = 0;

        foreach (var ca in candidates.Values)
        {
            // Throws rather than breaking, so a cancelled tick ends with a cancellation exception;
            // notifications already saved for earlier CAs stay saved.
            ct.ThrowIfCancellationRequested();

            // Two expiry sources for the same CA. The signing CA cert is always
            // checked; the SCEP Registration Authority, when present, is issued
            // with its own validity window and can outlive OR expire before the
            // parent CA, so it also has to be watched — otherwise a short-lived
            // RA sitting under a long-lived CA (RA 90d / CA 10y) would never warn
            // until the moment it silently stopped issuing.
            var caNotAfter = ca.NotAfter;
            // Null when the CA has no RA PEM or the PEM fails to parse; in both cases only the CA
            // certificate's NotAfter is considered.
            var raNotAfter = TryGetRaNotAfter(ca);

            // Whichever of the two expires EARLIER is the binding constraint:
            // once either lapses, agents stop trusting certificates issued under
            // this CA. The warning lands on that instant and describes which
            // component forced it, so the notification tells the operator exactly
            // what to renew.
            DateTime effectiveNotAfter;
            string component;
            // Strict comparison: when the RA and the CA expire at the same instant, the CA
            // certificate is reported as the component.
            if (raNotAfter is { } ra && ra < caNotAfter)
            {
                effectiveNotAfter = ra;
                component = "SCEP RA certificate";
            }
            else
            {
                effectiveNotAfter = caNotAfter;
                component = "CA certificate";
            }

            // Fractional and signed: 0.5 means twelve hours left and a negative value means
            // already expired. The subtraction treats ca.NotAfter as UTC, the same basis as
            // clock.UtcNow and the converted RA value.
            var daysUntilExpiry = (effectiveNotAfter - now).TotalDays;

            // Not yet within the widest tier window → nothing to warn about.
            // Skip without any DB lookup or write.
            if (daysUntilExpiry > thresholdDays)
            {
                skipped++;
                continue;
            }

            // Computed before the dedup lookup because the comparison below needs the current
            // tier's severity.
            var severity = ResolveSeverity(daysUntilExpiry, tiers);

            // Dedup: suppress re-raising while an equal-or-stricter notification
            // is still within the widest tier window. Re-raise once the CA
            // crosses into a stricter tier (Warning -> Critical) so operators
            // see the escalation, or once the prior notification has aged out
            // of the window.
            var latest = await notifications.GetLatestForResourceAsync(
                ca.Id,
                AlertEventType.CaExpiryWarning,
                ct);

            // Suppression needs all three: a prior notification, created within the last
            // thresholdDays, whose severity the current one does not exceed in AlertSeverity's
            // ordering. Example with a 180-day window: a Warning saved 20 days ago plus a Warning
            // now is suppressed. A Critical now is raised. A Warning saved 200 days ago no longer
            // suppresses anything.
            if (latest is not null
                && latest.CreatedAt > now.AddDays(-thresholdDays)
                && severity <= latest.Severity)
            {
                skipped++;
                continue;
            }

            // Nothing catches a failed save, so it throws out of the loop and the remaining CAs
            // wait for the next tick.
            await notifications.SaveAsync(
                BuildNotification(ca, component, severity, daysUntilExpiry, effectiveNotAfter, now),
                ct);
            raised++;

            _logger.LogInformation(
                "CaExpiryWarning raised for CA {CaName} ({CaId}): {Component} expires in {Days:F0} day(s) on {NotAfter:yyyy-MM-dd}, severity={Severity}.",
                ca.Name, ca.Id, component, daysUntilExpiry, effectiveNotAfter, severity);
        }

        // Written every tick, including ticks that raised nothing.
        _logger.LogDebug(
            "CaExpiryWarning tick: cas={Cas}, thresholdDays={Threshold}, raised={Raised}, skipped={Skipped}",
            candidates.Count, thresholdDays, raised, skipped);
    }

    /// <summary>
    /// Reads the SCEP Registration Authority certificate's NotAfter from its PEM,
    /// normalised to UTC so it can be compared against the (UTC) <see cref="IClock"/>
    /// and the CA cert's NotAfter. Returns null when there is no RA cert to check
    /// (<c>ScepRaCertPem</c> absent) or when the PEM cannot be parsed — a malformed
    /// RA certificate must NOT take the whole CA-expiry scan down, so a parse
    /// failure is logged and treated as "nothing to check" rather than rethrown.
    /// </summary>
    private DateTime? TryGetRaNotAfter(CertificateAuthority ca)
    {
        // A whitespace-only PEM counts as absent, so it never reaches the parser or the warning
        // log.
        if (string.IsNullOrWhiteSpace(ca.ScepRaCertPem))
        {
            return null;
        }

        try
        {
            // Disposed at the end of the try; only the DateTime leaves this method.
            using var raCert = X509Certificate2.CreateFromPem(ca.ScepRaCertPem.AsSpan());
            // X509Certificate2.NotAfter is expressed in local time, hence the conversion before
            // comparing with the UTC CA expiry and clock.
            return raCert.NotAfter.ToUniversalTime();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to parse SCEP RA cert for CA {CaId}; skipping RA expiry check.", ca.Id);
            // Because the result is null, a bad RA PEM logs this warning on every tick until the
            // PEM is replaced or removed.
            return null;
        }
    }

    /// <summary>
    /// Picks the notification severity from the smallest enabled threshold the
    /// binding instant falls within. An instant at or past expiry is always
    /// Critical; instants inside no explicit tier fall back to Warning.
    /// </summary>
    private static AlertSeverity ResolveSeverity(double daysUntilExpiry, IReadOnlyList<AlertConfig> tiersAsc)
    {
        // Checked before the tiers, so an expired instant is Critical whatever severities the
        // tiers carry.
        if (daysUntilExpiry <= 0)
        {
            return AlertSeverity.Critical;
        }

        // The first tier whose threshold covers the instant wins, so the list must be in ascending
        // order for this to be the smallest one. Example: tiers 30 and 90 with 45 days left: 30
        // fails, 90 matches, and its severity is returned.
        foreach (var tier in tiersAsc)
        {
            if (daysUntilExpiry <= tier.ThresholdValue)
            {
                return tier.Severity;
            }
        }

        // Reached when the instant lies inside the scan window only because of the fallback days,
        // or when no tiers are enabled. Example: widest tier 90, fallback 120 and 100 days left
        // give Warning.
        return AlertSeverity.Warning;
    }

    /// <summary>
    /// Builds the CA-expiry notification: names the CA (flagging the internal
    /// Agent-Identity CA), the component that drives the expiry, and either the
    /// expiry date or the days remaining.
    /// </summary>
    private static Notification BuildNotification(
        CertificateAuthority ca,
        string component,
        AlertSeverity severity,
        double daysUntilExpiry,
        DateTime notAfter,
        DateTime now)
    {
        // Identify the CA by name; flag the singleton Agent-Identity CA so
        // an operator knows which trust anchor is at risk.
        var displayName = ca.IsAgentIdentityCa
            ? $"{ca.Name} (internal Agent Identity CA)"
            : ca.Name;

        string title;
        string message;
        // Same boundary as ResolveSeverity: exactly zero days left is worded as expired.
        if (daysUntilExpiry <= 0)
        {
            title = "CA has expired: " + displayName;
            message = $"The {component} for '{displayName}' expired on {notAfter:yyyy-MM-dd}. " +
                      "Renew or rotate it immediately — dependent certificates and agents may fail to validate.";
        }
        else
        {
            // Rounds up so any part of a day counts: 12.2 days left reads as 13 day(s). This
            // branch only sees positive values, so the result is at least 1.
            var daysRemaining = Math.Max(0, (int)Math.Ceiling(daysUntilExpiry));
            title = "CA nearing expiry: " + displayName;
            message = $"The {component} for '{displayName}' expires in {daysRemaining} day(s) on " +
                      $"{notAfter:yyyy-MM-dd}. Plan a renewal (same-key) or rotation (rekey) before it lapses.";
        }

        // CreatedAt is the tick's clock value, which is what the dedup window in RunOnceAsync
        // compares against on later ticks.
        return new Notification
        {
            EventType = AlertEventType.CaExpiryWarning,
            Severity = severity,
            Title = title,
            Message = message,
            RelatedResourceId = ca.Id,
            RelatedResourceType = "CertificateAuthority",
            CreatedAt = now
        };
    }
}
