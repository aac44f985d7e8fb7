/*
 * One deployment executor per target type. DeploymentService keys them by TargetType and hands
 * each target's certificate material to the executor registered for its type.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

public interface IDeploymentExecutor
{
    DeploymentTargetType TargetType { get; }

    Task<ExecutorResult> ExecuteAsync(DeploymentTarget target, CertMaterial material, CancellationToken ct = default);
}
