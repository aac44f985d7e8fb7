/*
 * Asynchronous read, write and clear of a single DeploymentState record.
 */
namespace Syvanex.TeldaBex.Agent.Core.State;

public interface IDeploymentStateStore
{
    Task<DeploymentState> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(DeploymentState state, CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
