/*
 * Queries deployment run history, with its per-target results, through TeldaBexDbContext. Listing
 * queries return runs newest first by StartedAt, except GetActiveAsync, which returns unfinished
 * runs oldest first. AddAsync only stages new runs, and they are written when SaveAsync commits
 * every pending change on the shared context. Runs are never deleted here.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class DeploymentRunRepository : IDeploymentRunRepository
{
    private readonly TeldaBexDbContext _db;

    public DeploymentRunRepository(TeldaBexDbContext db) => _db = db;

    public Task<DeploymentRun?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.DeploymentRuns
              .Include(r => r.TargetResults)
              .FirstOrDefaultAsync(r => r.Id == id, ct);

    /// <summary>
    /// The limit applies after sorting, in the database, so the default of 100 keeps the 100 most
    /// recent runs.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentRun>> GetAllAsync(int limit = 100, CancellationToken ct = default)
        => await _db.DeploymentRuns
                    .Include(r => r.TargetResults)
                    .OrderByDescending(r => r.StartedAt)
                    .Take(limit)
                    .ToListAsync(ct);

    public async Task<IReadOnlyList<DeploymentRun>> GetByPublicCertAsync(Guid publicCertId, CancellationToken ct = default)
        => await _db.DeploymentRuns
                    .Include(r => r.TargetResults)
                    .Where(r => r.PublicCertificateId == publicCertId)
                    .OrderByDescending(r => r.StartedAt)
                    .ToListAsync(ct);

    public async Task<IReadOnlyList<DeploymentRun>> GetByIssuedCertAsync(Guid issuedCertId, CancellationToken ct = default)
        => await _db.DeploymentRuns
                    .Include(r => r.TargetResults)
                    .Where(r => r.IssuedCertificateId == issuedCertId)
                    .OrderByDescending(r => r.StartedAt)
                    .ToListAsync(ct);

    /// <summary>
    /// The filtered Include loads only this target's result rows, so TargetResults does not hold
    /// the whole run. The Where drops runs that have no result for the target. For example, a run
    /// over targets A and B, queried for A, comes back with only A's result.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentRun>> GetByTargetIdAsync(Guid targetId, int limit = 50, CancellationToken ct = default)
        => await _db.DeploymentRuns
                    .Include(r => r.TargetResults.Where(tr => tr.DeploymentTargetId == targetId))
                    .Where(r => r.TargetResults.Any(tr => tr.DeploymentTargetId == targetId))
                    .OrderByDescending(r => r.StartedAt)
                    .Take(limit)
                    .ToListAsync(ct);

    /// <summary>
    /// A run counts as active while CompletedAt is null.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentRun>> GetActiveAsync(CancellationToken ct = default)
        => await _db.DeploymentRuns
                    .Include(r => r.TargetResults)
                    .Where(r => r.CompletedAt == null)
                    .OrderBy(r => r.StartedAt)
                    .ToListAsync(ct);

    public async Task AddAsync(DeploymentRun run, CancellationToken ct = default)
        => await _db.DeploymentRuns.AddAsync(run, ct);

    public Task SaveAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);
}
