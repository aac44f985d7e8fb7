/*
 * Runs scheduled deployment windows on a fixed cadence. Each tick resolves the deployment service
 * from that tick's service scope and asks it to run whatever is due. It then logs the number of
 * targets deployed. Settings hold an on/off switch and a default 60-second interval.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Services.Deployment;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Options for the scheduled deployment worker. 60-second cadence by default
/// so a target fires within about a minute of its window opening.
/// </summary>
public sealed class ScheduledDeploymentOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:ScheduledDeployment";

    public bool Enabled { get; set; } = true;

    /// <summary>Seconds between ticks. Default 60.</summary>
    public int IntervalSeconds { get; set; } = 60;
}

/// <summary>
/// Runs scheduled deployment windows (<see cref="IDeploymentService.DeployScheduledDueAsync"/>)
/// on each tick and logs how many targets were deployed.
/// </summary>
public sealed class ScheduledDeploymentService
    : PeriodicBackgroundServiceBase<ScheduledDeploymentOptions>
{
    private readonly ILogger<ScheduledDeploymentService> _logger;

    public ScheduledDeploymentService(
        IServiceScopeFactory scopeFactory,
        IOptions<ScheduledDeploymentOptions> options,
        ILogger<ScheduledDeploymentService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// All selection of due targets happens in DeployScheduledDueAsync. This method only passes the
    /// token through and reports the count.
    /// </summary>
    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var deploy = scoped.GetRequiredService<IDeploymentService>();
        var deployed = await deploy.DeployScheduledDueAsync(ct);

        // A zero count is a normal idle tick and logs nothing, so an empty tick every minute adds
        // no log noise.
        if (deployed > 0)
        {
            _logger.LogInformation("Scheduled deployment: {Count} target(s) deployed in their window.", deployed);
        }
    }
}
