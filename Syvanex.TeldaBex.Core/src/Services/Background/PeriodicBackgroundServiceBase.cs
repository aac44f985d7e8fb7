/*
 * Runs a subclass's per-tick work on a PeriodicTimer inside a BackgroundService. ExecuteAsync
 * first honours the Enabled flag, then opens a short-lived scope so the subclass can supply an
 * interval override. It runs one tick immediately and another after each interval, each in its own
 * async DI scope that is disposed when the tick ends. Tick exceptions are logged and swallowed,
 * and host cancellation ends the loop through the cancellation filters or SafeWaitAsync. The
 * internal ForTest methods call the two subclass hooks directly.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Common scaffold for TeldaBex <see cref="BackgroundService"/>s that run a single unit of
/// work on a fixed cadence. Centralises exception isolation, PeriodicTimer lifecycle,
/// and graceful shutdown so each concrete service only implements the per-tick logic.
/// </summary>
/// <typeparam name="TOptions">Concrete options type — must implement <see cref="IPeriodicBackgroundOptions"/>.</typeparam>
public abstract class PeriodicBackgroundServiceBase<TOptions> : BackgroundService
    where TOptions : class, IPeriodicBackgroundOptions
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IOptions<TOptions> _options;
    private readonly ILogger _logger;
    private readonly string _serviceName;

    /// <summary>
    /// The per-tick work. Called from inside an isolated catch block: any thrown exception
    /// is logged and the next tick still fires, so a single bad run never kills the host.
    /// The <paramref name="scopedServices"/> are owned by the loop and disposed after each
    /// tick — concrete services must not capture them across ticks.
    /// </summary>
    protected abstract Task RunOnceAsync(IServiceProvider scopedServices, CancellationToken ct);

    protected PeriodicBackgroundServiceBase(
        IServiceScopeFactory scopeFactory,
        IOptions<TOptions> options,
        ILogger logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // GetType() returns the concrete subclass, so log lines name e.g. PortalCsrExpiryService
        // rather than the base class.
        _serviceName = GetType().Name;
    }

    /// <summary>
    /// Test-only seam that runs one tick of the concrete service's work without standing
    /// up the full loop, so tests can assert side effects deterministically.
    /// </summary>
    internal Task RunOnceForTestAsync(IServiceProvider serviceProvider, CancellationToken ct = default)
        => RunOnceAsync(serviceProvider, ct);

    /// <summary>
    /// Test-only seam around <see cref="ResolveIntervalOverrideAsync"/>.
    /// </summary>
    internal Task<TimeSpan?> ResolveIntervalOverrideForTestAsync(
        IServiceProvider serviceProvider, CancellationToken ct = default)
        => ResolveIntervalOverrideAsync(serviceProvider, ct);

    /// <summary>
    /// Optional hook called once at startup BEFORE <see cref="RunOnceAsync"/> or the
    /// PeriodicTimer loop. If it returns a positive <see cref="TimeSpan"/>, the scaffold
    /// uses that as the tick interval for THIS run instead of the interval carried on the
    /// options bag. Used by services that store their interval out-of-band (e.g. a
    /// database row), so an operator-edited interval takes effect on restart.
    /// </summary>
    /// <remarks>
    /// Default implementation returns null (= use the options-bag interval). Failures are
    /// logged and ignored so a transient DB error here can never take the host down — the
    /// service falls back to <see cref="IPeriodicBackgroundOptions.IntervalSeconds"/>.
    /// </remarks>
    protected virtual Task<TimeSpan?> ResolveIntervalOverrideAsync(
        IServiceProvider scopedServices, CancellationToken ct)
        => Task.FromResult<TimeSpan?>(null);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // A zero or negative IntervalSeconds is clamped to one second, since PeriodicTimer rejects
        // a non-positive period.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _options.Value.IntervalSeconds));
        if (!_options.Value.Enabled)
        {
            _logger.LogInformation("{Service} disabled by configuration; will not run.", _serviceName);
            return;
        }

        // A positive stored interval override wins over the options-bag value.
        try
        {
            await using var setupScope = _scopeFactory.CreateAsyncScope();
            var resolved = await ResolveIntervalOverrideAsync(setupScope.ServiceProvider, ct);
            if (resolved is { } t && t > TimeSpan.Zero)
            {
                interval = t;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the host's token ends the service here. Any other exception,
            // including a cancellation not tied to ct, falls to the warning below and leaves the
            // options interval in place.
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "{Service} failed to resolve its DB-backed interval override; using the configured default.",
                _serviceName);
        }

        _logger.LogInformation(
            "{Service} starting; intervalSeconds={IntervalSeconds}",
            _serviceName, interval.TotalSeconds);

        // The interval stays fixed for this run, so a changed override or option takes effect only
        // on the next start.
        using var timer = new PeriodicTimer(interval);

        // A do-while runs the first tick right at startup instead of after one interval.
        do
        {
            try
            {
                await using var scope = _scopeFactory.CreateAsyncScope();
                await RunOnceAsync(scope.ServiceProvider, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation raised while the host is stopping ends the loop. A cancellation
                // while ct is still live is treated as an ordinary failure below.
                break;
            }
            catch (Exception ex)
            {
                // The exception is swallowed so the loop continues, and the next tick gets a fresh
                // scope.
                _logger.LogError(ex, "{Service} tick failed; will retry next interval.", _serviceName);
            }
        }
        while (await SafeWaitAsync(timer, ct));

        _logger.LogInformation("{Service} stopping.", _serviceName);
    }

    /// <summary>
    /// Turns the cancellation thrown by WaitForNextTickAsync at shutdown into false, so the loop
    /// exits normally and the stopping message is logged. If a tick outlasts the interval, the next
    /// wait completes at once, and missed ticks are not queued up.
    /// </summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
