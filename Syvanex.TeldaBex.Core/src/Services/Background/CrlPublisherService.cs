/*
 * Keeps each active CA's full and delta revocation lists regenerated on a schedule tied to their
 * validity windows and writes the DER bytes to files, one pair per CA.
 * ResolveIntervalOverrideAsync takes the wake interval from the CRL settings. RunOnceAsync then
 * loads the active CAs, ensures the output directory exists, reads the regeneration fraction once
 * through ClampFraction, and calls PublishForCaAsync for each CA inside its own try/catch.
 * PublishForCaAsync asks NeedsRegen separately about the full and the delta list, calls the
 * engine's generators for the stale ones and hands the bytes to WriteCrlAsync. Staleness rests
 * only on the generation stamps loaded with each CA at the start of the tick.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Tunables for <see cref="CrlPublisherService"/>. Use <see cref="SectionName"/>
/// (<c>TeldaBex:Background:CrlPublisher</c>) in host configuration to override
/// at runtime.
/// </summary>
public sealed class CrlPublisherOptions : IPeriodicBackgroundOptions
{
    /// <summary>
    /// Colon-separated key path, the standard section syntax of Microsoft.Extensions.Configuration.
    /// </summary>
    public const string SectionName = "TeldaBex:Background:CrlPublisher";

    /// <summary>
    /// Kill-switch. <c>false</c> means the host registration guard in
    /// <c>AddTeldaBexCore</c> won't instantiate this service at all.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// DEFAULT wake interval, in seconds. Used only when the DB
    /// <see cref="CrlSettings.CheckIntervalSeconds"/> is unset (0); otherwise the
    /// Configuration → CRL "CRL Check Interval" setting drives the cadence live via
    /// <see cref="PeriodicBackgroundServiceBase{TOptions}.ResolveIntervalOverrideAsync"/>
    /// (so it is adjustable from the UI without a restart). Default 300 s (5 min):
    /// CRL validity windows are hours-scale, so this fires many times per
    /// validity window without creating log spam.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Directory the service writes the freshest CRL DER files into.
    /// </summary>
    public string OutputDirectory { get; set; } = "./crl";
}

/// <summary>
/// Hosted service that keeps every active <see cref="CertificateAuthority"/>'s
/// published revocation lists fresh.
///
/// On each tick:
///   1. Pull all active CAs via <see cref="ICaRepository.GetAllAsync"/> and filter
///      to <see cref="CertificateAuthority.IsActive"/>. The service self-disables
///      a tick if no CA is in scope (a sensible steady state once
///      ResetCaAsync has wiped the only CA, or pre-install).
///   2. For each active CA, determine whether the full CRL is stale: no
///      <see cref="CertificateAuthority.LastCrlGeneratedAt"/> stamp, or
///      <c>now - LastCrlGeneratedAt &gt;= CrlValidityHours × RegenAfterFraction</c>.
///      Repeat for the delta CRL against
///      <see cref="CertificateAuthority.LastDeltaCrlGeneratedAt"/> and
///      <see cref="CertificateAuthority.DeltaCrlValidityHours"/>.
///   3. When stale, call <see cref="ICaEngine.GenerateFullCrlAsync"/> /
///      <see cref="ICaEngine.GenerateDeltaCrlAsync"/> (which stamp the
///      regenerated cadence) and atomically write the resulting DER bytes to
///      <c>{OutputDirectory}/{caId}-full.crl</c> or
///      <c>{caId}-delta.crl</c> via
///      <see cref="System.IO.File.WriteAllBytesAsync(string, byte[], System.Threading.CancellationToken)"/>
///      to a sibling <c>.tmp</c> path then renaming. A reader of the file
///      therefore never sees a half-written file. Log a structured Information
///      per regenerated CRL with the new CRL# and timestamps.
///
/// The regeneration is driven by the existing
/// <see cref="CertificateAuthority.LastCrlGeneratedAt"/> /
/// <see cref="CertificateAuthority.LastDeltaCrlGeneratedAt"/> stamps that
/// <see cref="ICaEngine.GenerateFullCrlAsync"/> /
/// <see cref="ICaEngine.GenerateDeltaCrlAsync"/> already maintain — this service
/// is a pure consumer of the generators and adds keep-fresh orchestration on top.
/// Because the written file is the DER of the freshly-generated
/// <see cref="CrlResult"/>, the on-disk file's CRL# always matches the snapshot the
/// matching generator returned, and the regeneration period never drifts away
/// from the configured validity window.
///
/// Published write failures (e.g. a UNC path with wrong permissions) MUST NOT
/// corrupt the DB state of the generated CRL — the cached row's CRL# and
/// this-/next-update are already committed; the only loss is that the file
/// isn't on disk until the next regeneration. The per-CA work is wrapped in
/// try/catch so one unreadable target directory cannot kill the whole tick.
///
/// Lifecycle:
///   <list type="bullet">
///     <item><description>
///       <see cref="Options.Enabled"/> = false → no-op on every tick.
///     </description></item>
///     <item><description>
///       No active CAs → no-op on every tick.
///     </description></item>
///     <item><description>
///       <see cref="PeriodicBackgroundServiceBase{TOptions}.ResolveIntervalOverrideAsync"/>
///       resolves the wake interval from
///       <see cref="CrlSettings.CheckIntervalSeconds"/> so the operator's
///       CRL Check Interval setting drives how fast a fresh CRL appears after
///       a revocation.
///     </description></item>
///   </list>
///
/// Host-orchestrated: relies on <see cref="ICaRepository"/>,
/// <see cref="ICaEngine"/>, <see cref="IClock"/>, and
/// <see cref="ISystemSettingsRepository"/> being resolvable from the scoped
/// provider <see cref="PeriodicBackgroundServiceBase{TOptions}"/> opens on every
/// tick.
/// </summary>
public sealed class CrlPublisherService : PeriodicBackgroundServiceBase<CrlPublisherOptions>
{
    private readonly ILogger<CrlPublisherService> _logger;
    /// <summary>
    /// Read on every tick for OutputDirectory; IOptions fixes the value at startup, so a changed
    /// directory takes effect only after a restart.
    /// </summary>
    private readonly CrlPublisherOptions _options;

    public CrlPublisherService(
        IServiceScopeFactory scopeFactory,
        IOptions<CrlPublisherOptions> options,
        ILogger<CrlPublisherService> logger)
        : base(scopeFactory, options, logger)
    {
        _logger = logger;
        _options = options.Value;
    }

    /// <summary>
    /// Resolves this tick's wake interval from the DB
    /// <see cref="CrlSettings.CheckIntervalSeconds"/> so the operator-facing
    /// "CRL Check Interval" setting drives the cadence live.
    /// </summary>
    protected override async Task<TimeSpan?> ResolveIntervalOverrideAsync(
        IServiceProvider scopedServices,
        CancellationToken ct)
    {
        // Read fresh on each call rather than cached, so a value saved from the UI applies the
        // next time the interval is resolved.
        var settings = await scopedServices
            .GetRequiredService<ISystemSettingsRepository>()
            .GetCrlSettingsAsync(ct);

        // Zero or negative counts as unset and yields null, meaning no override for this tick.
        // Example: 120 gives a two-minute wait.
        return settings.CheckIntervalSeconds > 0
            ? TimeSpan.FromSeconds(settings.CheckIntervalSeconds)
            : null;
    }

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        var cas = scoped.GetRequiredService<ICaRepository>();
        var engine = scoped.GetRequiredService<ICaEngine>();
        var clock = scoped.GetRequiredService<IClock>();
        var settingsRepo = scoped.GetRequiredService<ISystemSettingsRepository>();

        var all = await cas.GetAllAsync(ct);
        // Inactive CAs are dropped here, so their CRL files stop being refreshed, but any existing
        // file stays on disk.
        var activeCas = all.Where(c => c.IsActive).ToList();

        if (activeCas.Count == 0)
        {
            _logger.LogDebug("CrlPublisher tick: no active CA — skipping.");
            return;
        }

        // The output directory must exist before any write attempt; this
        // service is the natural place to create it on first run.
        Directory.CreateDirectory(_options.OutputDirectory);

        // One instant for all CAs in the tick, so they are all judged by the same clock reading.
        var now = clock.UtcNow;

        // Read the operator's regeneration fraction once per tick and pass it to
        // every PublishForCaAsync call rather than re-reading the settings per CA.
        var crlSettings = await settingsRepo.GetCrlSettingsAsync(ct);
        // Example: a stored 0 becomes 0.5, 1.7 becomes 1, and 0.25 passes through unchanged.
        var regenFraction = ClampFraction(crlSettings.RegenAfterFraction);

        foreach (var ca in activeCas)
        {
            // Each CA gets its own try, so an exception from generating or writing skips only the
            // rest of that CA's work.
            try
            {
                await PublishForCaAsync(engine, ca, now, regenFraction, ct);
            }
            catch (Exception ex)
            {
                // One CA's failure (rare — IO error writing the file, etc.) must
                // not stop the others from being published on this tick.
                _logger.LogError(ex,
                    "CrlPublisher: failed to publish CRL for CA {CaId} ({CaName}).",
                    ca.Id, ca.Name);
            }
        }
    }

    /// <summary>
    /// Decides whether each of the CA's full and delta CRLs is stale and
    /// regenerates + writes the stale ones.
    ///
    /// A CRL is "stale" when:
    ///   <list type="bullet">
    ///     <item><description>The CA has never stamped the matching
    ///       <c>Last*CrlGeneratedAt</c> column (e.g. a CA whose generators
    ///       have never run).</description></item>
    ///     <item><description>
    ///       At least <c>validityHours × regenFraction</c> has elapsed
    ///       since the last generate. The default 50% threshold makes the
    ///       keeper re-issue a CRL with fresh CRL# and timestamps every half
    ///       of a validity window, well before the published copy lapses.
    ///     </description></item>
    ///   </list>
    /// </summary>
    private async Task PublishForCaAsync(
        ICaEngine engine,
        CertificateAuthority ca,
        DateTime now,
        double regenFraction,
        CancellationToken ct)
    {
        var publishedFull = false;
        var publishedDelta = false;

        // Uses the stamp loaded at the start of the tick; the generator records the new generation
        // time, which the next tick will read.
        if (NeedsRegen(ca.LastCrlGeneratedAt, ca.CrlValidityHours, now, regenFraction))
        {
            var fullCrl = await engine.GenerateFullCrlAsync(ca.Id, ct);
            // Written before the log; if this throws, the delta check below is skipped for this CA
            // on this tick.
            await WriteCrlAsync(ca.Id, isDelta: false, fullCrl.DerEncoded, ct);
            publishedFull = true;

            _logger.LogInformation(
                "Published full CRL for CA {CaId} (number={Number}, thisUpdate={ThisUpdate:O}, nextUpdate={NextUpdate:O}).",
                ca.Id, fullCrl.CrlNumber, fullCrl.ThisUpdate, fullCrl.NextUpdate);
        }

        // Judged independently of the full CRL and against the delta's own validity hours, so
        // either list, both or neither may be regenerated in one pass.
        if (NeedsRegen(ca.LastDeltaCrlGeneratedAt, ca.DeltaCrlValidityHours, now, regenFraction))
        {
            var deltaCrl = await engine.GenerateDeltaCrlAsync(ca.Id, ct);
            await WriteCrlAsync(ca.Id, isDelta: true, deltaCrl.DerEncoded, ct);
            publishedDelta = true;

            _logger.LogInformation(
                "Published delta CRL for CA {CaId} (number={Number}, thisUpdate={ThisUpdate:O}, nextUpdate={NextUpdate:O}).",
                ca.Id, deltaCrl.CrlNumber, deltaCrl.ThisUpdate, deltaCrl.NextUpdate);
        }

        if (!publishedFull && !publishedDelta)
        {
            _logger.LogDebug(
                "CrlPublisher tick: CA {CaId} CRLs still fresh; no regeneration.",
                ca.Id);
        }
    }

    /// <summary>
    /// Determines whether a CRL needs regeneration.
    ///   <list type="number">
    ///     <item><description>A CRL that's never been generated is always
    ///       stale — the publisher must always emit something so the file
    ///       exists.</description></item>
    ///     <item><description>A CRL whose last generate is at least
    ///       <c>validityHours × regenFraction</c> ago is stale. The validity
    ///       is floored at one hour so a zero or negative column cannot
    ///       force a regeneration on every tick.</description></item>
    ///   </list>
    /// </summary>
    private static bool NeedsRegen(
        DateTime? lastGenerated,
        int validityHours,
        DateTime now,
        double regenFraction)
    {
        if (lastGenerated is null)
        {
            return true;
        }

        // Example: 24 validity hours with fraction 0.5 give 12 hours, so a CRL generated 13 hours
        // ago is stale and one from 11 hours ago is not. A validity of 0 is treated as 1 hour,
        // giving 30 minutes.
        var regenAfter = TimeSpan.FromHours(Math.Max(1, validityHours) * regenFraction);
        // Inclusive: exactly regenAfter elapsed already counts as stale. A stamp later than now
        // yields a negative span and stays fresh.
        return (now - lastGenerated.Value) >= regenAfter;
    }

    private async Task WriteCrlAsync(
        Guid caId,
        bool isDelta,
        byte[] derBytes,
        CancellationToken ct)
    {
        // File name shape: {caId}-full.crl / {caId}-delta.crl. The GUID prefix
        // ties each file to its CA.
        var suffix = isDelta ? "-delta" : "-full";
        // A Guid formats by default as lowercase hyphenated digits, so each CA keeps one stable
        // pair of file names across ticks.
        var fileName = $"{caId}{suffix}.crl";
        var finalPath = Path.Combine(_options.OutputDirectory, fileName);
        // Kept in the same directory as the final file, so the move is a rename on one volume
        // rather than a cross-volume copy.
        var tmpPath = finalPath + ".tmp";

        // Atomic-ish write: write to a sibling .tmp path first, then File.Move
        // (overwrite-allowed) onto the final path so an external reader never
        // sees a half-written CRL.
        await File.WriteAllBytesAsync(tmpPath, derBytes, ct);
        // overwrite: true replaces the previous CRL in place; without it the move would throw once
        // the file exists.
        File.Move(tmpPath, finalPath, overwrite: true);
    }

    /// <summary>
    /// Normalises the configured regeneration fraction: NaN or a value at or
    /// below zero falls back to 0.5; anything above 1 is capped at 1.
    /// </summary>
    private static double ClampFraction(double fraction)
    {
        // NaN fails every comparison, so it needs its own check before the <= 0 test.
        if (double.IsNaN(fraction) || fraction <= 0)
        {
            return 0.5;
        }

        if (fraction > 1)
        {
            return 1;
        }

        return fraction;
    }
}
