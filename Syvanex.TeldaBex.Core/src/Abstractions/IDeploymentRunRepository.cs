/*
 * History of deployment runs, queried by run id, by the public or issued certificate deployed, or
 * by target. GetActiveAsync returns the runs still pending or running. Writes follow the
 * add-then-save pattern.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IDeploymentRunRepository
{
    Task<DeploymentRun?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// limit defaults to 100 and caps the number of runs returned.
    /// </summary>
    Task<IReadOnlyList<DeploymentRun>> GetAllAsync(int limit = 100, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentRun>> GetByPublicCertAsync(Guid publicCertId, CancellationToken ct = default);
    Task<IReadOnlyList<DeploymentRun>> GetByIssuedCertAsync(Guid issuedCertId, CancellationToken ct = default);
    /// <summary>
    /// Per-target history, capped at 50 runs by default.
    /// </summary>
    Task<IReadOnlyList<DeploymentRun>> GetByTargetIdAsync(Guid targetId, int limit = 50, CancellationToken ct = default);

    /// <summary>Runs that are in-flight (Pending or Running) — for status dashboards.</summary>
    Task<IReadOnlyList<DeploymentRun>> GetActiveAsync(CancellationToken ct = default);

    Task AddAsync(DeploymentRun run, CancellationToken ct = default);
    /// <summary>
    /// Commits runs queued by AddAsync and any status changes made to runs loaded from this
    /// repository.
    /// </summary>
    Task SaveAsync(CancellationToken ct = default);
}
