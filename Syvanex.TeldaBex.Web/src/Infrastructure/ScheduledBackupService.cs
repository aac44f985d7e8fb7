/*
 * Writes a passphrase-encrypted backup on each scheduled run and trims old ones.
 * ScheduledBackupOptions, bound from TeldaBex:Backup, is handed to the
 * PeriodicBackgroundServiceBase constructor along with Enabled and IntervalSeconds; this class
 * itself reads only Passphrase, OutputDirectory and RetainCount. Each RunOnceAsync call gets a
 * backup from the scoped IBackupService, moves the file into the output directory, then prunes.
 */
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Services.Background;

namespace Syvanex.TeldaBex.Web.Infrastructure;

public sealed class ScheduledBackupOptions : IPeriodicBackgroundOptions
{
    public const string SectionName = "TeldaBex:Backup";

    public bool Enabled { get; set; }
    /// <summary>
    /// 86,400 seconds, one day.
    /// </summary>
    public int IntervalSeconds { get; set; } = 24 * 60 * 60;
    public string? OutputDirectory { get; set; }
    public string? Passphrase { get; set; }
    /// <summary>Keep at most this many backups in the directory (oldest are deleted). 0 = keep all.</summary>
    public int RetainCount { get; set; } = 14;
}

public sealed class ScheduledBackupService : PeriodicBackgroundServiceBase<ScheduledBackupOptions>
{
    private readonly ScheduledBackupOptions _options;
    private readonly ILogger<ScheduledBackupService> _logger;

    public ScheduledBackupService(IServiceScopeFactory scopeFactory, IOptions<ScheduledBackupOptions> options, ILogger<ScheduledBackupService> logger)
        : base(scopeFactory, options, logger)
    {
        _options = options.Value;
        _logger  = logger;
    }

    protected override async Task RunOnceAsync(IServiceProvider scopedServices, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_options.Passphrase))
        {
            _logger.LogWarning("Scheduled backup is enabled but no passphrase is configured; skipping (will not write an unencrypted backup).");
            return;
        }
        if (string.IsNullOrWhiteSpace(_options.OutputDirectory))
        {
            _logger.LogWarning("Scheduled backup is enabled but no OutputDirectory is configured; skipping.");
            return;
        }

        Directory.CreateDirectory(_options.OutputDirectory);
        var svc    = scopedServices.GetRequiredService<IBackupService>();
        var result = await svc.CreateBackupAsync(_options.Passphrase, ct);

        // A file with the same suggested name is overwritten.
        var dest = Path.Combine(_options.OutputDirectory, result.SuggestedFileName);
        File.Move(result.FilePath, dest, overwrite: true);   // move out of temp so we control the location
        _logger.LogInformation("Scheduled backup written to {Path} ({Keys} CA key(s)).", dest, result.CaKeyCount);

        // Pruning runs only after the move succeeds; an exception from the backup or the move
        // leaves RunOnceAsync before it.
        PruneOldBackups();
    }

    private void PruneOldBackups()
    {
        if (_options.RetainCount <= 0) return;
        try
        {
            // Only files matching the backup name pattern count and others are left alone; with
            // RetainCount 14 and 16 matches, the 14 newest names are skipped and the 2 oldest
            // deleted.
            var files = new DirectoryInfo(_options.OutputDirectory!)
                .EnumerateFiles("teldabex-backup-*.teldabexb")
                .OrderByDescending(f => f.Name)         // names are timestamped, newest sorts first
                .Skip(_options.RetainCount);
            // ToList fixes the set before any file is deleted.
            foreach (var f in files.ToList())
            {
                f.Delete();
                _logger.LogInformation("Pruned old backup {Name}", f.Name);
            }
        }
        catch (Exception ex)
        {
            // A prune failure is only logged, so the run still completes; files deleted before the
            // failure stay deleted.
            _logger.LogWarning(ex, "Scheduled backup retention prune failed.");
        }
    }
}
