/*
 * Reads and writes user deployment state; unlike the machine store, it has no ClearAsync.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

public interface IUserDeploymentStateStore
{
    Task<UserDeploymentState> ReadAsync(CancellationToken ct = default);
    Task WriteAsync(UserDeploymentState state, CancellationToken ct = default);
}
