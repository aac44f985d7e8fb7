/*
 * Stores one-time enrollment challenges, keyed by id and looked up by token hash. Adds and updates
 * go through the change tracker and SaveChanges. Purge and revoke each run as a single set-based
 * SQL statement that bypasses the tracker, so challenge objects already loaded in this context
 * keep their old values.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

internal sealed class ScepChallengeRepository : IScepChallengeRepository
{
    private readonly TeldaBexDbContext _db;

    public ScepChallengeRepository(TeldaBexDbContext db) => _db = db;

    public Task<ScepChallenge?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default) =>
        _db.ScepChallenges.FirstOrDefaultAsync(c => c.TokenHash == tokenHash, ct);

    public Task<ScepChallenge?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.ScepChallenges.FindAsync([id], ct).AsTask();

    public async Task SaveAsync(ScepChallenge challenge, CancellationToken ct = default)
    {
        _db.ScepChallenges.Add(challenge);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(ScepChallenge challenge, CancellationToken ct = default)
    {
        _db.ScepChallenges.Update(challenge);
        await _db.SaveChangesAsync(ct);
    }

    public async Task<int> PurgeExpiredAsync(DateTime olderThan, CancellationToken ct = default) =>
        await _db.ScepChallenges
            .Where(c => c.ExpiresAt < olderThan || c.ConsumedAt != null)
            .ExecuteDeleteAsync(ct);

    public async Task<IReadOnlyList<ScepChallenge>> GetByEndpointIdAsync(Guid scepEndpointId, CancellationToken ct = default) =>
        await _db.ScepChallenges
            .Where(c => c.ScepEndpointId == scepEndpointId)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

    public async Task<bool> RevokeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default) =>
        await _db.ScepChallenges
            .Where(c => c.Id == id && c.ConsumedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(c => c.IsRevoked, true)
                .SetProperty(c => c.RevokedAt, nowUtc),
                ct) == 1;
}
