/*
 * Stores one-time agent install tokens that are looked up by their stored hash, and enforces use
 * limits and revocation inside the database. SaveAsync inserts and commits immediately.
 * TryConsumeAsync and RevokeAsync run direct conditional UPDATEs that skip the change tracker, so
 * token entities already loaded in this context keep their old values. The only shared state is
 * the injected TeldaBexDbContext.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

/// <summary>
/// EF-backed repository for one-time agent install tokens. Methods are
/// kept close to the EF query shape rather than burying intent in
/// service code. <see cref="TryConsumeAsync"/> performs an atomic
/// conditional UPDATE so two concurrent enrolments cannot both win the
/// same token.
/// </summary>
public sealed class AgentInstallTokenRepository(TeldaBexDbContext db) : IAgentInstallTokenRepository
{
    /// <summary>
    /// Matches the stored hex hash exactly, so the caller must hash and hex-encode the raw token
    /// the same way as when it was saved. Returns null when no token matches.
    /// </summary>
    public Task<AgentInstallToken?> GetByHashAsync(string tokenHashHex, CancellationToken ct = default)
        => db.AgentInstallTokens.FirstOrDefaultAsync(t => t.TokenHash == tokenHashHex, ct);

    /// <summary>
    /// FindAsync first returns a token already tracked by this context and only queries the
    /// database otherwise.
    /// </summary>
    public Task<AgentInstallToken?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => db.AgentInstallTokens.FindAsync([id], ct).AsTask();

    public async Task<IReadOnlyList<AgentInstallToken>> GetAllAsync(CancellationToken ct = default)
        => await db.AgentInstallTokens
            .OrderByDescending(t => t.CreatedAt)
            .ToListAsync(ct);

    public async Task SaveAsync(AgentInstallToken token, CancellationToken ct = default)
    {
        db.AgentInstallTokens.Add(token);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// With MaxUses 1 and UseCount 0, the first caller matches the row, sets UseCount to 1 and gets
    /// true. A second caller then fails UseCount &lt; MaxUses and gets false. A revoked token, an
    /// unknown id, or ExpiresAt equal to nowUtc also gives false, and the caller cannot tell these
    /// cases apart.
    /// </summary>
    public async Task<bool> TryConsumeAsync(Guid id, DateTime nowUtc,
        string? fqdn, string? ipAddress, CancellationToken ct = default)
    {
        // Single-statement conditional UPDATE. Postgres serialises the
        // row lock around this predicate, so two concurrent callers
        // racing for the last available use of a token cannot both
        // win — the loser's UPDATE matches zero rows.
        var rows = await db.AgentInstallTokens
            .Where(t => t.Id == id
                     && !t.IsRevoked
                     && t.ExpiresAt > nowUtc
                     && t.UseCount < t.MaxUses)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.UseCount, t => t.UseCount + 1)
                .SetProperty(t => t.LastUsedAt, nowUtc)
                .SetProperty(t => t.LastUsedByFqdn, fqdn)
                .SetProperty(t => t.LastUsedIpAddress, ipAddress),
                ct);
        return rows == 1;
    }

    /// <summary>
    /// Returns true whether this call revoked the token or it was already revoked, and false only
    /// when no row has the id. A repeat call leaves the first RevokedAt in place.
    /// </summary>
    public async Task<bool> RevokeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default)
    {
        var rows = await db.AgentInstallTokens
            .Where(t => t.Id == id && !t.IsRevoked)
            .ExecuteUpdateAsync(s => s
                .SetProperty(t => t.IsRevoked, true)
                .SetProperty(t => t.RevokedAt, nowUtc),
                ct);
        // Distinguish "already revoked" from "row not found".
        if (rows == 0)
        {
            return await db.AgentInstallTokens.AnyAsync(t => t.Id == id, ct);
        }
        return true;
    }

    /// <summary>
    /// Deletes every token with ExpiresAt strictly before the cutoff, whatever its use count or
    /// revocation state, and returns how many rows were removed.
    /// </summary>
    public Task<int> PurgeExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default)
        => db.AgentInstallTokens
            .Where(t => t.ExpiresAt < cutoffUtc)
            .ExecuteDeleteAsync(ct);
}
