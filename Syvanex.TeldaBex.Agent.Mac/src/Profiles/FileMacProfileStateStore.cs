/*
 * Stores a single MacProfilePromptState as indented JSON at the StateFilePath taken from options
 * when the store is constructed. ReadAsync returns null both for a missing file and for any read
 * or parse error, logging only the errors. WriteAsync replaces the whole file through a temporary
 * file, and ClearAsync deletes it. The file holds one record, so each write replaces whatever
 * record was stored before.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Syvanex.TeldaBex.Agent.Mac.Profiles;

/// <summary>Persists <see cref="MacProfilePromptState"/> as a single JSON file.</summary>
/// <remarks>
/// An unreadable or missing file is treated as "start over" — at worst the operator is reminded
/// again, which is the safe direction to fail in.
/// </remarks>
public sealed class FileMacProfileStateStore : IMacProfileStateStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly ILogger<FileMacProfileStateStore> _logger;
    private readonly string _path;

    public FileMacProfileStateStore(IOptions<MacProfileOptions> options, ILogger<FileMacProfileStateStore> logger)
    {
        _logger = logger;
        _path = options.Value.StateFilePath;
    }

    public async Task<MacProfilePromptState?> ReadAsync(CancellationToken ct = default)
    {
        // A missing file is the normal first-run case and is not logged.
        if (!File.Exists(_path)) return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            // A file containing JSON null also yields null here, with no warning.
            return await JsonSerializer.DeserializeAsync<MacProfilePromptState>(stream, Json, ct);
        }
        catch (Exception ex)
        {
            // This also catches cancellation, so a cancelled read looks the same as an empty
            // store.
            _logger.LogWarning(ex, "Could not read {Path}; treating it as empty.", _path);
            return null;
        }
    }

    public async Task WriteAsync(MacProfilePromptState state, CancellationToken ct = default)
    {
        // Creates the parent directory on the first write; a directory that already exists is left
        // unchanged.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

        // Write-then-rename so a crash mid-write cannot leave a half-file that fails to parse next time.
        var tmp = _path + ".tmp";
        await using (var stream = File.Create(tmp))
            await JsonSerializer.SerializeAsync(stream, state, Json, ct);
        // Setting overwrite lets the rename replace an existing state file in a single step.
        File.Move(tmp, _path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken ct = default)
    {
        // Deletion errors are logged and swallowed, so a clear never throws, and the method always
        // completes synchronously.
        try { if (File.Exists(_path)) File.Delete(_path); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not delete {Path}.", _path); }
        return Task.CompletedTask;
    }
}
