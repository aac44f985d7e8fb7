/*
 * Each tick asks the portal CSR repository to expire pending requests older than seven days,
 * measured from the injected clock. It logs the count at Information when any were expired and at
 * Debug otherwise.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services.Background;

public sealed class PortalCsrExpiryService : PeriodicBackgroundServiceBase<PortalCsrExpiryOptions>
{
    /// <summary>
    /// The age limit is fixed in code, unlike the tick interval, which comes from
    /// PortalCsrExpiryOptions.
    /// </summary>
    private const int ExpiryDays = 7;

    private readonly ILogger<PortalCsrExpiryService> _logger;

    public PortalCsrExpiryService(
        IServiceScopeFactory scopeFactory,
        IOptions<PortalCsrExpiryOptions> options,
        ILogger<PortalCsrExpiryService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var repo = scoped.GetRequiredService<IPortalCsrRepository>();
        var clock = scoped.GetRequiredService<IClock>();

        var now = clock.UtcNow;
        // Pending Create CSR requests each hold a generated private key. A request
        // older than the expiry window is an abandoned session, so expire it.
        var cutoff = now.AddDays(-ExpiryDays);
        // Example: a tick at noon on day 10 gives a cutoff of noon on day 3. ExpirePendingAsync
        // returns how many requests it expired.
        var expired = await repo.ExpirePendingAsync(cutoff, ct);
        if (expired > 0)
        {
            _logger.LogInformation(
                "PortalCsrExpiry: abandoned {Count} Create CSR request(s) older than {Days} days and discarded their private keys",
                expired, ExpiryDays);
        }
        else
        {
            _logger.LogDebug("PortalCsrExpiry tick: nothing to expire (cutoff={Cutoff:yyyy-MM-dd HH:mm})", cutoff);
        }
    }
}
