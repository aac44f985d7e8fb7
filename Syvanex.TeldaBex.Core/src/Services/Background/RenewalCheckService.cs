/*
 * Raises expiry alerts for issued certificates and marks expired ones, once per run. Each run gets
 * the templates and the CertExpiryWarning severity tiers, then queries certificates expiring
 * before the widest renewal threshold. Each candidate is then either expired, skipped as out of
 * range or already alerted, or given a new notification. ResolveThresholdDays reads the
 * per-template threshold, ResolveSeverity maps the remaining days to a tier, and BuildNotification
 * formats the alert. The one-shot fallback warning flag is the only state kept across runs.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Templates;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Periodic service that scans <see cref="CertificateStatus.Active"/> certificates
/// issued by enrollment templates and raises <see cref="AlertEventType.CertExpiryWarning"/>
/// notifications when they cross their per-template <c>RenewalThresholdDays</c>.
///
/// Five tightly-scoped behaviours:
/// <list type="number">
///   <item>Enumerate templates; pick up the per-template renewal threshold (fall back to
///     <see cref="RenewalCheckOptions.FallbackRenewalThresholdDays"/> when missing).</item>
///   <item>Query only certs in potential breach (NotAfter &lt;= now + max(thresholds)).</item>
///   <item>Raise a notification per cert in breach; severity is driven by the
///     <c>CertExpiryWarning</c> tiers configured in <c>alert_config</c>.</item>
///   <item>Dedupe across ticks: suppress if a notification with the same-or-higher
///     severity already exists for this certificate.</item>
///   <item>Transition certs whose NotAfter has already passed to
///     <see cref="CertificateStatus.Expired"/> once (subsequent ticks see them as
///     non-Active and skip them).</item>
/// </list>
///
/// Does NOT revoke or deploy.
/// </summary>
public sealed class RenewalCheckService : PeriodicBackgroundServiceBase<RenewalCheckOptions>
{
    private readonly ILogger<RenewalCheckService> _logger;
    /// <summary>
    /// Snapshot of the options taken once at construction; later changes to the bound value are not
    /// seen here.
    /// </summary>
    private readonly RenewalCheckOptions _options;
    /// <summary>
    /// 0 until the fallback warning is logged, then 1 for the life of this instance; written only
    /// through Interlocked.
    /// </summary>
    private int _fallbackWarned;

    public RenewalCheckService(
        IServiceScopeFactory scopeFactory,
        IOptions<RenewalCheckOptions> options,
        ILogger<RenewalCheckService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        // Repositories and clock come from the provider handed to this run, not from the
        // constructor.
        var certs = scoped.GetRequiredService<ICertificateRepository>();
        var templates = scoped.GetRequiredService<ITemplateRepository>();
        var notifications = scoped.GetRequiredService<INotificationRepository>();
        var alertConfigs = scoped.GetRequiredService<IAlertConfigRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        // One instant is used for the expiry test, the cutoff, the day counts and CreatedAt, so
        // all decisions in a run agree.
        var now = clock.UtcNow;

        // Pull templates once per tick.
        var templateList = await templates.GetAllAsync(ct);
        // ToDictionary throws if two templates share an Id.
        var templateById = templateList.ToDictionary(t => t.Id);

        // Severity tiers sorted ascending by threshold, so the first tier whose threshold
        // is >= daysRemaining wins (warning catches the widest net, escalating to Critical).
        var severityTiers = await alertConfigs.GetEnabledByEventTypeAsync(
            AlertEventType.CertExpiryWarning, ct);

        // Pull the superset query: certs whose NotAfter is within the max threshold of
        // any template. Repositories bound queries only to Active status, so the lower
        // bound isn't needed.
        var maxThresholdDays = templateList.Count > 0
            ? Math.Max(_options.FallbackRenewalThresholdDays,
                       templateList.Max(t => t.RenewalThresholdDays))
            : _options.FallbackRenewalThresholdDays;
        // Example: fallback 30 and template thresholds 14 and 60 give 60, so the cutoff is now
        // plus 60 days; with no templates it is now plus 30.
        var cutoff = now.AddDays(maxThresholdDays);
        var candidatesQuery = await certs.GetExpiringBeforeAsync(cutoff, ct);
        // Certificates on BuiltInTemplates.AgentMtlsId are dropped here, so they are never
        // expired, alerted or counted.
        var candidates = candidatesQuery
            .Where(c => c.TemplateId != BuiltInTemplates.AgentMtlsId)
            .ToList();

        // Returning early skips the summary log, leaving only this debug line.
        if (candidates.Count == 0)
        {
            _logger.LogDebug(
                "RenewalCheck tick: maxThresholdDays={Max}, candidates=0", maxThresholdDays);
            return;
        }

        var expired = 0;
        var raised = 0;
        var skipped = 0;

        foreach (var cert in candidates)
        {
            // Cancellation is checked per certificate; updates and notifications saved before it
            // stay saved.
            ct.ThrowIfCancellationRequested();

            // Expiry is tested before the template lookup, so an expired certificate is
            // transitioned whatever its threshold. NotAfter equal to now is not expired and
            // continues with 0 days left.
            if (cert.NotAfter < now)
            {
                // Single-shot transition: after this, the cert isn't Active, so we
                // won't re-see it on the next tick.
                cert.Status = CertificateStatus.Expired;
                await certs.UpdateAsync(cert, ct);
                expired++;
                _logger.LogInformation(
                    "Certificate {Serial} expired (NotAfter={NotAfter:O}); transitioned to Expired.",
                    cert.SerialNumber, cert.NotAfter);
                continue;
            }

            var threshold = ResolveThresholdDays(cert.TemplateId, templateById);
            // The query used the widest threshold, so a certificate on a stricter template can
            // land here. Example: max 60, template 14, 20 days left gives skipped.
            if (cert.NotAfter > now.AddDays(threshold))
            {
                // Shouldn't normally land here (query bounds by max threshold), but guards
                // against clock skew / template edits mid-tick.
                skipped++;
                continue;
            }

            // Fractional days, e.g. 5.2, are kept for tier matching and rounded only for display.
            var daysUntilExpiry = (cert.NotAfter - now).TotalDays;
            var severity = ResolveSeverity(daysUntilExpiry, severityTiers);

            // Dedup: if we've already notified about this cert at equal-or-higher severity,
            // suppress. A fresh tick at a lower severity falls here too in reverse — the
            // engine only ever escalates.
            var existing = await notifications.GetLatestForResourceAsync(
                cert.Id, AlertEventType.CertExpiryWarning, ct);
            // With no earlier notification the alert is always raised; otherwise it is raised only
            // when the new severity's enum value is greater than the stored one.
            if (existing is not null && severity <= existing.Severity)
            {
                skipped++;
                continue;
            }

            await notifications.SaveAsync(
                BuildNotification(cert, severity, daysUntilExpiry, now), ct);
            raised++;

            _logger.LogDebug(
                "CertExpiryWarning raised for {Serial}: daysUntilExpiry={Days:F1}, severity={Severity}",
                cert.SerialNumber, daysUntilExpiry, severity);
        }

        _logger.LogInformation(
            "RenewalCheck tick: candidates={Candidates}, expired={Expired}, raised={Raised}, skipped={Skipped}",
            candidates.Count, expired, raised, skipped);
    }

    /// <summary>
    /// Look up the cert's source template to get the per-cert renewal threshold.
    /// Falls back to the global default (and logs a one-shot warning) when the
    /// template has been deleted or the cert was issued without one.
    /// </summary>
    private int ResolveThresholdDays(
        Guid? templateId,
        IReadOnlyDictionary<Guid, CertificateTemplate> templateById)
    {
        // A null TemplateId and an Id absent from the dictionary both fall through to the
        // fallback.
        if (templateId is not null && templateById.TryGetValue(templateId.Value, out var tpl))
            return tpl.RenewalThresholdDays;

        // Exchange returns the previous value, so only the first fallback in the instance's
        // lifetime logs; later fallbacks stay silent.
        if (Interlocked.Exchange(ref _fallbackWarned, 1) == 0)
        {
            _logger.LogWarning(
                "Certificate references missing template {TemplateId}; using fallback " +
                "renewal threshold of {Days} days. This means a template was deleted " +
                "while certs still referenced it.",
                templateId, _options.FallbackRenewalThresholdDays);
        }
        return _options.FallbackRenewalThresholdDays;
    }

    /// <summary>
    /// Pick the first tier (ascending) whose threshold covers the remaining days.
    /// Falls back to <see cref="AlertSeverity.Warning"/> when no tier covers them.
    /// </summary>
    private static AlertSeverity ResolveSeverity(
        double daysUntilExpiry,
        IReadOnlyList<AlertConfig> tiersAsc)
    {
        // The first tier in list order whose ThresholdValue is at least the days left wins, so the
        // result depends on the order the repository returns. Example, tiers 7 Critical then 30
        // Warning: 5.2 days gives Critical, 20 gives Warning.
        foreach (var tier in tiersAsc)
            if (daysUntilExpiry <= tier.ThresholdValue)
                return tier.Severity;

        // An empty tier list, or days beyond every tier, such as 45 against 7 and 30, still yields
        // Warning.
        return AlertSeverity.Warning;
    }

    private static Notification BuildNotification(
        IssuedCertificate cert,
        AlertSeverity severity,
        double daysUntilExpiry,
        DateTime now)
    {
        // Ceiling so "5.2 days until expiry" reads as "in 6 day(s)" rather than "in 5".
        var daysDisplay = Math.Max(0, (int)Math.Ceiling(daysUntilExpiry));

        // Pick the identity field with the most platform context — FQDN first, then UPN,
        // then Subject DN as a last resort.
        var who = !string.IsNullOrEmpty(cert.MachineFqdn) ? cert.MachineFqdn
                : !string.IsNullOrEmpty(cert.UserPrincipalName) ? cert.UserPrincipalName
                : cert.SubjectDn;

        // CreatedAt is the run's instant rather than the save time, and RelatedResourceId is what
        // the dedup lookup later matches on.
        return new Notification
        {
            EventType = AlertEventType.CertExpiryWarning,
            Severity = severity,
            Title = $"Certificate nearing expiry: {who}",
            Message = $"Certificate {cert.SerialNumber} ({who}) expires in {daysDisplay} day(s) " +
                      $"on {cert.NotAfter:yyyy-MM-dd}.",
            RelatedResourceId = cert.Id,
            RelatedResourceType = "IssuedCertificate",
            CreatedAt = now
        };
    }
}
