namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Device-presence rules referenced by both the device-list / agent-tree UI projections and the
/// remote-command dispatch path. Hoisted to a single source so the agent dispatch
/// (<c>AgentService.QueueControlCommandAsync</c>) can refuse to queue a command against a
/// transiently-offline device without the admin having to refresh the page.
/// </summary>
public static class DeviceStatusRules
{
    /// <summary>
    /// How long after the last heartbeat a device keeps the "online" classification.
    /// Set to comfortably exceed the agent's default 300 s heartbeat interval after the
    /// configured 30 s jitter band, so a single missed beat does not flap the badge.
    /// </summary>
    public static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(10);
}
