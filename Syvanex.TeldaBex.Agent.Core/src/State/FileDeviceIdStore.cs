/*
 * Keeps the device GUID and an optional hardware UUID together in one JSON file at a path resolved
 * once from options. Both public readers call ReadStateAsync and take one field from its result,
 * so each read parses the whole file, and a missing or unreadable file gives null for both. Every
 * write replaces the whole record through a .tmp file that is moved over the target. ClearAsync
 * deletes the file and logs a failure instead of throwing.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.State;

/// <summary>
/// Default <see cref="IDeviceIdStore"/> backed by a single JSON file under the
/// agent's ProgramData directory. Path is
/// <see cref="AgentOptions.State"/>.DeviceIdPath, resolved relative to
/// <c>%ProgramData%</c> when not absolute.
/// </summary>
public sealed class FileDeviceIdStore : IDeviceIdStore
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _path;
    private readonly ILogger<FileDeviceIdStore> _logger;

    public FileDeviceIdStore(
        IOptions<AgentOptions> options,
        ILogger<FileDeviceIdStore> logger)
    {
        _logger = logger;
        var configured = options.Value.State.DeviceIdPath;
        _path = Path.IsPathRooted(configured)
            ? configured
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                configured);
    }

    public string FilePath => _path;

    public async Task<Guid?> ReadAsync(CancellationToken ct = default)
        => (await ReadStateAsync(ct))?.DeviceId;

    public async Task<string?> ReadHardwareUuidAsync(CancellationToken ct = default)
        => (await ReadStateAsync(ct))?.HardwareUuid;

    private async Task<PersistedState?> ReadStateAsync(CancellationToken ct)
    {
        if (!File.Exists(_path))
            return null;

        try
        {
            await using var stream = File.OpenRead(_path);
            // Because names match case-insensitively, a file with a camel-case deviceId key still
            // loads; a file without that key loads with DeviceId as Guid.Empty, which ReadAsync
            // then returns instead of null.
            return await JsonSerializer.DeserializeAsync<PersistedState>(stream, JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read device-id file at {Path}; treating as unregistered.", _path);
            return null;
        }
    }

    /// <summary>
    /// This overload stores null for the hardware UUID, so it erases any value saved earlier by the
    /// two-argument overload.
    /// </summary>
    public Task WriteAsync(Guid deviceId, CancellationToken ct = default)
        => WriteAsync(deviceId, hardwareUuid: null, ct);

    public async Task WriteAsync(Guid deviceId, string? hardwareUuid, CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)
            ?? throw new InvalidOperationException("Device-id path has no directory component: " + _path));

        var tmp = _path + ".tmp";
        var state = new PersistedState { DeviceId = deviceId, HardwareUuid = hardwareUuid };
        await using (var stream = File.Create(tmp))
        {
            await JsonSerializer.SerializeAsync(stream, state, JsonOpts, ct);
        }
        // Overwrite replaces an existing file; if serialization or cancellation throws before this
        // line, the previous file is left as it was, and the leftover .tmp is truncated by
        // File.Create on the next write.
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
                _logger.LogWarning(ex, "Failed to delete device-id file at {Path}; re-registration may pick up the old id on next read.", _path);
            }
        }
        return Task.CompletedTask;
    }

    // File schema preserves the original `{ "deviceId": "<guid>" }` shape as a
    // superset; missing hardwareUuid is fine for existing agents on upgrade.
    private sealed class PersistedState
    {
        public Guid DeviceId { get; set; }
        public string? HardwareUuid { get; set; }
    }
}
