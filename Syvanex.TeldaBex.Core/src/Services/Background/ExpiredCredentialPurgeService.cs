/*
 * Purges expired agent install tokens and SCEP challenges, and prunes old sign-in blocks, on each
 * tick. Tokens and challenges share one cutoff of now minus GraceDays, while blocks use the fixed
 * BlockedIpHistoryDays window instead. The three deletions run one after another, so if one
 * throws, the later ones do not run in that tick.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Periodic housekeeping job. Several jobs live here because they all follow the
/// same pattern: "once a credential / block has lived past its useful life,
/// the row is noise — keep a grace window for forensics, then delete".
///
/// 1. <see cref="IAgentInstallTokenRepository.PurgeExpiredAsync"/> — tokens
///    past <c>ExpiresAt</c>. Audit events capture the historical fact, so the
///    token rows themselves are dead weight.
/// 2. <see cref="IScepChallengeRepository.PurgeExpiredAsync"/> — SCEP challenges
///    that expired before the same grace cutoff.
/// 3. <see cref="IBlockedIpRepository.PruneExpiredAsync"/> — block rows whose
///    AutoExpiresAt elapsed long ago. We retain
///    <see cref="ExpiredCredentialPurgeService.BlockedIpHistoryDays"/> days of block rows past
///    expiry for the Audit-drawer reconstruction path; beyond that the row is
///    operational noise.
/// </summary>
public sealed class ExpiredCredentialPurgeOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Background:ExpiredCredentialPurge";

    public bool Enabled { get; set; } = true;

    /// <summary>Run hourly — these are not load tables, just historic noise.</summary>
    public int IntervalSeconds { get; set; } = 3600;

    /// <summary>
    /// Delete tokens that have been expired for at least this many days.
    /// Default 7 days keeps a week of forensic data after expiry — comfortably
    /// covers post-incident review without keeping unbounded noise.
    /// </summary>
    public int GraceDays { get; set; } = 7;
}

public sealed class ExpiredCredentialPurgeService : PeriodicBackgroundServiceBase<ExpiredCredentialPurgeOptions>
{
    /// <summary>
    /// Fixed in code, not read from options, and passed as a 30-day TimeSpan rather than as a
    /// cutoff date.
    /// </summary>
    internal const int BlockedIpHistoryDays = 30;

    private readonly ILogger<ExpiredCredentialPurgeService> _logger;
    private readonly ExpiredCredentialPurgeOptions          _options;

    public ExpiredCredentialPurgeService(
        IServiceScopeFactory scopeFactory,
        IOptions<ExpiredCredentialPurgeOptions> options,
        ILogger<ExpiredCredentialPurgeService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        // Read once at construction, so a GraceDays change after startup is not seen by this
        // instance.
        _options = options.Value;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var tokens         = scoped.GetRequiredService<IAgentInstallTokenRepository>();
        var challenges     = scoped.GetRequiredService<IScepChallengeRepository>();
        var blockedIps     = scoped.GetRequiredService<IBlockedIpRepository>();
        var clock          = scoped.GetRequiredService<IClock>();
        // Example: with GraceDays=7 the cutoff is exactly seven days before now, so a token that
        // expired eight days ago falls before it and one that expired six days ago does not;
        // GraceDays=0 puts the cutoff at now.
        var cutoff         = clock.UtcNow.AddDays(-_options.GraceDays);

        // Each purge's count feeds the log-level choice below.
        var tokensDeleted     = await tokens.PurgeExpiredAsync(cutoff, ct);
        var challengesDeleted = await challenges.PurgeExpiredAsync(cutoff, ct);
        // Blocks take their own window rather than the shared cutoff, so changing GraceDays never
        // changes how long block rows are kept.
        var blocksPruned      = await blockedIps.PruneExpiredAsync(
            TimeSpan.FromDays(BlockedIpHistoryDays), ct);

        // Information is logged only when something was removed, so quiet hourly ticks log at
        // Debug.
        if (tokensDeleted > 0 || challengesDeleted > 0 || blocksPruned > 0)
        {
            _logger.LogInformation(
                "ExpiredCredentialPurge: deleted {Tokens} agent install token(s) and {Challenges} SCEP challenge(s) that expired before {Cutoff:yyyy-MM-dd} (graceDays={Grace}), plus {Blocks} lapsed sign-in block(s) older than {BlockDays}d.",
                tokensDeleted, challengesDeleted, cutoff, _options.GraceDays, blocksPruned, BlockedIpHistoryDays);
        }
        else
        {
            _logger.LogDebug(
                "ExpiredCredentialPurge tick: nothing to delete (cutoff={Cutoff:yyyy-MM-dd}).",
                cutoff);
        }
    }
}
