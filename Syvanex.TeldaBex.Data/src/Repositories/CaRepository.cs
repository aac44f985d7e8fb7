/*
 * Reads and writes certificate authorities through the database context. Internal agent-identity
 * CAs are kept out of the active, list and roots queries and are served only by their own lookups,
 * where a set retirement time marks a retired CA. Sorting IsSystemDefault in descending order puts
 * the flagged default first, because true sorts after false. Add, update and delete save at once,
 * while setting the default runs bulk updates that bypass tracked entities.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class CaRepository : ICaRepository
{
    private readonly TeldaBexDbContext _db;

    public CaRepository(TeldaBexDbContext db) => _db = db;

    /// <summary>
    /// Returns the user-facing active CA used to sign agent certificates. The
    /// system default is preferred so an explicit <c>Set default</c> in the UI
    /// wins over <c>CreatedAt</c>; agent-identity CAs are excluded so the
    /// internal agent root is never picked here. Falls back to the oldest
    /// active CA when no CA is flagged as system default.
    /// </summary>
    public Task<CertificateAuthority?> GetActiveAsync(CancellationToken ct = default)
        => _db.CertificateAuthorities
            .Where(ca => ca.IsActive && !ca.IsAgentIdentityCa)
            .OrderByDescending(ca => ca.IsSystemDefault)
            .ThenBy(ca => ca.CreatedAt)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Returns every user-facing CA for the management list, including the
    /// parent navigation. Agent-identity CAs are excluded.
    /// </summary>
    public async Task<IReadOnlyList<CertificateAuthority>> GetAllAsync(CancellationToken ct = default)
        => await _db.CertificateAuthorities
            .Include(ca => ca.ParentCa)
            .Where(ca => !ca.IsAgentIdentityCa)
            .OrderByDescending(ca => ca.IsSystemDefault)
            .ThenBy(ca => ca.CaType)
            .ThenBy(ca => ca.Name)
            .ToListAsync(ct);

    /// <summary>
    /// Returns "root" user-facing CAs only — those without an issuer. The
    /// tree view uses this list as the top of the hierarchy.
    /// </summary>
    public async Task<IReadOnlyList<CertificateAuthority>> GetRootsAsync(CancellationToken ct = default)
        => await _db.CertificateAuthorities
            .Where(ca => ca.ParentCaId == null && !ca.IsAgentIdentityCa)
            .OrderBy(ca => ca.Name)
            .ToListAsync(ct);

    /// <summary>Active agent-identity CA (used for mTLS bootstrapping). Null when missing.</summary>
    public Task<CertificateAuthority?> GetAgentIdentityCaAsync(CancellationToken ct = default)
        => _db.CertificateAuthorities
            .Where(ca => ca.IsAgentIdentityCa && ca.AgentIdentityCaRetiredAt == null)
            .OrderByDescending(ca => ca.NotBefore)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// With includeRetired false, rows that carry a retirement time are dropped, and in either case
    /// the newest NotBefore comes first.
    /// </summary>
    public async Task<IReadOnlyList<CertificateAuthority>> GetAgentIdentityCasAsync(
        bool includeRetired = false, CancellationToken ct = default)
        => await _db.CertificateAuthorities
            .Where(ca => ca.IsAgentIdentityCa && (includeRetired || ca.AgentIdentityCaRetiredAt == null))
            .OrderByDescending(ca => ca.NotBefore)
            .ToListAsync(ct);

    /// <summary>
    /// Unlike the roots and list queries, this one does not filter out agent-identity children.
    /// </summary>
    public async Task<IReadOnlyList<CertificateAuthority>> GetByParentAsync(
        Guid parentCaId, CancellationToken ct = default)
        => await _db.CertificateAuthorities
            .Where(ca => ca.ParentCaId == parentCaId)
            .OrderBy(ca => ca.Name)
            .ToListAsync(ct);

    /// <summary>
    /// The parent navigation is loaded as well, so a caller can read the issuer without a second
    /// query.
    /// </summary>
    public Task<CertificateAuthority?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.CertificateAuthorities.Include(ca => ca.ParentCa).FirstOrDefaultAsync(ca => ca.Id == id, ct);

    public async Task SaveAsync(CertificateAuthority ca, CancellationToken ct = default)
    {
        // Add marks the CA, along with any untracked related entities, as new, so saving inserts
        // it rather than updating it.
        _db.CertificateAuthorities.Add(ca);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Update marks the entity as modified, so every mapped column is written, not only the ones
    /// that changed.
    /// </summary>
    public async Task UpdateAsync(CertificateAuthority ca, CancellationToken ct = default)
    {
        _db.CertificateAuthorities.Update(ca);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(CertificateAuthority ca, CancellationToken ct = default)
    {
        _db.CertificateAuthorities.Remove(ca);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// If caId matches no row, the first update still clears the flag and leaves no default, so
    /// GetActiveAsync falls back to the oldest active CA. Both updates run directly in the
    /// database, which means a CA already tracked by this context keeps its old IsSystemDefault
    /// value in memory.
    /// </summary>
    public async Task SetSystemDefaultAsync(Guid caId, CancellationToken ct = default)
    {
        // Unset the current default(s) first, then promote the requested CA,
        // so two IsSystemDefault=true rows never exist at once.
        // The retrying execution strategy runs the transaction as one unit and runs it again when
        // a concurrent call makes it fail to serialize.
        await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var tx = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            await _db.CertificateAuthorities
                .Where(ca => ca.IsSystemDefault)
                .ExecuteUpdateAsync(s => s.SetProperty(ca => ca.IsSystemDefault, false), ct);

            await _db.CertificateAuthorities
                .Where(ca => ca.Id == caId)
                .ExecuteUpdateAsync(s => s.SetProperty(ca => ca.IsSystemDefault, true), ct);
            await tx.CommitAsync(ct);
        });
    }
}
