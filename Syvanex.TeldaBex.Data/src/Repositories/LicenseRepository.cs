/*
 * Stores license records so that installing one first clears the active flag on all others. Reads
 * return the newest active record or the full history, newest install first.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

internal sealed class LicenseRepository(TeldaBexDbContext db) : ILicenseRepository
{
    public Task<LicenseRecord?> GetActiveAsync(CancellationToken ct = default) =>
        db.LicenseRecords
            .Where(r => r.IsActive)
            .OrderByDescending(r => r.InstalledAt)
            .FirstOrDefaultAsync(ct);

    public async Task InstallAsync(LicenseRecord record, CancellationToken ct = default)
    {
        // Deactivate any existing active license first
        await DeactivateAllAsync(ct);
        // The bulk deactivation is already committed before this Add is staged, so if the save
        // below fails, no record is left active.
        db.LicenseRecords.Add(record);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// ExecuteUpdateAsync skips change tracking, so records already tracked here still show
    /// IsActive true in memory.
    /// </summary>
    public Task DeactivateAllAsync(CancellationToken ct = default) =>
        db.LicenseRecords
            .Where(r => r.IsActive)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.IsActive, false), ct);

    public async Task<IReadOnlyList<LicenseRecord>> GetHistoryAsync(CancellationToken ct = default) =>
        await db.LicenseRecords
            .OrderByDescending(r => r.InstalledAt)
            .ToListAsync(ct);

    public async Task UpdateAsync(LicenseRecord record, CancellationToken ct = default)
    {
        db.LicenseRecords.Update(record);
        await db.SaveChangesAsync(ct);
    }
}
