/*
 * Builds the diagnostic support bundle: a zip of the server's log files (*.log directly in the log
 * directory) staged in a temporary file that the caller streams and deletes. The log directory is
 * resolved the same way as by the log viewer and the log cleanup: TeldaBex:LogDirectory, else the
 * per-platform default. Files are read with FileShare.ReadWrite so the live log's writer is never
 * blocked.
 */
using System.IO.Compression;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>A staged support bundle.</summary>
/// <param name="FilePath">Temporary .zip on disk; the caller deletes it once streamed.</param>
public sealed record SupportBundleResult(string FilePath, string SuggestedFileName, int LogFileCount);

/// <summary>Creates diagnostic support bundles.</summary>
public interface ISupportBundleService
{
    Task<SupportBundleResult> CreateAsync(CancellationToken ct = default);
}

/// <summary>Zips the server's log files into a temporary support bundle.</summary>
public sealed class SupportBundleService(IConfiguration configuration) : ISupportBundleService
{
    public async Task<SupportBundleResult> CreateAsync(CancellationToken ct = default)
    {
        var logDir = configuration["TeldaBex:LogDirectory"]
                     ?? (OperatingSystem.IsWindows()
                         ? Path.Combine(
                             Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                             "Syvanex", "TeldaBex", "Logs")
                         : "logs");

        var path = Path.Combine(Path.GetTempPath(), $"teldabex-support-{Guid.NewGuid():N}.zip");
        var count = 0;
        try
        {
            await using (var zipStream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                // A missing directory gives an empty bundle rather than an error.
                var files = Directory.Exists(logDir)
                    ? Directory.EnumerateFiles(logDir, "*.log").OrderBy(f => f, StringComparer.Ordinal)
                    : Enumerable.Empty<string>();
                foreach (var file in files)
                {
                    ct.ThrowIfCancellationRequested();
                    await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var entry = zip.CreateEntry("logs/" + Path.GetFileName(file), CompressionLevel.Optimal);
                    await using var target = entry.Open();
                    await source.CopyToAsync(target, ct);
                    count++;
                }
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        return new SupportBundleResult(path, $"teldabex-support-{DateTime.UtcNow:yyyyMMdd-HHmmss}.zip", count);
    }
}
