/*
 * Saves and restores the enrollment worker's progress record as one JSON file whose path is fixed
 * when the store is built. ReadAsync returns null both for a missing file and for one that fails
 * to open or parse, so callers see both cases as no saved enrollment. WriteAsync serializes to a
 * .tmp sibling before moving it over the target, and ClearAsync deletes the file, logging any
 * failure.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Default <see cref="IEnrollmentStateStore"/> backed by a single JSON file under
/// the agent's ProgramData directory. Path is
/// <see cref="AgentOptions.Enrollment"/>.StateFilePath, resolved relative to
/// <c>%ProgramData%</c> when not absolute.
/// </summary>
public sealed class FileEnrollmentStateStore : IEnrollmentStateStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly ILogger<FileEnrollmentStateStore> _logger;

    public FileEnrollmentStateStore(
        IOptions<AgentOptions> options,
        ILogger<FileEnrollmentStateStore> logger)
    {
        _logger = logger;
        var configured = options.Value.Enrollment.StateFilePath;
        // Rooted settings are used as given; relative ones are placed under the common application
        // data folder.
        _path = Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                configured);
    }

    public string FilePath => _path;

    public async Task<EnrollmentState?> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<EnrollmentState>(stream, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to read enrollment state file at {Path}; treating as unstarted (will re-enroll).",
                _path);
            return null;
        }
    }

    public async Task WriteAsync(EnrollmentState state, CancellationToken ct = default)
    {
        // A null record is refused before any directory or file is touched, so no write ever
        // starts for it.
        ArgumentNullException.ThrowIfNull(state);

        // Creating the directory first lets the first write succeed on a fresh machine;
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("Enrollment state path has no directory component: " + _path));

        // Atomic write via temp+rename — a crash mid-write leaves the old file
        // intact rather than a half-written one that we'd fail to deserialize.
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOpts, ct);
        }
        File.Move(tmp, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        // A file that is already gone is skipped, and any delete error is logged and swallowed, so
        // the returned task always completes without error.
        if (File.Exists(_path))
        {
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete enrollment state file at {Path}.", _path);
            }
        }
        return Task.CompletedTask;
    }
}
