/*
 * Reloads the cache of revoked agent certificate serials through IAgentIdentityCaService on each
 * tick. The periodic base provides the timing, with a 60-second default interval, and the job can
 * be turned off through Enabled.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Core.Services.Background;

// Periodic background tick that refreshes the cache of revoked agent cert serials.
public sealed class AgentRevocationCacheRefreshOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Same path as the section these options are bound to in AddTeldaBexBackgroundServices.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:AgentRevocationCacheRefresh";

    public bool Enabled { get; set; } = true;
    public int  IntervalSeconds { get; set; } = 60;
}

public sealed class AgentRevocationCacheRefreshService
    : PeriodicBackgroundServiceBase<AgentRevocationCacheRefreshOptions>
{
    private readonly ILogger<AgentRevocationCacheRefreshService> _logger;

    public AgentRevocationCacheRefreshService(
        IServiceScopeFactory scopeFactory,
        IOptions<AgentRevocationCacheRefreshOptions> options,
        ILogger<AgentRevocationCacheRefreshService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var ca = scoped.GetRequiredService<IAgentIdentityCaService>();
        // Exceptions from the refresh are not caught here and pass out of RunOnceAsync.
        await ca.RefreshRevokedSerialsAsync(ct);
        _logger.LogDebug("AgentRevocationCacheRefresh tick: revoked-serial cache refreshed.");
    }
}
