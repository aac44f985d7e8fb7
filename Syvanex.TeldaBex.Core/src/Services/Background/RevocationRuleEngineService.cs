/*
 * Runs each configured revocation rule once per periodic tick. It reads all rules, writes a run
 * row for each rule it does not skip, dispatches on the rule's type string to a handler, and saves
 * the run's outcome and counters. Each handler picks certificates: expiring soon, bound to devices
 * silent past a fixed window, older than a maximum age, or tied to a directory account. Every
 * match goes to one action routine that revokes, suspends or raises a deduplicated alert, writing
 * certificate, revocation-history, notification and audit rows. The directory handler probes its
 * domain first and, during a long outage, places marked holds that a later reachable scan lifts
 * once the account is confirmed enabled. Two in-memory dictionaries on the instance persist across
 * ticks: the last scan time per rule and the resolved domain SIDs.
 */
using System.Text.Json;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Templates;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Fires configured <see cref="RevocationRule"/> rows on their
/// <see cref="PeriodicBackgroundServiceBase{TOptions}.TickInterval"/> cadence
/// and applies their <see cref="RevocationAction"/> to matched certificates.
/// One <see cref="RevocationRuleRun"/> row per per-rule invocation per tick.
/// </summary>
/// <remarks>
/// Handlers exist for <c>ExpiryApproachingAlert</c>, <c>DeviceHeartbeatExpired</c>,
/// <c>CertificateAgeLimit</c> and <c>ADUserDisabled</c>; <c>ManualHold</c> is
/// currently a no-op. Any other <c>RuleType</c> is logged and recorded as a run
/// that completed without doing anything. The engine never throws on unknown
/// <c>RuleType</c> values; an unfamiliar rule is a configuration drift
/// scenario, not a programming error.
/// </remarks>
public sealed class RevocationRuleEngineService : PeriodicBackgroundServiceBase<RevocationRuleEngineOptions>
{
    // ── v1.5.221 — hard-baked offline-lock rule ──────────────────────────────
    //
    // THE PROBLEM (shipped v1.5.219): the `DeviceHeartbeatExpired` check was
    // data-driven -- it read `Rule.ConfigJson.maxOfflineDays` and skipped the
    // tick unless the row was enabled and a positive day count was configured.
    // Both the seeded default AND the "Restore default" button in the
    // Revocation rules settings page left `ConfigJson` empty and
    // `IsEnabled = false`, so the offline-device lock was unreachable through
    // the standard UI flow. A fresh licensed install never auto-locked
    // offline devices.
    //
    // THE FIX: this branch is NOT data-driven. It reads zero admin-toggleable
    // state. ConfigJson is ignored. IsEnabled is ignored -- the check always
    // runs. The device-offline lock is a hard-baked security control that
    // always-on.
    //
    // THE 30-DAY WINDOW is intentionally NOT an appsetting and NOT appsettings
    // /env var driven. It is a compile-time constant below. Exposing it as a
    // configurable number re-creates the exact "is this set up or not"
    // ambiguity the fix removes.
    //
    // The audit entry written below identifies the fixed offline limit so the
    // audit log makes the always-on nature explicit.
    private const string HardBakedDeviceHeartbeatRuleType = "DeviceHeartbeatExpired";
    /// <summary>
    /// Subtracted from the clock's current time to give the heartbeat cut-off: any device whose
    /// last heartbeat is older than now minus 30 days counts as offline.
    /// </summary>
    private const int HardBakedOfflineDays = 30;

    private readonly ILogger<RevocationRuleEngineService> _logger;

    /// <summary>
    /// Prefix written into <c>RevocationComment</c> for holds placed because the
    /// AD domain was unreachable, so they can be told apart from other holds.
    /// </summary>
    internal const string AdOutageHoldMarker = "[ad-outage]";

    // v1.5.216 -- the engine only ever acted on WORKSTATION certs by virtue of
    // its relying-party keys (Device heartbeat / AD attributes / subject /
    // age). An Agent mTLS cert has NONE of those -- and critically carries no
    // device identity, so when its owning agent is decommissioned its device is
    // a tombstone and the heartbeat rule then REVOKED the cert as "offline".
    // The cert is long-lived by design (years). Exempt it from every per-cert
    // causal pass unless a FUTURE rule type is specifically designed to target
    // Agent certs.
    private static bool IsAgentMtls(IssuedCertificate cert) =>
        cert.TemplateId == BuiltInTemplates.AgentMtlsId;

    // Per-rule timestamp of the last AD scan, used to honour AdSyncIntervalSeconds.
    private readonly Dictionary<Guid, DateTime> _lastAdScanUtc = new();

    // Domain SID per (domain id, base DN, LDAP host).
    private readonly Dictionary<(Guid, string, string), string> _domainSidCache = new();

    /// <summary>
    /// The scope factory and options go straight to the base class, which supplies the scoped
    /// provider passed to RunOnceAsync. The logger is also kept in this class for its own log
    /// calls.
    /// </summary>
    public RevocationRuleEngineService(
        IServiceScopeFactory scopeFactory,
        IOptions<RevocationRuleEngineOptions> options,
        ILogger<RevocationRuleEngineService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Builds one context of repositories from the tick's scoped provider and walks every rule in
    /// the order the repository returns them. A disabled rule is skipped unless it is the
    /// device-offline type. Each rule that runs gets its run row saved before dispatch, so a rule
    /// that throws still has a row to mark failed. Ordinary exceptions are contained per rule and
    /// the loop moves on. Cancellation of this tick is recorded and rethrown.
    /// </summary>
    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var revocation = scoped.GetRequiredService<IRevocationRepository>();
        var rules = await revocation.GetAllRulesAsync(ct).ConfigureAwait(false);

        // With no rules, the tick returns before resolving any other service, so it writes no run
        // rows and logs no summary.
        if (rules.Count == 0)
        {
            _logger.LogDebug("RuleEngine tick: no revocation rules configured.");
            return;
        }

        // Built once per tick and shared by every rule in it, so all handlers in a tick work
        // through repositories from the same scope.
        var ctx = new RuleEngineContext(
            Certs: scoped.GetRequiredService<ICertificateRepository>(),
            Devices: scoped.GetRequiredService<IDeviceRepository>(),
            Revocation: revocation,
            Notifications: scoped.GetRequiredService<INotificationRepository>(),
            Audit: scoped.GetRequiredService<IAuditRepository>(),
            Clock: scoped.GetRequiredService<IClock>());

        // firedCount counts rules whose dispatch returned without throwing, including the no-op
        // ManualHold and unknown types. skippedCount counts only disabled skips. Example: rules A
        // enabled, B disabled, C disabled DeviceHeartbeatExpired, D enabled but throws, E unknown
        // type gives skipped 1 (B) and fired 3 (A, C, E). D appears in neither count.
        int firedCount = 0, skippedCount = 0;

        foreach (var rule in rules)
        {
            // Checked before the run row is created, so a cancelled tick leaves no
            // started-but-never-dispatched row for the next rule.
            ct.ThrowIfCancellationRequested();

            // v1.5.221: SKIP-BYPASS for the hard-baked device-offline
            // lock. The DeviceHeartbeatExpired check is always-on regardless
            // of what IsEnabled says -- see the comment block above
            // HardBakedDeviceHeartbeatRuleType. A fresh install or a
            // "Restore default" leaves the row IsEnabled = false (so the
            // operator's other toggles are off) but the device-offline lock
            // must remain active. The skip-bypass keeps that contract intact
            // even on rows seeded before v1.5.221 or carrying the original
            // IsEnabled=false default.
            if (!rule.IsEnabled && rule.RuleType != HardBakedDeviceHeartbeatRuleType)
            {
                // A skipped rule gets no run row at all, so run history shows only rules that were
                // dispatched.
                skippedCount++;
                continue;
            }

            // CompletedAt stays unset until dispatch finishes or fails. The handlers add their
            // counters to this same object while they work.
            var run = new RevocationRuleRun
            {
                RevocationRuleId = rule.Id,
                StartedAt = ctx.Clock.UtcNow,
            };
            // Saving the row first gives the later updates an existing row to write the outcome
            // and counters into.
            await revocation.AddRuleRunAsync(run, ct).ConfigureAwait(false);

            try
            {
                // Succeeded is set only when the handler returns normally. An early return inside
                // a handler, such as a skip for missing configuration, still counts as success.
                await DispatchAsync(rule, run, ctx, scoped, ct).ConfigureAwait(false);
                run.Succeeded = true;
                firedCount++;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Reached only when this tick's own token is cancelled. An
                // OperationCanceledException raised for any other reason falls to the general
                // catch below, is recorded as an ordinary failure, and the loop continues.
                run.Succeeded = false;
                run.ErrorMessage = "Cancelled";
                run.CompletedAt = ctx.Clock.UtcNow;
                await revocation.UpdateRuleRunAsync(run, ct).ConfigureAwait(false);
                // Rethrowing ends the tick, so rules after this one get no run row on this tick.
                throw;
            }
            catch (Exception ex)
            {
                // The exception message is stored on the run row. Counters the handler had already
                // incremented before throwing stay on the row and are saved by the update below.
                _logger.LogError(ex, "Revocation rule '{RuleType}' threw; continuing with remaining rules.", rule.RuleType);
                run.Succeeded = false;
                run.ErrorMessage = ex.Message;
            }

            // Shared completion for both success and ordinary failure. Only the cancellation path
            // above saves the row on its own and leaves by rethrowing.
            run.CompletedAt = ctx.Clock.UtcNow;
            await revocation.UpdateRuleRunAsync(run, ct).ConfigureAwait(false);
        }

        // Rules that threw are not counted separately. Their number is rules minus fired minus
        // skipped.
        _logger.LogInformation(
            "RuleEngine tick: rules={Total}, fired={Fired}, skippedDisabled={Skipped}",
            rules.Count, firedCount, skippedCount);
    }

    /// <summary>
    /// Per-rule dispatch by <c>RuleType</c>. <c>ManualHold</c> and unknown
    /// rule types only log and complete.
    /// </summary>
    private async Task DispatchAsync(
        RevocationRule rule, RevocationRuleRun run, RuleEngineContext ctx,
        IServiceProvider scoped, CancellationToken ct)
    {
        // C# string switching is ordinal and case-sensitive, so a RuleType that differs only in
        // letter case falls through to the default branch.
        switch (rule.RuleType)
        {
            case "ExpiryApproachingAlert":
                await RunExpiryApproachingAlertAsync(rule, run, ctx, ct).ConfigureAwait(false);
                break;

            // Uses the same constant as the skip gate in RunOnceAsync, so the one type allowed
            // through while disabled is also the one routed here.
            case HardBakedDeviceHeartbeatRuleType:
                await RunDeviceHeartbeatExpiredAsync(rule, run, ctx, ct)
                    .ConfigureAwait(false);
                break;

            case "CertificateAgeLimit":
                await RunCertificateAgeLimitAsync(rule, run, ctx, ct).ConfigureAwait(false);
                break;

            case "ADUserDisabled":
                await RunAdUserDisabledAsync(rule, run, ctx, scoped, ct).ConfigureAwait(false);
                break;

            case "ManualHold":
                // Returns normally, so the caller marks the run succeeded and counts it as fired
                // even though nothing was evaluated.
                _logger.LogDebug("ManualHold rule is currently a no-op (no hold-list source defined).");
                break;

            default:
                // An unknown type is logged but does not throw. It still gets a run row with
                // Succeeded true and zero counters.
                _logger.LogWarning(
                    "Unknown revocation rule type '{RuleType}' — skipping. " +
                    "Define a handler in RevocationRuleEngineService.DispatchAsync.",
                    rule.RuleType);
                break;
        }
    }

    // ── Rule handlers ─────────────────────────────────────────────────────────

    /// <summary>
    /// Applies the rule's action to every active cert whose <c>NotAfter</c> is
    /// inside the configured warning window.
    /// </summary>
    /// <remarks>
    /// v1.5.216 -- Agent mTLS certs are EXEMPT (<see cref="IsAgentMtls"/>). An
    /// Agent cert is long-lived (years) by design, so it never approaches its
    /// own 30-day expiry window in normal operation -- the rule has nothing
    /// useful to say about it. Exempting them explicitly keeps this rule's
    /// behaviour consistent with how this file treats Agent certs everywhere
    /// else.
    /// </remarks>
    private async Task RunExpiryApproachingAlertAsync(
        RevocationRule rule, RevocationRuleRun run, RuleEngineContext ctx, CancellationToken ct)
    {
        // An empty or malformed ConfigJson falls back to a 30-day threshold. A JSON object without
        // the property keeps the same 30-day default.
        var cfg = ParseConfig<ExpiryAlertConfig>(rule.ConfigJson, defaults: () => new ExpiryAlertConfig());
        var now = ctx.Clock.UtcNow;
        // Example: with WarningThresholdDays 14, any certificate the repository returns with
        // NotAfter before now plus 14 days is a candidate.
        var horizon = now.AddDays(cfg.WarningThresholdDays);

        var candidates = (await ctx.Certs.GetExpiringBeforeAsync(horizon, ct).ConfigureAwait(false))
            .Where(c => !IsAgentMtls(c))
            .ToList();
        // Set after the Agent mTLS filter, so exempted certificates never appear in this rule's
        // evaluated count.
        run.CertificatesEvaluated = candidates.Count;

        foreach (var cert in candidates)
        {
            ct.ThrowIfCancellationRequested();

            // No forced action, so rule.Action decides the outcome. An expiry rule set to
            // RevokeImmediate revokes with reason Superseded, while AlertOnly or AlertAndQueue
            // raises one deduplicated notification per certificate.
            await ApplyActionAsync(rule, cert,
                reason: RevocationReason.Superseded,
                explanation: $"Certificate {cert.SerialNumber} is within the {cfg.WarningThresholdDays}-day warning window.",
                run: run, ctx: ctx, ct: ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// "Device hasn't checked in within the offline window." For every
    /// device whose <c>LastHeartbeatAt</c> falls below the cut-off, revoke
    /// each still-Active cert bound to that device. Certs without a device
    /// affiliation are unaffected.
    /// </summary>
    /// <remarks>
    /// v1.5.221 — hard-baked, always-on. The configured rule's IsEnabled and
    /// ConfigJson values are ignored entirely; the 30-day window is a
    /// compile-time constant. The caller's skip-gate already lets this run
    /// even when IsEnabled = false (see RunOnceAsync). See the class-level
    /// comment for the full rationale.
    /// </remarks>
    private async Task RunDeviceHeartbeatExpiredAsync(
        RevocationRule rule, RevocationRuleRun run, RuleEngineContext ctx, CancellationToken ct)
    {
        var now = ctx.Clock.UtcNow;
        // Example: a device whose last heartbeat was 31 days ago is before the cut-off and is
        // stale. One seen 29 days ago is not.
        var cutoff = now.AddDays(-HardBakedOfflineDays);

        // Which devices count as inactive is decided by the repository. The explanation below
        // prints "never" when a returned device has no LastHeartbeatAt value.
        var stale = await ctx.Devices.GetInactiveHeartbeatAsync(cutoff, ct).ConfigureAwait(false);
        // With no stale device there is nothing to do, and the run keeps the counters it started
        // with.
        if (stale.Count == 0) return;

        foreach (var device in stale)
        {
            ct.ThrowIfCancellationRequested();

            // One certificate query per stale device, so the cost of this rule grows with the
            // number of offline devices.
            var certs = await ctx.Certs.GetByDeviceIdAsync(device.Id, ct).ConfigureAwait(false);
            foreach (var cert in certs)
            {
                // Only Active certificates are acted on. Already revoked or suspended certificates
                // on the device are left alone, and a later tick does not revoke them again.
                if (cert.Status != CertificateStatus.Active) continue;
                if (IsAgentMtls(cert)) continue; // v1.5.216 -- Agent mTLS certs are exempt.
                // The action is forced to RevokeImmediate whatever rule.Action says. Every
                // evaluated certificate is therefore revoked, and this rule's evaluated and
                // revoked counts always match.
                run.CertificatesEvaluated++;

                // The audit explanation names the offline window AND the
                // device identity, so a future operator reading the audit log
                // can attribute the revocation to the correct control.
                await ApplyActionAsync(rule, cert,
                    reason: RevocationReason.Superseded,
                    explanation:
                        $"Device '{device.Fqdn}' has not checked in since " +
                        $"{device.LastHeartbeatAt?.ToString("O") ?? "never"} " +
                        $"(exceeds the fixed {HardBakedOfflineDays}-day offline limit).",
                    run: run, ctx: ctx, ct: ct,
                    forceAction: RevocationAction.RevokeImmediate).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Certs older than <c>MaxAgeDays</c> are actioned. Active-only.
    /// </summary>
    /// <remarks>
    /// Agent mTLS certs are EXEMPT. An operator can lower <c>MaxAgeDays</c>
    /// for a "force rotation" posture — at which point this rule would
    /// otherwise tear down a healthy agent's identity, since the age clock
    /// starts at <c>IssuedAt</c>. Exempting Agent certs here closes that
    /// landmine.
    /// </remarks>
    private async Task RunCertificateAgeLimitAsync(
        RevocationRule rule, RevocationRuleRun run, RuleEngineContext ctx, CancellationToken ct)
    {
        // Falls back to a 397-day maximum age when ConfigJson is empty, malformed, or lacks the
        // property.
        var cfg = ParseConfig<CertificateAgeLimitConfig>(rule.ConfigJson, defaults: () => new CertificateAgeLimitConfig());
        var now = ctx.Clock.UtcNow;

        // We don't have a dedicated repo method for "active certs older than X";
        // GetByStatusAsync gives the right slice and we filter age in memory.
        var active = await ctx.Certs.GetByStatusAsync(CertificateStatus.Active, ct).ConfigureAwait(false);
        // Every Active certificate is loaded and its age is checked here, so the work grows with
        // the whole active estate rather than with the number of matches.
        foreach (var cert in active)
        {
            ct.ThrowIfCancellationRequested();
            if (IsAgentMtls(cert)) continue; // v1.5.216 -- see method XML-doc above.
            // Age is fractional days since IssuedAt. Example: with MaxAgeDays 397, a certificate
            // issued 400.5 days ago is actioned, one at 396.9 days is skipped, and one at exactly
            // 397.0 is actioned because only a smaller age skips.
            var ageDays = (now - cert.IssuedAt).TotalDays;
            // A MaxAgeDays of 0 or less makes every non-Agent Active certificate match.
            if (ageDays < cfg.MaxAgeDays) continue;

            // Unlike the expiry rule, the evaluated counter counts only certificates over the age
            // limit, not every one examined.
            run.CertificatesEvaluated++;
            // The outcome again follows rule.Action, with reason Superseded.
            await ApplyActionAsync(rule, cert,
                reason: RevocationReason.Superseded,
                explanation: $"Certificate exceeds the maximum allowed age of {cfg.MaxAgeDays} day(s); current age is {ageDays:F1} day(s).",
                run: run, ctx: ctx, ct: ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For every Active AD-backed certificate (one carrying an AD identity — SID,
    /// UPN or machine FQDN), probe its directory object in <c>AdUserDisabledConfig.AdDomainId</c>
    /// and action it when the object is disabled (or missing, when <c>ActOnNotFound</c>).
    /// Certificates with no AD identity are skipped — this rule is about directory
    /// accounts, not every cert.
    /// </summary>
    /// <remarks>
    /// <para><b>Matching.</b> A SID is only trusted inside the configured domain
    /// (its prefix must equal the domain's SID, cached in <see cref="_domainSidCache"/>);
    /// a SID from another domain yields <see cref="AdLookupResult.WrongDomain"/> and
    /// the cert is left alone. Certs without a SID are looked up by UPN, otherwise by
    /// machine FQDN.</para>
    /// <para><b>Outages.</b> An unreachable domain is tolerated for
    /// <c>AdOutageToleranceHours</c>; past that, and only when
    /// <c>SuspendCertsOnAdOutage</c> is set, the AD-backed certs are put on hold
    /// until the directory answers again.</para>
    /// </remarks>
    private async Task RunAdUserDisabledAsync(
        RevocationRule rule, RevocationRuleRun run, RuleEngineContext ctx,
        IServiceProvider scoped, CancellationToken ct)
    {
        // AdDomainId defaults to an empty Guid, so a rule with no usable ConfigJson always stops
        // at the check below. ActOnNotFound defaults to true.
        var cfg = ParseConfig<AdUserDisabledConfig>(rule.ConfigJson, defaults: () => new AdUserDisabledConfig());
        if (cfg.AdDomainId == Guid.Empty)
        {
            // Returning here leaves the run with no counters, and the caller still records it as
            // succeeded.
            _logger.LogWarning("ADUserDisabled rule '{Rule}': adDomainId not configured — skipping.", rule.RuleType);
            return;
        }

        // Resolved only for this rule type, from the tick's scope, so other handlers never need
        // these services.
        var adDomains = scoped.GetRequiredService<IAdDomainRepository>();
        var adLookup = scoped.GetRequiredService<IAdLookupService>();

        var domain = await adDomains.GetByIdAsync(cfg.AdDomainId, ct).ConfigureAwait(false);
        // No scan timestamp is stored on this path, so the next tick checks the domain again
        // rather than waiting out a sync interval.
        if (domain is null || !domain.IsEnabled)
        {
            _logger.LogWarning("ADUserDisabled rule '{Rule}': AD domain {DomainId} not found or disabled — skipping.", rule.RuleType, cfg.AdDomainId);
            return;
        }

        // v1.5.216 -- honour AdDomain.AdSyncIntervalSeconds: if (this rule ×
        // this domain) was last scanned less than the configured interval ago,
        // skip this tick. In-memory only -- a service restart resets the
        // per-rule timer, so the next tick re-scans.
        // Set to 0 to disable the gate (scan every tick).
        var intervalSec = domain.AdSyncIntervalSeconds;
        // The gate is keyed by rule id alone and measured with DateTime.UtcNow rather than
        // ctx.Clock. Example: with an interval of 3600 seconds, a scan 1200 seconds ago skips this
        // tick, while one 3700 seconds ago lets it run.
        if (intervalSec > 0 &&
            _lastAdScanUtc.TryGetValue(rule.Id, out var lastScan) &&
            (DateTime.UtcNow - lastScan) < TimeSpan.FromSeconds(intervalSec))
        {
            _logger.LogDebug(
                "ADUserDisabled rule '{Rule}': last scan {Last:o} is within " +
                "AdSyncIntervalSeconds={Seconds}s for domain '{Domain}' — skipping this tick.",
                rule.RuleType, lastScan, intervalSec, domain.Name);
            return;
        }
        // Stamped before the domain is probed. An unreachable probe, or a probe that throws, still
        // counts as a scan, and the next attempt waits a full interval.
        _lastAdScanUtc[rule.Id] = DateTime.UtcNow;

        var now = ctx.Clock.UtcNow;
        // The probe's message is used only in the tolerate-log line below.
        var (reachable, probeMessage) = await adLookup.TestConnectionAsync(domain, ct).ConfigureAwait(false);

        if (reachable)
        {
            // Healthy scan — record the contact, then settle any outage holds
            // this rule put down earlier.
            domain.LastSuccessfulAdContactAt = now;
            // Writing the contact time resets the outage clock that the unreachable branch
            // measures from.
            await adDomains.UpdateAsync(domain, ct).ConfigureAwait(false);
            // Holds are lifted before the Active list is read below. Any certificate reinstated
            // here is therefore in the Active set and gets evaluated again in this same scan.
            await LiftAdOutageHoldsAsync(rule, domain, adLookup, run, ctx, ct).ConfigureAwait(false);
        }
        else
        {
            // The directory did not answer. Treating every cert as "not found"
            // here would revoke the whole estate over a blip.

            if (!domain.LastSuccessfulAdContactAt.HasValue)
            {
                // First contact ever: start the clock now. No retroactive
                // judgement on a table that has never been verified.
                domain.LastSuccessfulAdContactAt = now;
                // Starting the clock at now makes outageFor zero. With AdOutageToleranceHours 0
                // and suspension enabled, even this first unreachable tick goes on to suspend,
                // because zero is not less than zero.
                await adDomains.UpdateAsync(domain, ct).ConfigureAwait(false);
            }

            // The Value access cannot fail here, because the branch above filled in a missing
            // contact time.
            var outageFor = now - domain.LastSuccessfulAdContactAt.Value;
            // A negative tolerance is clamped to zero. Example: a tolerance of 24 hours with the
            // last contact 30 hours ago gives an outage of 30 hours, which is past tolerance.
            var tolerance = TimeSpan.FromHours(Math.Max(0, domain.AdOutageToleranceHours));

            // Either condition is enough to tolerate. Suspension needs the flag set and the outage
            // to have reached the tolerance.
            if (!domain.SuspendCertsOnAdOutage || outageFor < tolerance)
            {
                // Tolerate: leave every certificate exactly as it is and try
                // again next tick. Nothing is revoked, suspended, or even
                // annotated -- an unanswerable directory is not evidence
                // about any individual account.
                _logger.LogWarning(
                    "ADUserDisabled rule '{Rule}': AD domain '{Domain}' unreachable for {Hours:F1}h " +
                    "(tolerance {Tolerance}h, suspendOnOutage={Enabled}) — skipping this scan without " +
                    "touching any certificate. {Probe}",
                    rule.RuleType, domain.Name, outageFor.TotalHours,
                    domain.AdOutageToleranceHours, domain.SuspendCertsOnAdOutage, probeMessage);
                // The run keeps zero counters on this path, and the caller marks it succeeded.
                return;
            }

            // Past tolerance and the operator asked us to suspend: put a hold
            // on the directory-backed certificates so an unverifiable fleet is
            // taken out of service WITHOUT the audit trail recording thousands
            // of permanent revocations. They are restored automatically on the
            // next tick that gets through.
            await SuspendForAdOutageAsync(rule, domain, outageFor, run, ctx, ct).ConfigureAwait(false);
            // No per-account lookups happen on this path. Because suspension selects only Active
            // certificates, later unreachable ticks hold only certificates that became Active in
            // the meantime, and existing holds are left as they are.
            return;
        }

        // Read after any lifting above, so this list reflects this tick's reinstatements.
        var active = await ctx.Certs.GetByStatusAsync(CertificateStatus.Active, ct).ConfigureAwait(false);
        var adBacked = active.Where(IsAdBacked).ToList();
        // Counts every directory-backed Active certificate, whether or not it is then acted on.
        run.CertificatesEvaluated = adBacked.Count;

        foreach (var cert in adBacked)
        {
            ct.ThrowIfCancellationRequested();
            // One directory query per certificate. A UPN or machine lookup that throws is not
            // caught here, so it ends the whole rule run as a failure.
            var (lookupResult, identity) = await LookUpCertificateIdentityAsync(
                adLookup, domain, cert, ct).ConfigureAwait(false);

            // Only Disabled always acts. NotFound acts when ActOnNotFound is true. Enabled,
            // WrongDomain, Error and any other result leave the certificate untouched.
            var actOnResult = lookupResult switch
            {
                AdLookupResult.Disabled => true,
                AdLookupResult.NotFound => cfg.ActOnNotFound,
                _ => false,
            };
            if (!actOnResult) continue;

            // The explanation names the SID, UPN or FQDN that was actually queried, so the audit
            // shows which identity decided the outcome.
            var reason = lookupResult == AdLookupResult.Disabled
                ? $"AD object '{identity}' is disabled."
                : $"AD object '{identity}' was not found in domain '{domain.Name}'.";

            // rule.Action decides the outcome. If it is Suspend, the hold's comment lacks the
            // outage marker, so LiftAdOutageHoldsAsync never lifts that hold.
            await ApplyActionAsync(rule, cert,
                reason: RevocationReason.PrivilegeWithdrawn,
                explanation: reason,
                run: run, ctx: ctx, ct: ct).ConfigureAwait(false);
            // This line also logs when an alert action returned early because a notification
            // already existed for the certificate.
            _logger.LogInformation("ADUserDisabled rule '{Rule}': {Action} cert {Serial} — {Reason}",
                rule.RuleType, rule.Action, cert.SerialNumber, reason);
        }
    }

    /// <summary>
    /// v1.5.222 — put an operational hold on every directory-backed certificate
    /// because the domain has been unreachable past its outage tolerance.
    /// <para>
    /// A suspension, not a revocation: the certs can no longer be verified against
    /// this directory, but nobody evaluated them — so they must not be recorded
    /// (or listed in a CRL) as individually judged-bad identities. The hold is
    /// lifted by <see cref="LiftAdOutageHoldsAsync"/> on the first reachable tick.
    /// </para>
    /// </summary>
    private async Task SuspendForAdOutageAsync(
        RevocationRule rule,
        AdDomain domain,
        TimeSpan outageFor,
        RevocationRuleRun run,
        RuleEngineContext ctx,
        CancellationToken ct)
    {
        // Only Active certificates are held. Certificates already suspended for any cause, or
        // revoked, are not touched.
        var active = await ctx.Certs.GetByStatusAsync(CertificateStatus.Active, ct).ConfigureAwait(false);
        var adBacked = active.Where(IsAdBacked).ToList();
        // Overwrites the counter with the number of certificates being held on this tick.
        run.CertificatesEvaluated = adBacked.Count;

        _logger.LogWarning(
            "ADUserDisabled rule '{Rule}': AD domain '{Domain}' unreachable for {Hours:F1}h, past its {Tolerance}h " +
            "tolerance — suspending {Count} certificate(s) that can no longer be verified.",
            rule.RuleType, domain.Name, outageFor.TotalHours, domain.AdOutageToleranceHours, adBacked.Count);

        // The reason carries the marker so the next reachable tick can find and
        // lift THIS rule's holds without touching holds placed for other causes.
        var explanation =
            $"{AdOutageHoldMarker} Active Directory domain '{domain.Name}' has been unreachable for " +
            $"{outageFor.TotalHours:F0}h, exceeding its {domain.AdOutageToleranceHours}h tolerance, so this " +
            "certificate's AD object could not be verified. The hold is lifted automatically once the " +
            "directory is reachable again and the object is confirmed present and enabled.";

        // Every certificate gets the same explanation. Its leading marker is what the ordinal
        // StartsWith test in LiftAdOutageHoldsAsync looks for.
        foreach (var cert in adBacked)
        {
            ct.ThrowIfCancellationRequested();
            // Suspend is forced whatever rule.Action says, so the outage path never revokes or
            // only alerts.
            await ApplyActionAsync(rule, cert,
                reason: RevocationReason.CertificateHold,
                explanation: explanation,
                run: run, ctx: ctx, ct: ct,
                forceAction: RevocationAction.Suspend).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// v1.5.222 — the directory answered: lift any <b>outage</b> holds this rule
    /// placed earlier, but only after confirming the certificate's account is
    /// actually there and enabled again. A reachable directory that still cannot
    /// confirm the account leaves the hold in place.
    /// </summary>
    private async Task LiftAdOutageHoldsAsync(
        RevocationRule rule,
        AdDomain domain,
        IAdLookupService adLookup,
        RevocationRuleRun run,
        RuleEngineContext ctx,
        CancellationToken ct)
    {
        // Loads every suspended certificate in the estate. The marker filter below narrows these
        // to outage holds.
        var suspended = await ctx.Certs.GetByStatusAsync(CertificateStatus.Suspended, ct).ConfigureAwait(false);
        // RevocationComment carries the outage marker for any hold this rule put
        // down, so holds placed for policy / manual reasons are left alone.
        var outageHolds = suspended
            .Where(c => c.RevocationComment?.StartsWith(AdOutageHoldMarker, StringComparison.Ordinal) == true)
            .ToList();
        // Returns before taking a timestamp, so a domain with no outstanding outage holds costs
        // one query.
        if (outageHolds.Count == 0) return;

        var now = ctx.Clock.UtcNow;
        var lifted = 0;

        foreach (var cert in outageHolds)
        {
            ct.ThrowIfCancellationRequested();
            // A marked hold on a certificate with no directory identity is never lifted by this
            // path on any tick.
            if (!IsAdBacked(cert))
            {
                // A software cert is verified by our own CA, not by this directory.
                continue;
            }

            // The marker does not record which rule or domain placed the hold. Every marked hold
            // is checked against this rule's domain.
            var (lookupResult, identity) = await LookUpCertificateIdentityAsync(
                adLookup, domain, cert, ct).ConfigureAwait(false);

            // Only a CONFIRMED present-and-enabled account earns a reinstatement.
            // Any other result means the reconnect has not been proven
            // genuine yet — the hold stays until a clean reading lands.
            if (lookupResult != AdLookupResult.Enabled) continue;

            // Clearing RevokedAt, RevocationReason and RevocationComment together returns the row
            // to a plain Active state. Clearing the comment also removes the marker, so the
            // certificate is not matched again.
            cert.Status = CertificateStatus.Active;
            cert.RevokedAt = null;
            cert.RevocationReason = null;
            cert.RevocationComment = null;
            await ctx.Certs.UpdateAsync(cert, ct).ConfigureAwait(false);

            // Close out the open suspension row so the history shows when the
            // hold began and when it ended.
            var holdRecord = (await ctx.Revocation.GetHistoryForCertAsync(cert.Id, ct).ConfigureAwait(false))
                .Where(r => r.IsSuspension && r.HoldLiftedAt is null)
                .OrderByDescending(r => r.RevokedAt)
                .FirstOrDefault();
            // The certificate is reinstated even when no open suspension record is found. Only the
            // history update is skipped.
            if (holdRecord is not null)
            {
                // Example: a hold recorded at 10:00 and lifted on a tick at 16:00 keeps RevokedAt
                // 10:00 and gains HoldLiftedAt 16:00.
                holdRecord.HoldLiftedAt = now;
                await ctx.Revocation.UpdateRevocationRecordAsync(holdRecord, ct).ConfigureAwait(false);
            }

            await ctx.Audit.AddAsync(new AuditLogEntry
            {
                EventType = "Certificate.Unsuspended",
                ActorIdentity = "system",
                ResourceId = cert.Id,
                ResourceType = nameof(IssuedCertificate),
                Description =
                    $"Certificate {cert.SerialNumber} hold lifted by rule '{rule.RuleType}': " +
                    $"AD domain '{domain.Name}' is reachable again and '{identity}' is present and enabled.",
                OccurredAt = now,
            }, ct).ConfigureAwait(false);
            // Counted only for the log line below. The run row has no counter for lifted holds.
            lifted++;
        }

        // Nothing is logged when marked holds exist but none could be confirmed.
        if (lifted > 0)
        {
            _logger.LogInformation(
                "ADUserDisabled rule '{Rule}': AD domain '{Domain}' reachable again — lifted {Count} outage hold(s).",
                rule.RuleType, domain.Name, lifted);
        }
    }

    /// <summary>
    /// True when a certificate is bound to a directory account and can therefore
    /// be verified against the AD domain's directory.
    /// </summary>
    private static bool IsAdBacked(IssuedCertificate c) =>
        !IsAgentMtls(c) &&
        (!string.IsNullOrWhiteSpace(c.AdSecurityIdentifier)
         || !string.IsNullOrWhiteSpace(c.UserPrincipalName)
         || !string.IsNullOrWhiteSpace(c.MachineFqdn));

    /// <summary>
    /// Resolve a cert to its AD object: by SID when the cert carries one (only
    /// inside the configured domain), otherwise by UPN, otherwise by machine FQDN.
    ///
    /// Result semantics: <see cref="AdLookupResult.Enabled"/>, <see cref="AdLookupResult.Disabled"/>,
    /// <see cref="AdLookupResult.NotFound"/>, <see cref="AdLookupResult.WrongDomain"/> when the
    /// SID belongs to another domain — or <see cref="AdLookupResult.Error"/> when the SID
    /// query itself threw.
    /// </summary>
    private async Task<(AdLookupResult Result, string Identity)> LookUpCertificateIdentityAsync(
        IAdLookupService adLookup, AdDomain domain, IssuedCertificate cert, CancellationToken ct)
    {
        // A SID takes precedence. A certificate carrying both a SID and a UPN is judged only by
        // the SID lookup.
        if (!string.IsNullOrWhiteSpace(cert.AdSecurityIdentifier))
        {
            var sid = cert.AdSecurityIdentifier;
            // The domain SID comes from the in-memory cache when present, so only the first lookup
            // per domain key queries the directory.
            var domainSid = await ResolveDomainSidAsync(adLookup, domain, ct).ConfigureAwait(false);
            // When the domain SID cannot be resolved, the membership test is skipped and the
            // certificate's SID is queried anyway.
            if (domainSid is not null && !SidBelongsToDomain(sid, domainSid))
            {
                _logger.LogDebug(
                    "ADUserDisabled: SID {Sid} does not belong to domain '{Domain}' (domain SID {DomainSid}) - " +
                    "skipping without querying.",
                    sid, domain.Name, domainSid);
                // Returning WrongDomain avoids a directory query, and the callers never act on or
                // lift a hold for this result.
                return (AdLookupResult.WrongDomain, sid);
            }

            try
            {
                // A null result means no object was found. Otherwise the object's Enabled flag
                // picks between Enabled and Disabled.
                var obj = await adLookup.LookupBySidAsync(
                    domain, sid, ct: ct).ConfigureAwait(false);
                return (obj is null ? AdLookupResult.NotFound
                        : obj.Enabled ? AdLookupResult.Enabled : AdLookupResult.Disabled,
                        sid);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation becomes Error, which neither triggers an
                // action nor lifts a hold. Cancellation still propagates to the caller.
                _logger.LogWarning(ex, "ADUserDisabled: SID lookup for {Sid} failed; skipping.", sid);
                return (AdLookupResult.Error, sid);
            }
        }

        // Reached only when there is no SID. The lookup service supplies the result value
        // directly.
        if (!string.IsNullOrWhiteSpace(cert.UserPrincipalName))
        {
            var lookup = await adLookup.LookupUserAsync(domain, cert.UserPrincipalName, ct: ct)
                                       .ConfigureAwait(false);
            return (lookup.Result, cert.UserPrincipalName);
        }

        // Both callers admit only certificates that pass IsAdBacked, so reaching this fallback
        // means MachineFqdn is not blank.
        var computerLookup = await adLookup.LookupComputerAsync(domain, cert.MachineFqdn, ct: ct)
                                           .ConfigureAwait(false);
        return (computerLookup.Result, cert.MachineFqdn);
    }

    private async Task<string?> ResolveDomainSidAsync(
        IAdLookupService adLookup, AdDomain domain, CancellationToken ct)
    {
        // BaseDn and LdapHost are upper-cased, so casing differences hit the same entry. Changing
        // the host or base DN creates a new key and a fresh query, and the old entry stays in the
        // dictionary.
        var key = (domain.Id, domain.BaseDn.ToUpperInvariant(), domain.LdapHost.ToUpperInvariant());
        if (_domainSidCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        // A null domain SID is not cached, so every lookup for that domain asks again until one
        // succeeds.
        var sid = await adLookup.GetDomainSidAsync(domain, ct).ConfigureAwait(false);
        if (sid is not null)
        {
            _domainSidCache[key] = sid;
        }
        return sid;
    }

    /// <summary>
    /// True when <paramref name="sid"/> (<c>S-1-5-21-X-Y-Z-RID</c>) belongs to the domain
    /// whose SID is <paramref name="domainSid"/> (<c>S-1-5-21-X-Y-Z</c>): the object's RID
    /// is the suffix after the domain-SID prefix.
    /// </summary>
    internal static bool SidBelongsToDomain(string sid, string domainSid)
    {
        // Example: for "S-1-5-21-X-Y-Z-1105" the last dash sits before "1105", and the prefix
        // "S-1-5-21-X-Y-Z" is compared with the domain SID, ignoring case. The domain SID itself
        // does not match, because dropping its last part leaves a shorter prefix.
        var lastDash = sid.LastIndexOf('-');
        // No dash at all gives -1, and a dash only in position 0 leaves an empty prefix. Both
        // count as not belonging to the domain.
        if (lastDash <= 0) return false;
        return sid.AsSpan(0, lastDash).Equals(domainSid.AsSpan(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Apply a matched rule's action to the certificate. <b>Never call this
    /// without prior confirmation that the cert is NOT Agent mTLS</b> — every
    /// per-cert causal rule-engine path goes through here.
    /// </summary>
    private async Task ApplyActionAsync(
        RevocationRule rule, IssuedCertificate cert,
        RevocationReason reason, string explanation,
        RevocationRuleRun run, RuleEngineContext ctx, CancellationToken ct,
        RevocationAction? forceAction = null)
    {
        var now = ctx.Clock.UtcNow;
        // A forced action from a caller takes precedence over the rule's configured action. The
        // device-offline and outage paths rely on this to always revoke or suspend.
        var action = forceAction ?? rule.Action;

        // An action value outside the three handled groups falls through without writing anything
        // or changing a counter.
        switch (action)
        {
            case RevocationAction.RevokeImmediate:
                // The certificate row is updated first, then the revocation record, the critical
                // notification and the audit entry are added, each as a separate call.
                cert.Status = CertificateStatus.Revoked;
                cert.RevokedAt = now;
                cert.RevocationReason = reason;
                // Mirror onto the cert row so GET /revocations/certificates surfaces the
                // human-readable explanation the operator sees in the dashboard.
                cert.RevocationComment = explanation;
                await ctx.Certs.UpdateAsync(cert, ct).ConfigureAwait(false);
                await ctx.Revocation.AddRevocationRecordAsync(new RevocationRecord
                {
                    IssuedCertificateId = cert.Id,
                    Reason = reason,
                    Comment = explanation, // Operator/system-readable explanation; surfaced in WoL register + audit UI.
                    TriggeredBy = rule.RuleType,
                    ActorIdentity = "system",
                    RevokedAt = now,
                    IsSuspension = false,
                }, ct).ConfigureAwait(false);
                await ctx.Notifications.SaveAsync(BuildCertRevokedNotification(cert, rule, now), ct).ConfigureAwait(false);
                await ctx.Audit.AddAsync(new AuditLogEntry
                {
                    EventType = "Certificate.Revoked",
                    ActorIdentity = "system",
                    ResourceId = cert.Id,
                    ResourceType = nameof(IssuedCertificate),
                    Description = $"Certificate {cert.SerialNumber} revoked by rule '{rule.RuleType}'. Reason: {reason}. {explanation}",
                    OccurredAt = now,
                }, ct).ConfigureAwait(false);
                // Counted once per revoked certificate. The caller then saves this counter when
                // the rule finishes.
                run.CertificatesRevoked++;
                break;

            case RevocationAction.Suspend:
                // The reason argument is ignored here. A suspension always records
                // CertificateHold, and RevokedAt marks when the hold began until it is lifted.
                cert.Status = CertificateStatus.Suspended;
                cert.RevokedAt = now;
                cert.RevocationReason = RevocationReason.CertificateHold;
                // Same mirror for suspensions (Reason='hold'), signposted with the outage
                // marker so the restoration path can tell this hold apart from any other.
                cert.RevocationComment = explanation;
                await ctx.Certs.UpdateAsync(cert, ct).ConfigureAwait(false);
                await ctx.Revocation.AddRevocationRecordAsync(new RevocationRecord
                {
                    IssuedCertificateId = cert.Id,
                    Reason = RevocationReason.CertificateHold,
                    Comment = explanation, // Operator/system-readable explanation; suspension history + UI.
                    TriggeredBy = rule.RuleType,
                    ActorIdentity = "system",
                    RevokedAt = now,
                    IsSuspension = true,
                }, ct).ConfigureAwait(false);
                await ctx.Notifications.SaveAsync(BuildCertSuspendedNotification(cert, rule, now), ct).ConfigureAwait(false);
                await ctx.Audit.AddAsync(new AuditLogEntry
                {
                    EventType = "Certificate.Suspended",
                    ActorIdentity = "system",
                    ResourceId = cert.Id,
                    ResourceType = nameof(IssuedCertificate),
                    Description = $"Certificate {cert.SerialNumber} suspended by rule '{rule.RuleType}'. {explanation}",
                    OccurredAt = now,
                }, ct).ConfigureAwait(false);
                // Counts holds placed this tick, whether from the outage path or a rule configured
                // to suspend.
                run.CertificatesSuspended++;
                break;

            case RevocationAction.AlertOnly:
            case RevocationAction.AlertAndQueue:
                // Avoid notification spamming: if the same cert already has a
                // RevocationRuleFired notification, don't add another.
                // The dashboard's "X active notifications" count would
                // otherwise grow unboundedly with each tick.
                var existing = await ctx.Notifications.GetLatestForResourceAsync(
                    cert.Id, AlertEventType.RevocationRuleFired, ct).ConfigureAwait(false);
                // Any earlier RevocationRuleFired notification for the certificate, from any rule,
                // suppresses a new one. AlertsRaised is then not incremented, and AlertOnly and
                // AlertAndQueue behave the same here.
                if (existing is not null)
                {
                    return;
                }

                // Saved only when no earlier notification exists, so each certificate gets at most
                // one rule-fired notification across ticks.
                await ctx.Notifications.SaveAsync(BuildRuleFiredNotification(rule, cert, now), ct).ConfigureAwait(false);
                run.AlertsRaised++;
                break;
        }
    }

    private static Notification BuildRuleFiredNotification(
        RevocationRule rule, IssuedCertificate cert, DateTime now)
    {
        // The displayed identity prefers MachineFqdn, then UserPrincipalName, then SubjectDn. An
        // empty string counts as absent.
        var identity = !string.IsNullOrEmpty(cert.MachineFqdn) ? cert.MachineFqdn
                     : !string.IsNullOrEmpty(cert.UserPrincipalName) ? cert.UserPrincipalName
                     : cert.SubjectDn;
        // Raised at Warning severity. The message includes the certificate's NotAfter date so the
        // reader can judge urgency.
        return new Notification
        {
            EventType = AlertEventType.RevocationRuleFired,
            Severity = AlertSeverity.Warning,
            Title = $"Rule '{rule.RuleType}' fired: {identity}",
            Message = $"Certificate {cert.SerialNumber} ({identity}) matched revocation rule '{rule.RuleType}'. " +
                      $"Expires {cert.NotAfter:yyyy-MM-dd}.",
            RelatedResourceId = cert.Id,
            RelatedResourceType = nameof(IssuedCertificate),
            CreatedAt = now,
        };
    }

    private static Notification BuildCertRevokedNotification(
        IssuedCertificate cert, RevocationRule rule, DateTime now)
    {
        // The identity is picked in the same preference order as the rule-fired notification.
        var identity = !string.IsNullOrEmpty(cert.MachineFqdn) ? cert.MachineFqdn
                     : !string.IsNullOrEmpty(cert.UserPrincipalName) ? cert.UserPrincipalName
                     : cert.SubjectDn;
        // Marked Critical because it reports a revocation rather than a warning.
        return new Notification
        {
            EventType = AlertEventType.CertRevoked,
            Severity = AlertSeverity.Critical,
            Title = $"Certificate revoked: {identity}",
            Message = $"Certificate {cert.SerialNumber} ({identity}) was revoked by rule '{rule.RuleType}'.",
            RelatedResourceId = cert.Id,
            RelatedResourceType = nameof(IssuedCertificate),
            CreatedAt = now,
        };
    }

    private static Notification BuildCertSuspendedNotification(
        IssuedCertificate cert, RevocationRule rule, DateTime now)
    {
        // The identity is picked in the same preference order as the other notifications.
        var identity = !string.IsNullOrEmpty(cert.MachineFqdn) ? cert.MachineFqdn
                     : !string.IsNullOrEmpty(cert.UserPrincipalName) ? cert.UserPrincipalName
                     : cert.SubjectDn;
        // A hold is reported at Warning severity, one step below a revocation.
        return new Notification
        {
            EventType = AlertEventType.CertSuspended,
            Severity = AlertSeverity.Warning,
            Title = $"Certificate suspended: {identity}",
            Message = $"Certificate {cert.SerialNumber} ({identity}) was placed on hold by rule '{rule.RuleType}'.",
            RelatedResourceId = cert.Id,
            RelatedResourceType = nameof(IssuedCertificate),
            CreatedAt = now,
        };
    }

    /// <summary>
    /// Turns a rule's ConfigJson into its config shape. Null, blank, the literal JSON null, and
    /// JSON that cannot be parsed all yield the defaults factory's object.
    /// </summary>
    private T? ParseConfig<T>(string? configJson, Func<T> defaults) where T : class
    {
        // A blank value never reaches the deserializer, so it produces no warning.
        if (string.IsNullOrWhiteSpace(configJson)) return defaults();
        try
        {
            // Property names match regardless of case, so "warningThresholdDays" binds. Properties
            // missing from the JSON keep the initializer values.
            return JsonSerializer.Deserialize<T>(configJson, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            }) ?? defaults();
        }
        catch (JsonException ex)
        {
            // A type mismatch, such as a string where a number is expected, also lands here. The
            // raw ConfigJson is written into the log.
            _logger.LogWarning(ex, "Malformed ConfigJson for a revocation rule; falling back to defaults. ConfigJson: {ConfigJson}", configJson);
            return defaults();
        }
    }

    // ── per-rule config shapes ───────────────────────────────────────────────
    private sealed class ExpiryAlertConfig
    {
        /// <summary>
        /// The default 30-day window applies whenever ConfigJson is missing or fails to parse.
        /// </summary>
        public int WarningThresholdDays { get; set; } = 30;
    }

    private sealed class CertificateAgeLimitConfig
    {
        /// <summary>
        /// The default 397-day maximum age applies whenever ConfigJson is missing or fails to
        /// parse.
        /// </summary>
        public int MaxAgeDays { get; set; } = 397;
    }

    private sealed class AdUserDisabledConfig
    {
        /// <summary>
        /// The empty Guid is the "not configured" value that makes the directory handler return
        /// early.
        /// </summary>
        public Guid AdDomainId { get; set; } = Guid.Empty;
        /// <summary>
        /// With the default of true, an account the directory cannot find is acted on just like a
        /// disabled one.
        /// </summary>
        public bool ActOnNotFound { get; set; } = true;
    }

    /// <summary>
    /// Limited-form context bag passed to every handler. Carries the
    /// repository/service union the engine touches today. Future per-rule
    /// handlers add fields here rather than parameterising every method.
    /// </summary>
    private sealed record RuleEngineContext(
        ICertificateRepository Certs,
        IDeviceRepository Devices,
        IRevocationRepository Revocation,
        INotificationRepository Notifications,
        IAuditRepository Audit,
        IClock Clock);
}
