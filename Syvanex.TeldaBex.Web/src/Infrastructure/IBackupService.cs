/*
 * Creates and restores encrypted site backups; BackupService implements it.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>Full-instance backup and restore.</summary>
public interface IBackupService
{
    Task<BackupResult> CreateBackupAsync(string passphrase, CancellationToken ct = default);
    Task<RestoreResult> RestoreFromFileAsync(string archivePath, string passphrase, CancellationToken ct = default);
}
