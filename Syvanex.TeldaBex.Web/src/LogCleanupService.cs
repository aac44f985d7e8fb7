/*
 * Deletes *.log files whose last write time is older than a retention period, first one minute
 * after start and then every 24 hours. The retention days come from system settings, resolved in a
 * fresh DI scope on every run so a changed setting applies on the next pass. The directory comes
 * from configuration or a per-platform default. A failure in one run is logged and the loop
 * carries on.
 */
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Web;

/// <summary>
/// Background service that deletes log files older than the configured retention period.
/// Runs once daily, shortly after startup so settings are already loaded.
/// </summary>
public sealed class LogCleanupService : BackgroundService
{
    private readonly IServiceScopeFactory                    _scopeFactory;
    private readonly IConfiguration                          _configuration;
    private readonly ILogger<LogCleanupService>              _logger;

    public LogCleanupService(
        IServiceScopeFactory       scopeFactory,
        IConfiguration             configuration,
        ILogger<LogCleanupService> logger)
    {
        _scopeFactory  = scopeFactory;
        _configuration = configuration;
        _logger        = logger;
    }

    /// <summary>
    /// The next run starts 24 hours after the previous one finished, so run times drift by the
    /// length of each run. A stop request during either delay ends this method with a cancellation
    /// exception.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Small initial delay so the rest of the host is fully started.
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            await RunCleanupAsync(stoppingToken);
            await Task.Delay(TimeSpan.FromHours(24), stoppingToken);
        }
    }

    private async Task RunCleanupAsync(CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var settingsRepo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
            var systemSettings = await settingsRepo.GetAsync(ct);
            // Zero or negative retention falls back to 90 days; for example, a setting of 0
            // deletes files last written more than 90 days ago.
            var retentionDays  = systemSettings.LogFileRetentionDays > 0
                ? systemSettings.LogFileRetentionDays
                : 90;

            // A configured TeldaBex:LogDirectory always wins. Otherwise Windows uses the common
            // application data folder, and other platforms use a relative "logs" folder resolved
            // against the current working directory.
            var logDir = _configuration["TeldaBex:LogDirectory"]
                         ?? (OperatingSystem.IsWindows()
                             ? Path.Combine(
                                 Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                 "Syvanex", "TeldaBex", "Logs")
                             : "logs");

            // A missing directory is not an error; the run simply ends without logging.
            if (!Directory.Exists(logDir)) return;

            var cutoff = DateTime.UtcNow.AddDays(-retentionDays);
            var deleted = 0;

            // Only files directly in the directory are enumerated; subdirectories are not
            // searched.
            foreach (var file in Directory.EnumerateFiles(logDir, "*.log"))
            {
                // Both times are UTC, so the local time zone does not shift the window; with 90
                // days, a file last written 91 days ago is deleted.
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    try
                    {
                        File.Delete(file);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be deleted is logged and skipped, so the remaining
                        // files are still processed and not counted as deleted.
                        _logger.LogWarning(ex, "Could not delete old log file {File}", file);
                    }
                }
            }

            if (deleted > 0)
                _logger.LogInformation(
                    "Log cleanup: deleted {Count} log file(s) older than {Days} days.",
                    deleted, retentionDays);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure ends only this run; the loop in ExecuteAsync still waits and tries
            // again the next day.
            _logger.LogError(ex, "Log cleanup service encountered an unexpected error.");
        }
    }
}
