/*
 * One row per agent heartbeat, keyed to its device, holding the reported agent version and source
 * IP. ReceivedAt is stamped when the object is built.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A heartbeat received from a device's agent, indicating liveness and configuration state.
/// </summary>
public sealed class DeviceHeartbeat
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid DeviceId { get; set; }
    public Device? Device { get; set; }
    public string? AgentVersion { get; set; }
    public string? IpAddress { get; set; }
    public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;
}
