/*
 * Reads and writes deployment targets through the shared TeldaBexDbContext. AddAsync only stages a
 * new target, and SaveAsync commits it, while DeleteAsync removes a target and commits in one
 * step. Lists come back oldest first by CreatedAt. Only the single lookup and the full list
 * eagerly load both certificate navigations; the per-certificate queries leave them unloaded.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class DeploymentTargetRepository : IDeploymentTargetRepository
{
    private readonly TeldaBexDbContext _db;

    public DeploymentTargetRepository(TeldaBexDbContext db) => _db = db;

    /// <summary>
    /// Returns null when no target has the id.
    /// </summary>
    public Task<DeploymentTarget?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.DeploymentTargets
              .Include(t => t.PublicCertificate)
              .Include(t => t.IssuedCertificate)
              .FirstOrDefaultAsync(t => t.Id == id, ct);

    public async Task<IReadOnlyList<DeploymentTarget>> GetAllAsync(CancellationToken ct = default)
        => await _db.DeploymentTargets
                    .Include(t => t.PublicCertificate)
                    .Include(t => t.IssuedCertificate)
                    .OrderBy(t => t.CreatedAt)
                    .ToListAsync(ct);

    public async Task<IReadOnlyList<DeploymentTarget>> GetByPublicCertAsync(Guid publicCertId, CancellationToken ct = default)
        => await _db.DeploymentTargets
                    .Where(t => t.PublicCertificateId == publicCertId)
                    .OrderBy(t => t.CreatedAt)
                    .ToListAsync(ct);

    public async Task<IReadOnlyList<DeploymentTarget>> GetByIssuedCertAsync(Guid issuedCertId, CancellationToken ct = default)
        => await _db.DeploymentTargets
                    .Where(t => t.IssuedCertificateId == issuedCertId)
                    .OrderBy(t => t.CreatedAt)
                    .ToListAsync(ct);

    /// <summary>
    /// The count runs in the database, and every type other than LocalMachine counts, so any new
    /// enum value needs a licence by default.
    /// </summary>
    public Task<int> CountLicensedAsync(CancellationToken ct = default)
        => _db.DeploymentTargets
              .CountAsync(t => t.Type != DeploymentTargetType.LocalMachine, ct);

    /// <summary>
    /// Only stages the entity; nothing is written until SaveAsync, which also commits any other
    /// pending changes on the shared context.
    /// </summary>
    public async Task AddAsync(DeploymentTarget target, CancellationToken ct = default)
        => await _db.DeploymentTargets.AddAsync(target, ct);

    public Task SaveAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);

    /// <summary>
    /// Removes and saves at once, so other changes staged on the same context are committed along
    /// with the delete.
    /// </summary>
    public Task DeleteAsync(DeploymentTarget target, CancellationToken ct = default)
    {
        _db.DeploymentTargets.Remove(target);
        return _db.SaveChangesAsync(ct);
    }
}
