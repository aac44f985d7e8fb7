/*
 * Reads and writes deployment credentials through TeldaBexDbContext. AddAsync only stages an entity
 * until SaveAsync commits it, while DeleteAsync removes a credential and commits at once.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class DeploymentCredentialRepository : IDeploymentCredentialRepository
{
    private readonly TeldaBexDbContext _db;

    public DeploymentCredentialRepository(TeldaBexDbContext db) => _db = db;

    /// <summary>
    /// Returns null when no credential matches the id.
    /// </summary>
    public Task<DeploymentCredential?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.DeploymentCredentials.FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Sorting by Name happens in the database, so the order follows the column's collation.
    /// </summary>
    public async Task<IReadOnlyList<DeploymentCredential>> GetAllAsync(CancellationToken ct = default)
        => await _db.DeploymentCredentials.OrderBy(c => c.Name).ToListAsync(ct);

    public async Task AddAsync(DeploymentCredential credential, CancellationToken ct = default)
        => await _db.DeploymentCredentials.AddAsync(credential, ct);

    public Task SaveAsync(CancellationToken ct = default) => _db.SaveChangesAsync(ct);

    public Task DeleteAsync(DeploymentCredential credential, CancellationToken ct = default)
    {
        _db.DeploymentCredentials.Remove(credential);
        return _db.SaveChangesAsync(ct);
    }
}
