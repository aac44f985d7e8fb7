/*
 * Storage for deployment targets. A target points at either a public certificate or an issued
 * identity certificate, and can be found through either link. CountLicensedAsync counts enabled
 * targets of both kinds for the licence limit. New targets go through AddAsync, and edits to
 * loaded targets are committed by SaveAsync.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IDeploymentTargetRepository
{
    Task<DeploymentTarget?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// Returns every target, with no filter on certificate type or enabled state.
    /// </summary>
    Task<IReadOnlyList<DeploymentTarget>> GetAllAsync(CancellationToken ct = default);

    /// <summary>Returns all targets that reference the given public certificate.</summary>
    Task<IReadOnlyList<DeploymentTarget>> GetByPublicCertAsync(Guid publicCertId, CancellationToken ct = default);

    /// <summary>
    /// Returns all targets linked to the given identity certificate. Used by EST /cert/{id}
    /// to surface per-cert deployment coverage to device agents.
    /// </summary>
    Task<IReadOnlyList<DeploymentTarget>> GetByIssuedCertAsync(Guid issuedCertId, CancellationToken ct = default);

    /// <summary>Count distinct enabled targets that count against the Professional licence
    /// limit — i.e. all IssuedCertificate-type and PublicCertificate-type targets.</summary>
    Task<int> CountLicensedAsync(CancellationToken ct = default);

    /// <summary>
    /// Queues a new target, which is written when SaveAsync is called.
    /// </summary>
    Task AddAsync(DeploymentTarget target, CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
    /// <summary>
    /// Deletion takes the loaded target instance, not its id.
    /// </summary>
    Task DeleteAsync(DeploymentTarget target, CancellationToken ct = default);
}
