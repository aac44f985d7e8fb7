/*
 * Deploys certificates to their targets, either at once (Deploy*) or by queueing runs (StartDeploy*)
 * that ProcessPendingDeploymentsAsync completes later. Implemented by DeploymentService.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Deployment;

public interface IDeploymentService
{
    /// <summary>
    /// A manual trigger is the default when one target is deployed.
    /// </summary>
    Task<DeploymentRun> DeployTargetAsync(
        Guid targetId,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default);

    /// <summary>
    /// Deploys every target of one certificate; the id is paired with a CertSource, and the default
    /// trigger here is PostIssuance.
    /// </summary>
    Task<DeploymentRun> DeployAllForCertAsync(
        Guid certId,
        CertSource source,
        DeploymentTrigger trigger = DeploymentTrigger.PostIssuance,
        CancellationToken ct = default);

    Task<DeploymentRun> StartDeployTargetAsync(
        Guid targetId,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default);

    /// <summary>
    /// The queued per-certificate form defaults to a manual trigger, unlike the immediate one.
    /// </summary>
    Task<DeploymentRun> StartDeployAllForCertAsync(
        Guid certId,
        CertSource source,
        DeploymentTrigger trigger = DeploymentTrigger.Manual,
        CancellationToken ct = default);

    /// <summary>
    /// Returns an integer count.
    /// </summary>
    Task<int> DeployScheduledDueAsync(CancellationToken ct = default);

    Task ProcessPendingDeploymentsAsync(CancellationToken ct = default);
}
