/*
 * Saves the user deployment index as one JSON file at Deployment.StateFilePath, resolved under the
 * user's application data. A missing or unreadable file reads as null; writes go through a .tmp
 * sibling moved over the target.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

/// <summary>
/// No copy is cached: each ReadAsync reopens the file and each WriteAsync replaces it whole, so the
/// last completed write wins.
/// </summary>
public sealed class FileUserDeploymentStateStore : IUserDeploymentStateStore
{
    /// <summary>
    /// Shared by read and write; case-insensitive names let a file whose property names differ only
    /// in casing still bind.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly ILogger<FileUserDeploymentStateStore> _logger;

    public FileUserDeploymentStateStore(
        IOptions<UserAgentOptions> options,
        ILogger<FileUserDeploymentStateStore> logger)
    {
        _logger = logger;
        // Resolved once at construction, so a later change to StateFilePath is not seen by this
        // instance.
        _path = UserAgentPaths.Resolve(options.Value.Deployment.StateFilePath);
    }

    public async Task<UserDeploymentState?> ReadAsync(CancellationToken ct = default)
    {
        // The existence check returns null for a missing file without logging; corrupt JSON or an
        // I/O error instead reaches the catch and is logged.
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<UserDeploymentState>(stream, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read user deployment state file at {Path}; treating as empty.", _path);
            return null;
        }
    }

    public async Task WriteAsync(UserDeploymentState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("User deployment state path has no directory component: " + _path));

        var tmp = _path + ".tmp";
        // The stream closes when this block ends, before the move, so the .tmp is complete when it
        // replaces the target. If serialising fails or is cancelled, the old file stays and the
        // .tmp is left behind.
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOpts, ct);
        }
        File.Move(tmp, _path, overwrite: true);
    }
}
