/*
 * Checks which push-related ports (135, 445, 5985, 5986) answer on a host.
 */
namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

public interface IPushPortProbe
{
    Task<PushPorts> ProbeAsync(string host, CancellationToken ct = default);
}
