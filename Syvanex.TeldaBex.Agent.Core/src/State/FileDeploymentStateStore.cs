/*
 * Persists the agent's deployment index as one indented JSON file whose location is fixed once in
 * the constructor. ReadAsync maps a missing or unreadable file to null, WriteAsync writes a
 * sibling .tmp file and moves it over the target, and ClearAsync deletes the file. The three calls
 * share only the resolved path and keep no cached copy, so every read goes to disk and sees the
 * last completed write.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Default <see cref="IDeploymentStateStore"/> backed by a single JSON file under
/// the agent's ProgramData state directory. Path is
/// <see cref="AgentOptions.Deployment"/>.StateFilePath, resolved relative to
/// <c>%ProgramData%</c> when not absolute.
/// </summary>
public sealed class FileDeploymentStateStore : IDeploymentStateStore
{
    /// <summary>
    /// Reading matches property names in any casing, while writing keeps the C# names as declared
    /// because no naming policy is set.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly ILogger<FileDeploymentStateStore> _logger;

    public FileDeploymentStateStore(
        IOptions<AgentOptions> options,
        ILogger<FileDeploymentStateStore> logger)
    {
        _logger = logger;
        var configured = options.Value.Deployment.StateFilePath;
        // A rooted setting is used unchanged; a relative one is joined to the common application
        // data folder (C:\ProgramData on a default Windows install), so a relative value like
        // folder\file.json resolves to C:\ProgramData\folder\file.json.
        _path = Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                configured);
    }

    public string FilePath => _path;

    public async Task<DeploymentState?> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<DeploymentState>(stream, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to read deployment state file at {Path}; treating as empty (worker will re-derive from the cert store).",
                _path);
            return null;
        }
    }

    public async Task WriteAsync(DeploymentState state, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(state);

        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("Deployment state path has no directory component: " + _path));

        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOpts, ct);
        }
        File.Move(tmp, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        if (File.Exists(_path))
        {
            try
            {
                File.Delete(_path);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to delete deployment state file at {Path}.", _path);
            }
        }
        return Task.CompletedTask;
    }
}
