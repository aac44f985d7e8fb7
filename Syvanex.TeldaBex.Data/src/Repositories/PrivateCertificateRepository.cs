/*
 * Reads and writes privately issued certificate rows through the shared database context, and
 * every write saves at once. The general reads eager-load Template, OverrideCa,
 * LatestEnrollmentRequest and IssuedCertificate, so callers get the related rows in one round
 * trip. The renewal query loads only the two navigations it needs.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class PrivateCertificateRepository : IPrivateCertificateRepository
{
    private readonly TeldaBexDbContext _db;

    public PrivateCertificateRepository(TeldaBexDbContext db) => _db = db;

    /// <summary>
    /// Sorted newest first by CreatedAt. An empty table gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<PrivateCertificate>> GetAllAsync(CancellationToken ct = default) =>
        await _db.PrivateCertificates
            .Include(c => c.Template)
            .Include(c => c.OverrideCa)
            .Include(c => c.LatestEnrollmentRequest)
            .Include(c => c.IssuedCertificate)
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);

    public Task<PrivateCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default) =>
        _db.PrivateCertificates
            .Include(c => c.Template)
            .Include(c => c.OverrideCa)
            .Include(c => c.LatestEnrollmentRequest)
            .Include(c => c.IssuedCertificate)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// Only rows with AutoRenew set that already point at an issued certificate qualify. OverrideCa
    /// and LatestEnrollmentRequest are not loaded by this query, and the order of results is
    /// unspecified.
    /// </summary>
    public async Task<IReadOnlyList<PrivateCertificate>> GetAutoRenewCandidatesAsync(CancellationToken ct = default) =>
        await _db.PrivateCertificates
            .Include(c => c.Template)
            .Include(c => c.IssuedCertificate)
            .Where(c => c.AutoRenew && c.IssuedCertificateId != null)
            .ToListAsync(ct);

    public async Task SaveAsync(PrivateCertificate cert, CancellationToken ct = default)
    {
        _db.PrivateCertificates.Add(cert);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(PrivateCertificate cert, CancellationToken ct = default)
    {
        // The time is stamped before Update, which marks every property as modified, so the new
        // value is written along with the rest of the row.
        cert.UpdatedAt = DateTime.UtcNow;
        _db.PrivateCertificates.Update(cert);
        await _db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(PrivateCertificate cert, CancellationToken ct = default)
    {
        _db.PrivateCertificates.Remove(cert);
        await _db.SaveChangesAsync(ct);
    }
}
