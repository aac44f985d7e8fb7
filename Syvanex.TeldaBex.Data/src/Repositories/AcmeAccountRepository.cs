/*
 * Reads and writes account rows through the injected context, and every write calls
 * SaveChangesAsync at once, so each call commits on its own.
 */
using Microsoft.EntityFrameworkCore;

using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AcmeAccountRepository(TeldaBexDbContext db) : IAcmeAccountRepository
{
    /// <summary>
    /// Only active accounts are listed, sorted by name, while GetByIdAsync also returns inactive
    /// ones.
    /// </summary>
    public async Task<IReadOnlyList<AcmeAccount>> GetAllAsync(CancellationToken ct = default) =>
        await db.AcmeAccounts
            .Where(a => a.IsActive)
            .OrderBy(a => a.Name)
            .ToListAsync(ct);

    public async Task<AcmeAccount?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        await db.AcmeAccounts.FirstOrDefaultAsync(a => a.Id == id, ct);

    public async Task SaveAsync(AcmeAccount account, CancellationToken ct = default)
    {
        db.AcmeAccounts.Add(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(AcmeAccount account, CancellationToken ct = default)
    {
        db.AcmeAccounts.Update(account);
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(AcmeAccount account, CancellationToken ct = default)
    {
        // This removes the row outright rather than flagging it inactive.
        db.AcmeAccounts.Remove(account);
        await db.SaveChangesAsync(ct);
    }
}
