/*
 * Runs queued certificate deployments on a short fixed cadence: each tick resolves the deployment
 * service from that tick's scope and lets it process whatever is pending. The class holds no state
 * of its own. Options and scheduling go to the base class, and every tick gets fresh scoped
 * dependencies, so nothing resolved on one tick is reused on the next. Ordering, batching, retries
 * and failure handling all live in ProcessPendingDeploymentsAsync.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Tunables for <see cref="DeploymentJobRunnerService"/>. Use
/// <see cref="SectionName"/> (<c>TeldaBex:Background:DeploymentJobRunner</c>) in
/// host configuration to override at runtime. Defaults are 3 seconds — fast
/// enough that a queued job is picked up within a heartbeat window, slow
/// enough that an idle agent's DB cost is bounded.
/// </summary>
public sealed class DeploymentJobRunnerOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Colon-separated key path under which host configuration overrides these options.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:DeploymentJobRunner";

    /// <summary>
    /// Kill-switch. <c>false</c> means the host registration guard in
    /// <c>AddTeldaBexCore</c> won't instantiate this service at all.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Wake interval, in seconds. Small default (3s) means a queued deployment
    /// gets its first attempt within one heartbeat of the operator clicking
    /// Deploy, while still being roomy enough not to materially impact an
    /// idle host's DB.
    /// </summary>
    public int IntervalSeconds { get; set; } = 3;
}

/// <summary>
/// Hosted service that drives <see cref="IDeploymentService.ProcessPendingDeploymentsAsync"/>.
///
/// On each tick it opens a fresh DI scope via
/// <see cref="PeriodicBackgroundServiceBase{TOptions}"/> and resolves
/// <see cref="IDeploymentService"/> — the service owns the scoped repositories
/// and provider and never holds onto either across ticks (a long-lived
/// scoped consumer would otherwise capture the first scope's lifetime and
/// return stale EF change-tracker state on every subsequent tick).
///
/// Per-tick work:
/// <list type="number">
///   <item>Bail early if this is a standalone host (no agent channel) — the
///         service skips the DB query rather than emitting a per-tick noop.</item>
///   <item>Pull every pending deployment, in <c>CreatedAt</c>-ascending order.</item>
///   <item>Dispatch each one with the configured
///         <see cref="DeploymentOptions.BatchSize"/> cap.</item>
///   <item>Mark each delivered as Dispatched, leaving retry-eligible jobs in
///         Pending and escalating the rest to Failed.</item>
/// </list>
///
/// This is the wiring that gives the Nagios profile its end-to-end loop:
///   1. Certificate renewed via Nagios connector → a new Pending
///      <c>CertificateDeployment</c> is queued against the issued cert.
///   2. This service, on its next tick, dispatches it over the agent channel
///      to the SSH target device.
///   3. The Python agent on the target receives the bundle, runs the shipped
///      deploy script, and reports Succeeded/Failed back.
///   4. On Succeeded, the UI shows the green Deployed badge.
///
/// Failure modes the service handles explicitly:
///   <list type="bullet">
///     <item><description>Standalone host (no agent channel) — early return
///       with a debug log so the worker is silent on hosts where deployment
///       won't ever fire.</description></item>
///     <item><description>Device has no Hub-issued agent identity cert yet —
///       that deployment escalates to Failed with a clear reason and the tick
///       continues with the next job.</description></item>
///     <item><description>Channel send error for one target — the deployment
///       escalates to Failed and the tick continues with the rest of the
///       batch.</description></item>
///   </list>
/// </summary>
public sealed class DeploymentJobRunnerService : PeriodicBackgroundServiceBase<DeploymentJobRunnerOptions>
{
    /// <summary>
    /// No fields: the logger and options are only passed to the base, since RunOnceAsync needs
    /// nothing beyond the scope it is given.
    /// </summary>
    public DeploymentJobRunnerService(
        IServiceScopeFactory scopeFactory,
        IOptions<DeploymentJobRunnerOptions> options,
        ILogger<DeploymentJobRunnerService> logger)
        : base(scopeFactory, options, logger)
    {
    }

    /// <summary>
    /// Not async: the service's task is returned as is, so the caller's await observes completion,
    /// cancellation and any exception directly.
    /// </summary>
    protected override Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        // Resolved on every call from the tick's scope and never cached, so each tick starts with
        // its own repositories.
        var deployment = scoped.GetRequiredService<IDeploymentService>();
        return deployment.ProcessPendingDeploymentsAsync(ct);
    }
}
