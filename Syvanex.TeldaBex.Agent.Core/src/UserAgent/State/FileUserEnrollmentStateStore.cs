/*
 * Saves the user enrolment record as one JSON file at Enrollment.StateFilePath, resolved under the
 * user's application data. A missing or unreadable file reads as null; writes go through a .tmp
 * sibling moved over the target; ClearAsync deletes the file and logs a failure.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

/// <summary>
/// Uses the same read and write scheme as the deployment store, plus ClearAsync. After a clear,
/// ReadAsync returns null, the same value it gives for a missing or unreadable file.
/// </summary>
public sealed class FileUserEnrollmentStateStore : IUserEnrollmentStateStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly ILogger<FileUserEnrollmentStateStore> _logger;

    public FileUserEnrollmentStateStore(
        IOptions<UserAgentOptions> options,
        ILogger<FileUserEnrollmentStateStore> logger)
    {
        _logger = logger;
        _path = UserAgentPaths.Resolve(options.Value.Enrollment.StateFilePath);
    }

    public async Task<UserEnrollmentState?> ReadAsync(CancellationToken ct = default)
    {
        // A missing file returns null silently; only a file that exists but fails to open or parse
        // is logged.
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<UserEnrollmentState>(stream, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read user enrollment state file at {Path}; treating as unstarted (will re-enroll).", _path);
            return null;
        }
    }

    public async Task WriteAsync(UserEnrollmentState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        // GetDirectoryName yields null for a root path, which becomes an InvalidOperationException
        // before anything is written.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("User enrollment state path has no directory component: " + _path));

        var tmp = _path + ".tmp";
        // Closing the stream before File.Move ensures the whole JSON is on disk. A failed or
        // cancelled serialise leaves the previous record in place and a stray .tmp.
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOpts, ct);
        }
        // overwrite: true replaces an existing record in a single move, so _path never holds a
        // half-written file.
        File.Move(tmp, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        // Nothing happens when the file is absent. A delete that throws is only logged, so the old
        // record survives and the next ReadAsync still returns it.
        if (File.Exists(_path))
        {
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete user enrollment state file at {Path}.", _path);
            }
        }
        // Completes synchronously and never observes ct.
        return Task.CompletedTask;
    }
}
