/*
 * Reads the device id that the machine agent stored as JSON, for the user-side code. The path
 * comes from options, falls back to a default relative path when blank, and is rooted under the
 * common application-data folder when relative. A missing file, unreadable or malformed content,
 * or an empty id all yield null instead of an exception.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Configuration;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

/// <summary>
/// <see cref="IDeviceIdLookup"/> that reads the machine's persisted <c>device.json</c>.
/// </summary>
public sealed class MachineDeviceIdLookup : IDeviceIdLookup
{
    private const string DefaultRelativePath = "Syvanex/TeldaBex/Agent/device.json";

    private readonly string _path;

    public MachineDeviceIdLookup(IOptions<UserAgentOptions> options)
        : this(options.Value.Server.MachineDeviceIdPath)
    { }

    internal MachineDeviceIdLookup(string? configuredPath = null)
    {
        // A null, empty or whitespace option selects the default relative path.
        var raw = string.IsNullOrWhiteSpace(configuredPath)
            ? DefaultRelativePath
            : configuredPath;
        _path = Path.IsPathRooted(raw)
            ? raw
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                raw);
    }

    public async Task<Guid?> GetDeviceIdAsync(CancellationToken ct = default)
    {
        if (!File.Exists(_path)) return null;
        try
        {
            await using var stream = File.OpenRead(_path);
            // Names match case-insensitively, so "deviceId" fills DeviceId; a JSON file without
            // that property leaves Guid.Empty.
            var state = await JsonSerializer.DeserializeAsync<PersistedDeviceState>(
                stream,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                ct);
            // A JSON null literal gives a null state, and Guid.Empty also counts as no id.
            return state?.DeviceId is { } id && id != Guid.Empty ? id : null;
        }
        catch
        {
            // Every exception, cancellation included, is read as no id.
            return null;
        }
    }

    private sealed class PersistedDeviceState
    {
        public Guid DeviceId { get; set; }
    }
}
