/*
 * Creates and restores full backups through a temporary work directory. A backup runs pg_dump into
 * it, exports the keys of every CA stored with the DPAPI file provider, copies the Data Protection key
 * directory, writes a manifest, zips the directory and encrypts the zip with the passphrase. A
 * restore reverses this in a fixed order: decrypt, unzip, check the manifest, run pg_restore,
 * import each key file, then replace the Data Protection keys. Both paths use the same entry-name
 * constants, so the directory layout the backup writes is exactly what the restore reads.
 * Temporary zips and work directories are always removed in finally blocks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Npgsql;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Crypto;
using Syvanex.TeldaBex.Core.KeyStorage;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Creates and restores full-instance backups. An archive contains the PostgreSQL
/// dump (pg_dump -Fc), every encrypted-at-rest CA key exported to PEM, and the raw ASP.NET Core Data
/// Protection keys — the combination that makes a restored database's encrypted columns decryptable.
/// </summary>
public sealed class BackupService : IBackupService
{
    /// <summary>
    /// Indented output keeps the manifest readable by hand; it is only used when writing the
    /// manifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// The restore joins these same names onto the extraction directory, so an archive whose
    /// entries are named differently is rejected as missing its manifest or dump.
    /// </summary>
    private const string ManifestEntry = "manifest.json";
    private const string DbDumpEntry = "database.dump";
    private const string KeysDir = "keys";
    private const string DpDir = "dataprotection";

    private readonly TeldaBexDbContext _db;
    private readonly IKeyStorageProvider _keyStorage;
    private readonly KeyStorageOptions _keyOptions;
    private readonly IConfiguration _config;
    private readonly ILogger<BackupService> _logger;

    /// <summary>
    /// keyOptions.Value is read once here, so later option changes are not seen by this instance.
    /// </summary>
    public BackupService(TeldaBexDbContext db, IKeyStorageProvider keyStorage,
        IOptions<KeyStorageOptions> keyOptions, IConfiguration config, ILogger<BackupService> logger)
    {
        _db = db;
        _keyStorage = keyStorage;
        _keyOptions = keyOptions.Value;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Returns the path of the encrypted archive in the temp directory; the finally block does not
    /// delete it, so the caller owns that file.
    /// </summary>
    public async Task<BackupResult> CreateBackupAsync(string passphrase, CancellationToken ct = default)
    {
        // The check rejects all-whitespace passphrases of any length, and any passphrase under 12
        // characters.
        if (string.IsNullOrWhiteSpace(passphrase) || passphrase.Length < 12)
        {
            throw new ArgumentException("Backup passphrase must be at least 12 characters.", nameof(passphrase));
        }

        // The zip and archive live outside the work directory so that CreateFromDirectory never
        // packs its own output; separate GUIDs keep their names from colliding.
        var work = Directory.CreateTempSubdirectory("teldabex-backup-");
        var zipPath = Path.Combine(Path.GetTempPath(), $"teldabex-backup-{Guid.NewGuid():N}.zip");
        var archivePath = Path.Combine(Path.GetTempPath(), $"teldabex-backup-{Guid.NewGuid():N}.teldabexb");
        try
        {
            // 1) Database dump via pg_dump.
            var conn = ParseConnectionString();
            // -Fc writes the custom format that pg_restore reads, and dropping owners and
            // privileges lets the dump load without the source's roles.
            await RunPgToolAsync(FindPgTool("pg_dump"), conn, new[]
            {
                "-Fc", "-f", Path.Combine(work.FullName, DbDumpEntry),
                "--no-owner", "--no-privileges", conn.Database
            }, ct);

            // 2) Export every file-resident CA key as PEM.
            var keysDir = Directory.CreateDirectory(Path.Combine(work.FullName, KeysDir));
            // Both lists go into the manifest, so it records which references made it into the
            // archive.
            var exported = new List<string>();
            var skipped = new List<string>();
            // References arrive already deduplicated, so a key shared by several CAs is exported
            // once.
            foreach (var reference in await CollectCaKeyReferencesAsync(ct))
            {
                // When the provider cannot export, every reference is recorded as skipped and the
                // backup still succeeds.
                if (!_keyStorage.SupportsExport)
                {
                    skipped.Add(reference);
                    continue;
                }
                try
                {
                    var pem = await _keyStorage.ExportPrivateKeyPemAsync(reference, ct);
                    // The file name is the reference plus ".pem", and the restore recovers the
                    // reference from that name; for example "root.v2" becomes "root.v2.pem" and
                    // then "root.v2" again.
                    await File.WriteAllTextAsync(Path.Combine(keysDir.FullName, $"{reference}.pem"), pem, ct);
                    exported.Add(reference);
                }
                catch (Exception ex)
                {
                    // A failed export only logs and skips that key, so one bad key does not abort
                    // the whole backup.
                    _logger.LogWarning(ex, "Backup: could not export key reference '{Ref}'; skipping.", reference);
                    skipped.Add(reference);
                }
            }

            // 3) Raw Data Protection keys (needed to read encrypted DB columns after restore).
            var dpDir = ResolveDataProtectionKeyDir();
            // A missing key directory is only a warning, and the archive is then built without
            // Data Protection keys.
            if (Directory.Exists(dpDir))
            {
                CopyDirectory(dpDir, Path.Combine(work.FullName, DpDir));
            }
            else
            {
                _logger.LogWarning("Backup: Data Protection key dir '{Dir}' not found; encrypted DB values will not be recoverable.", dpDir);
            }

            // 4) Manifest.
            var settings = await _db.SystemSettings.AsNoTracking().FirstOrDefaultAsync(ct);
            // CaKeyCount counts only exported keys, not every reference found.
            var manifest = new BackupManifest
            {
                CreatedAtUtc = DateTime.UtcNow,
                ProductVersion = typeof(BackupService).Assembly.GetName().Version?.ToString(),
                SiteId = settings?.SiteId.ToString(),
                ServerUrl = settings?.ServerUrl,
                DatabaseName = conn.Database,
                CaKeyCount = exported.Count,
                ExportedKeyReferences = exported,
                SkippedKeyReferences = skipped
            };
            await File.WriteAllTextAsync(Path.Combine(work.FullName, ManifestEntry),
                JsonSerializer.Serialize(manifest, JsonOpts), ct);

            // 5) Zip, then encrypt the zip into the .teldabexb container.
            ZipFile.CreateFromDirectory(work.FullName, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            // The streams close before the return, so the archive is fully written when its path
            // is handed out.
            await using (var zin = File.OpenRead(zipPath))
            await using (var fout = File.Create(archivePath))
            {
                await BackupArchiveCipher.EncryptAsync(zin, fout, passphrase, ct);
            }

            if (skipped.Count > 0)
            {
                _logger.LogWarning("Backup created with {Skipped} key(s) that could not be exported.", skipped.Count);
            }

            // The suggested name is separate from the temp path, which has a random name.
            return new BackupResult(archivePath, SuggestedFileName(), exported.Count, skipped.Count);
        }
        finally
        {
            TryDeleteFile(zipPath);
            TryDeleteDirectory(work.FullName);
        }
    }

    /// <summary>
    /// The steps must run in this order: the database first, then the CA keys, then the Data
    /// Protection keys that decrypt columns in the restored database.
    /// </summary>
    public async Task<RestoreResult> RestoreFromFileAsync(string archivePath, string passphrase, CancellationToken ct = default)
    {
        if (!File.Exists(archivePath))
        {
            throw new FileNotFoundException("Backup archive not found.", archivePath);
        }
        if (string.IsNullOrWhiteSpace(passphrase))
        {
            throw new ArgumentException("Restore passphrase is required.", nameof(passphrase));
        }

        var work = Directory.CreateTempSubdirectory("teldabex-restore-");
        var zipPath = Path.Combine(Path.GetTempPath(), $"teldabex-restore-{Guid.NewGuid():N}.zip");
        try
        {
            // 1) Decrypt container → zip → extract.
            await using (var fin = File.OpenRead(archivePath))
            await using (var zout = File.Create(zipPath))
            {
                await BackupArchiveCipher.DecryptAsync(fin, zout, passphrase, ct);
            }
            // Each call extracts into a fresh work directory, so overwriting only matters for
            // duplicate entries inside the zip.
            ZipFile.ExtractToDirectory(zipPath, work.FullName, overwriteFiles: true);

            // 2) Read + validate manifest.
            var manifestPath = Path.Combine(work.FullName, ManifestEntry);
            if (!File.Exists(manifestPath))
            {
                throw new InvalidOperationException("Archive is missing manifest.json — not a valid Syvanex TeldaBex backup.");
            }
            // A manifest that deserializes to null is treated as unreadable.
            var manifest = JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(manifestPath, ct))
                ?? throw new InvalidOperationException("Archive manifest could not be read.");
            // Only version 1 is accepted; any other value stops the restore before the database is
            // touched.
            if (manifest.Version != 1)
            {
                throw new InvalidOperationException($"Unsupported backup version {manifest.Version}.");
            }

            // 3) Restore the database (pg_restore --clean replaces existing objects with the dump's).
            var conn = ParseConnectionString();
            var dumpPath = Path.Combine(work.FullName, DbDumpEntry);
            if (!File.Exists(dumpPath))
            {
                throw new InvalidOperationException("Archive is missing database.dump.");
            }
            // With allowNonZeroExit, a non-zero pg_restore exit after which it reports errors
            // ignored on restore is logged with its stderr and the restore carries on to key
            // import; any other non-zero exit (it could not connect or read the dump) throws.
            await RunPgToolAsync(FindPgTool("pg_restore"), conn, new[]
            {
                "--clean", "--if-exists", "--no-owner", "--no-privileges",
                "-d", conn.Database, dumpPath
            }, ct, allowNonZeroExit: true); // pg_restore warns on non-fatal object drops

            // 4) Re-import CA keys (same references as the source deployment).
            var keysDir = Path.Combine(work.FullName, KeysDir);
            var imported = 0;
            var skipped = 0;
            if (Directory.Exists(keysDir))
            {
                // Only *.pem files are imported; each reference is the file name minus its last
                // extension.
                foreach (var pemFile in Directory.EnumerateFiles(keysDir, "*.pem"))
                {
                    var reference = Path.GetFileNameWithoutExtension(pemFile);
                    try
                    {
                        var pem = await File.ReadAllTextAsync(pemFile, ct);
                        await _keyStorage.ImportKeyAtReferenceAsync(reference, pem, ct);
                        imported++;
                    }
                    catch (Exception ex)
                    {
                        // A failed import is counted as skipped and the loop goes on with the next
                        // file.
                        _logger.LogError(ex, "Restore: failed to import key reference '{Ref}'.", reference);
                        skipped++;
                    }
                }
            }

            // 5) Restore Data Protection keys, overwriting any stale keys this instance generated on
            //    first boot — otherwise the restored encrypted columns would not decrypt.
            var dpSrc = Path.Combine(work.FullName, DpDir);
            // If the archive holds no Data Protection keys, the existing keys on this instance are
            // left untouched.
            if (Directory.Exists(dpSrc))
            {
                var dpDest = ResolveDataProtectionKeyDir();
                Directory.CreateDirectory(dpDest);
                // Every existing file, including those in subdirectories, is deleted first, so
                // keys this instance made earlier do not sit beside the restored ones; a file that
                // cannot be deleted is only logged.
                foreach (var stale in Directory.EnumerateFiles(dpDest, "*", SearchOption.AllDirectories))
                {
                    try { File.Delete(stale); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Restore: could not remove stale DP key file {File}", stale); }
                }
                CopyDirectory(dpSrc, dpDest, overwrite: true);
            }

            // The log line ends with a reminder to restart the service once the restore completes.
            _logger.LogWarning(
                "Restore complete: {Imported} CA key(s) re-imported ({Skipped} skipped), SiteId={SiteId}. Restart the service.",
                imported, skipped, manifest.SiteId);
            return new RestoreResult(imported, skipped, manifest.SiteId);
        }
        finally
        {
            TryDeleteFile(zipPath);
            TryDeleteDirectory(work.FullName);
        }
    }

    /// <summary>
    /// Gathers the main, OCSP-signing and SCEP RA key references of every CA whose provider is DpapiFile,
    /// skipping blank ones. The ordinal set drops exact duplicates but keeps references that differ
    /// only in case.
    /// </summary>
    private async Task<IReadOnlyList<string>> CollectCaKeyReferencesAsync(CancellationToken ct)
    {
        var cas = await _db.CertificateAuthorities.AsNoTracking()
            .Where(c => c.KeyStorageProvider == KeyStorageProvider.DpapiFile)
            .ToListAsync(ct);
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in cas)
        {
            if (!string.IsNullOrWhiteSpace(c.KeyReference)) set.Add(c.KeyReference);
            if (!string.IsNullOrWhiteSpace(c.OcspSigningKeyReference)) set.Add(c.OcspSigningKeyReference!);
            if (!string.IsNullOrWhiteSpace(c.ScepRaKeyReference)) set.Add(c.ScepRaKeyReference!);
        }
        return set.ToList();
    }

    private NpgsqlConnectionStringBuilder ParseConnectionString()
    {
        // The first non-null source wins: the context's own string, then the "PostgreSql" and
        // "Default" entries, then a built-in local default.
        var cs = _db.Database.GetConnectionString()
            ?? _config.GetConnectionString("PostgreSql")
            ?? _config.GetConnectionString("Default")
            ?? "Host=localhost;Database=teldabex;Username=teldabex;Password=teldabex";
        var b = new NpgsqlConnectionStringBuilder(cs);
        // The pg tools need a database name for the dump and for pg_restore's -d argument, so an
        // empty name fails early.
        if (string.IsNullOrEmpty(b.Database))
        {
            throw new InvalidOperationException("Connection string has no database name.");
        }
        return b;
    }

    /// <summary>
    /// A configured path wins. Otherwise the result is a sibling of the key directory, for example
    /// "/srv/keys/" is trimmed to "/srv/keys", its parent is "/srv" and the result is
    /// "/srv/dataprotection-keys". Backup and restore both call this, so they agree on the
    /// location.
    /// </summary>
    private string ResolveDataProtectionKeyDir()
    {
        var configured = _config["TeldaBex:DataProtection:KeyDirectoryPath"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return configured;
        }
        var liveParent = !string.IsNullOrWhiteSpace(_keyOptions.KeyDirectoryPath)
            ? Path.GetDirectoryName(_keyOptions.KeyDirectoryPath.TrimEnd('\\', '/')) ?? AppContext.BaseDirectory
            : AppContext.BaseDirectory;
        return Path.Combine(liveParent, "dataprotection-keys");
    }

    /// <summary>
    /// Search order is the configured bin directory, then (on Windows only) every PostgreSQL
    /// install under both Program Files roots, then the bare executable name.
    /// </summary>
    private string FindPgTool(string tool)
    {
        var exe = OperatingSystem.IsWindows() ? $"{tool}.exe" : tool;
        var configured = _config["TeldaBex:Backup:PgBinDirectory"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            var p = Path.Combine(configured, exe);
            if (File.Exists(p)) return p;
        }
        if (OperatingSystem.IsWindows())
        {
            foreach (var pf in new[] { Environment.GetEnvironmentVariable("ProgramFiles"), Environment.GetEnvironmentVariable("ProgramFiles(x86)") })
            {
                var root = string.IsNullOrEmpty(pf) ? null : Path.Combine(pf, "PostgreSQL");
                if (root != null && Directory.Exists(root))
                {
                    // When several installs hold the tool, PgToolPathSelector chooses among all
                    // matches.
                    var found = PgToolPathSelector.SelectPreferred(Directory.EnumerateFiles(root, exe, SearchOption.AllDirectories));
                    if (found != null) return found;
                }
            }
        }
        // A bare name makes Process.Start search PATH, and a failed launch is reported by
        // RunPgToolAsync.
        return exe; // fall back to PATH
    }

    /// <summary>
    /// Adds host, port and user from the connection string ahead of the caller's arguments, runs
    /// the tool, and throws with the captured stderr on a non-zero exit unless allowNonZeroExit is
    /// set and the tool went on past the errors (pg_restore's "errors ignored on restore").
    /// </summary>
    private async Task RunPgToolAsync(string toolPath, NpgsqlConnectionStringBuilder conn,
        IEnumerable<string> extraArgs, CancellationToken ct, bool allowNonZeroExit = false)
    {
        var psi = new ProcessStartInfo
        {
            FileName = toolPath,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("-h"); psi.ArgumentList.Add(conn.Host ?? "127.0.0.1");
        // A port of 0 means unset and is replaced by PostgreSQL's default port of 5432, for
        // example "-p 5432".
        psi.ArgumentList.Add("-p"); psi.ArgumentList.Add((conn.Port == 0 ? 5432 : conn.Port).ToString());
        psi.ArgumentList.Add("-U"); psi.ArgumentList.Add(conn.Username ?? "teldabex");
        foreach (var a in extraArgs)
        {
            psi.ArgumentList.Add(a);
        }
        // The password goes through the environment, so it never appears in the argument list.
        psi.Environment["PGPASSWORD"] = conn.Password ?? "";

        using var proc = new Process { StartInfo = psi };
        var stderr = new StringBuilder();
        // stderr is collected line by line so that failure messages and warnings can include it.
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
        try
        {
            proc.Start();
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                $"Could not launch '{Path.GetFileName(toolPath)}'. Ensure the PostgreSQL client tools are installed (or set TeldaBex:Backup:PgBinDirectory).", ex);
        }
        proc.BeginErrorReadLine();
        // stdout is drained and thrown away so that a full pipe buffer cannot stall the child
        // process.
        _ = proc.StandardOutput.ReadToEndAsync(ct);
        try
        {
            await proc.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            try { proc.Kill(entireProcessTree: true); }
            catch (Exception killEx) { _logger.LogWarning(killEx, "Could not stop {Tool} after cancellation.", Path.GetFileName(toolPath)); }
            throw;
        }
        if (proc.ExitCode != 0 && (!allowNonZeroExit || !stderr.ToString().Contains("errors ignored on restore")))
        {
            throw new InvalidOperationException($"{Path.GetFileName(toolPath)} exited with code {proc.ExitCode}: {stderr}");
        }
        if (proc.ExitCode != 0)
        {
            _logger.LogWarning("{Tool} exited {Code} (tolerated): {Err}", Path.GetFileName(toolPath), proc.ExitCode, stderr);
        }
    }

    /// <summary>
    /// Uses the UTC time formatted as yyyyMMdd-HHmmss.
    /// </summary>
    private static string SuggestedFileName() => $"teldabex-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}.teldabexb";

    /// <summary>
    /// Keeps the relative layout under dest. With overwrite false, an existing target file makes
    /// File.Copy throw.
    /// </summary>
    private static void CopyDirectory(string source, string dest, bool overwrite = false)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(source, file);
            var target = Path.Combine(dest, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite);
        }
    }

    /// <summary>
    /// Errors are logged, never thrown, so cleanup in a finally block cannot replace the exception
    /// that is already propagating.
    /// </summary>
    private void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete temp file {Path}", path); }
    }

    /// <summary>
    /// Deletes recursively, and like TryDeleteFile it logs rather than throws on failure.
    /// </summary>
    private void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete temp dir {Path}", path); }
    }
}
