/*
 * Heartbeat sent by an agent, carrying only its reported version.
 */
namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record HeartbeatRequest
{
    public string AgentVersion { get; init; }
}
