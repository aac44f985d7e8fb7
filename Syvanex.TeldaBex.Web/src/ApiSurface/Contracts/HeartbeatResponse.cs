/*
 * Heartbeat reply whose unset fields default to "None" and fresh settings.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed class HeartbeatResponse
{
    public string PendingCommand { get; init; } = "None";
    public AgentSettingsDto AgentSettings { get; init; } = new();
}
