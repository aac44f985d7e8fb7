/*
 * Stores DNS provider settings through TeldaBexDbContext, and each write method saves at once.
 * Deletion is soft: it marks the record inactive and stamps UpdatedAt. GetAllAsync returns only
 * active records, sorted by Name, while GetByIdAsync still finds inactive ones.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class DnsProviderRepository : IDnsProviderRepository
{
    private readonly TeldaBexDbContext _db;

    public DnsProviderRepository(TeldaBexDbContext db) => _db = db;

    public Task<IReadOnlyList<DnsProviderRecord>> GetAllAsync(CancellationToken ct = default)
        => _db.DnsProviderRecords
              .Where(r => r.IsActive)
              .OrderBy(r => r.Name)
              .ToListAsync(ct)
              .ContinueWith<IReadOnlyList<DnsProviderRecord>>(t => t.Result, ct);

    public Task<DnsProviderRecord?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.DnsProviderRecords.FirstOrDefaultAsync(r => r.Id == id, ct);

    public async Task SaveAsync(DnsProviderRecord record, CancellationToken ct = default)
    {
        // Add marks the record as new, so it is inserted; existing records go through UpdateAsync.
        _db.DnsProviderRecords.Add(record);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(DnsProviderRecord record, CancellationToken ct = default)
    {
        // Update marks the record as modified, so all its columns are written, even unchanged
        // ones.
        _db.DnsProviderRecords.Update(record);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// The record must be tracked by this context, as it is when loaded by GetByIdAsync, or the
    /// flag change is not saved.
    /// </summary>
    public async Task DeleteAsync(DnsProviderRecord record, CancellationToken ct = default)
    {
        record.IsActive = false;
        record.UpdatedAt = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct);
    }
}
