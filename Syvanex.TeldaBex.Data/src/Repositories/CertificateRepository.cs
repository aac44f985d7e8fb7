/*
 * Reads and writes issued certificate rows through one Entity Framework Core context, and shapes
 * the queries that revocation-list building, device and template quotas, directory-object upkeep
 * and the paged certificate list depend on. Every query method builds a LINQ query that runs in
 * PostgreSQL and then returns lists, counts or dictionaries. Status filters decide which rows
 * count as live. Active and Suspended rows count as live for quotas, and Revoked and Suspended
 * rows count as listed. The agent mTLS template is left out of device counts, licence counts and
 * the paged list.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class CertificateRepository : ICertificateRepository
{
    /// <summary>
    /// The one context every method uses. SaveAsync and UpdateAsync commit through it straight
    /// away, so any other changes pending on the same context are saved with them.
    /// </summary>
    private readonly TeldaBexDbContext _db;

    public CertificateRepository(TeldaBexDbContext db) => _db = db;

    public Task<IssuedCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default)
        => _db.IssuedCertificates
            .Include(c => c.Template)
            .Include(c => c.Device)
            .FirstOrDefaultAsync(c => c.Id == id, ct);

    /// <summary>
    /// The input is upper-cased and the database then matches it exactly, so this finds a row only
    /// if its serial was stored upper-case.
    /// </summary>
    public Task<IssuedCertificate?> GetBySerialAsync(string serialHex, CancellationToken ct = default)
        => _db.IssuedCertificates
            .FirstOrDefaultAsync(c => c.SerialNumber == serialHex.ToUpperInvariant(), ct);

    /// <summary>
    /// The input is lower-cased and matched exactly, so this finds a row only if its thumbprint was
    /// stored lower-case.
    /// </summary>
    public Task<IssuedCertificate?> GetByThumbprintAsync(string thumbprint, CancellationToken ct = default)
        => _db.IssuedCertificates
            .FirstOrDefaultAsync(c => c.Thumbprint == thumbprint.ToLowerInvariant(), ct);

    /// <summary>
    /// Loads every certificate with its template and authority, newest first, without paging.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetAllAsync(CancellationToken ct = default)
        => await _db.IssuedCertificates
            .Include(c => c.Template)
            .Include(c => c.CertificateAuthority)
            .OrderByDescending(c => c.IssuedAt)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<IssuedCertificate>> GetByStatusAsync(CertificateStatus status, CancellationToken ct = default)
        => await _db.IssuedCertificates
            .Include(c => c.Template)
            .Include(c => c.CertificateAuthority)
            .Where(c => c.Status == status)
            .OrderByDescending(c => c.IssuedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Returns the rows that currently belong on the authority's list, which are revoked or
    /// suspended rows that have not yet expired. Expired entries are dropped.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetAllRevokedAsync(Guid caId, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        return await _db.IssuedCertificates
            .Where(c => c.CertificateAuthorityId == caId &&
                        (c.Status == CertificateStatus.Revoked ||
                         c.Status == CertificateStatus.Suspended) &&
                        c.NotAfter > now)
            .ToListAsync(ct);
    }

    /// <summary>
    /// A row with a null RevokedAt fails the comparison with since and is excluded. The bound is
    /// strict, so a revocation made exactly at since is left out.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetRevokedSinceAsync(Guid caId, DateTime since, CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        return await _db.IssuedCertificates
            .Where(c => c.CertificateAuthorityId == caId &&
                        (c.Status == CertificateStatus.Revoked ||
                         c.Status == CertificateStatus.Suspended) &&
                        c.RevokedAt > since &&
                        c.NotAfter > now)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Finds rows that were on the list at since but are not on it now. For example, with since at
    /// 10:00 and now at 12:00, a row revoked at 09:00 that expires at 11:00 is caught by Path A. A
    /// row revoked at 10:30 that expires at 11:00 was never listed at since, so it is not returned.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetRemovedFromCrlSinceAsync(Guid caId, DateTime since, CancellationToken ct = default)
    {
        // One timestamp is used for both paths, so they share the same window end.
        var now = DateTime.UtcNow;

        // Path A: revoked or suspended certs, already listed at `since`,
        // that expired within (since, now].
        var expiredWhileListed = await _db.IssuedCertificates
            .Where(c => c.CertificateAuthorityId == caId &&
                        (c.Status == CertificateStatus.Revoked ||
                         c.Status == CertificateStatus.Suspended) &&
                        c.RevokedAt != null &&
                        c.RevokedAt <= since &&
                        c.NotAfter > since &&
                        c.NotAfter <= now)
            .ToListAsync(ct);

        // Path B: certs whose suspension was lifted within (since, now] and
        // that had not expired at `since`. Duplicates with Path A are merged below.
        var lifted = await _db.RevocationRecords
            .Where(r => r.IsSuspension &&
                        r.HoldLiftedAt != null &&
                        r.HoldLiftedAt > since &&
                        r.HoldLiftedAt <= now &&
                        r.IssuedCertificate != null &&
                        r.IssuedCertificate.CertificateAuthorityId == caId &&
                        r.IssuedCertificate.NotAfter > since &&
                        !((r.IssuedCertificate.Status == CertificateStatus.Revoked ||
                           r.IssuedCertificate.Status == CertificateStatus.Suspended) &&
                          r.IssuedCertificate.NotAfter > now))
            .Select(r => r.IssuedCertificate!)
            .ToListAsync(ct);

        // Merges the two paths by serial, ignoring case. A serial found by both paths appears
        // once, and the entry from Path B overwrites the one from Path A.
        var seenSerials = new Dictionary<string, IssuedCertificate>(StringComparer.OrdinalIgnoreCase);
        foreach (var cert in expiredWhileListed)
            seenSerials[cert.SerialNumber] = cert;
        foreach (var cert in lifted)
            seenSerials[cert.SerialNumber] = cert;

        return [.. seenSerials.Values];
    }

    /// <summary>
    /// The filter is on status only, so Active rows whose NotAfter has already passed are included
    /// too. Results are ordered soonest-expiring first.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetExpiringBeforeAsync(DateTime threshold, CancellationToken ct = default)
        => await _db.IssuedCertificates
            .Where(c => c.Status == CertificateStatus.Active && c.NotAfter < threshold)
            .OrderBy(c => c.NotAfter)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<IssuedCertificate>> GetByDeviceIdAsync(Guid deviceId, CancellationToken ct = default)
        => await _db.IssuedCertificates
            .Where(c => c.DeviceId == deviceId)
            .OrderByDescending(c => c.IssuedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Devices with no qualifying certificate have no key in the result, so callers must read a
    /// missing key as zero.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetActiveCertCountsByDeviceAsync(CancellationToken ct = default)
    {
        var rows = await _db.IssuedCertificates
            .Where(c => c.DeviceId != null
                        && c.Status == CertificateStatus.Active
                        && c.TemplateId != Core.Templates.BuiltInTemplates.AgentMtlsId)
            .GroupBy(c => c.DeviceId!.Value)
            .Select(g => new { DeviceId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        // GroupBy gives one row per device, so ToDictionary never meets a duplicate key.
        return rows.ToDictionary(r => r.DeviceId, r => r.Count);
    }

    /// <summary>
    /// Same counting rules as above, limited to the given devices through a Contains filter that
    /// runs in the database.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, int>> GetActiveCertCountsByDeviceIdsAsync(
        IReadOnlyCollection<Guid> deviceIds, CancellationToken ct = default)
    {
        // An empty id set returns at once without running a query.
        if (deviceIds.Count == 0) return new Dictionary<Guid, int>();
        var rows = await _db.IssuedCertificates
            .Where(c => c.DeviceId != null
                        && deviceIds.Contains(c.DeviceId!.Value)
                        && c.Status == CertificateStatus.Active
                        && c.TemplateId != Core.Templates.BuiltInTemplates.AgentMtlsId)
            .GroupBy(c => c.DeviceId!.Value)
            .Select(g => new { DeviceId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.DeviceId, r => r.Count);
    }

    /// <summary>
    /// The match is exact and uses the value as stored.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetByUpnAsync(string upn, CancellationToken ct = default)
        => await _db.IssuedCertificates
            .Where(c => c.UserPrincipalName == upn)
            .OrderByDescending(c => c.IssuedAt)
            .ToListAsync(ct);

    /// <summary>
    /// Counts only Active rows. Suspended rows are not counted, unlike CountActiveByTemplateAsync.
    /// </summary>
    public Task<int> CountByCaAsync(Guid caId, CancellationToken ct = default)
        => _db.IssuedCertificates.CountAsync(c => c.CertificateAuthorityId == caId && c.Status == CertificateStatus.Active, ct);

    public Task<int> CountLicensedActiveAsync(CancellationToken ct = default)
        => _db.IssuedCertificates.CountAsync(
            c => c.Status == CertificateStatus.Active && c.TemplateId != Core.Templates.BuiltInTemplates.AgentMtlsId, ct);

    /// <summary>
    /// Suspended rows count here alongside Active ones.
    /// </summary>
    public Task<int> CountActiveByTemplateAsync(Guid templateId, CancellationToken ct = default)
        => _db.IssuedCertificates.CountAsync(
            c => c.TemplateId == templateId
                 && (c.Status == CertificateStatus.Active || c.Status == CertificateStatus.Suspended), ct);

    /// <summary>
    /// ExecuteDeleteAsync deletes in the database directly and returns the number of rows removed.
    /// Entities already tracked by the context are not updated.
    /// </summary>
    public Task<int> DeleteByCaAsync(Guid caId, CancellationToken ct = default)
        => _db.IssuedCertificates.Where(c => c.CertificateAuthorityId == caId).ExecuteDeleteAsync(ct);

    /// <summary>
    /// The comma before ouDn means the OU's own DN does not match. Only objects named beneath it
    /// match, such as CN=pc1 followed by the OU's DN.
    /// </summary>
    public Task<int> CountActiveProvisionedObjectsAsync(Guid domainId, string ouDn, CancellationToken ct = default)
    {
        // DN-suffix match: matches anything below the OU in its subtree.
        var suffix = "," + ouDn;
        return _db.IssuedCertificates.CountAsync(
            c => c.AdProvisionedDomainId == domainId
                 && c.AdProvisionedObjectDn != null
                 && c.AdProvisionedObjectDn.EndsWith(suffix)
                 && (c.Status == CertificateStatus.Active || c.Status == CertificateStatus.Suspended),
            ct);
    }

    /// <summary>
    /// Picks rows whose directory enabled state disagrees with their status. A suspended row whose
    /// object is still enabled needs disabling, and an active row whose object is disabled needs
    /// enabling.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetProvisionedObjectsNeedingEnableStateChangeAsync(
        CancellationToken ct = default)
    {
        return await _db.IssuedCertificates
            .Where(c => c.AdProvisionedObjectDn != null
                        && ((c.Status == CertificateStatus.Suspended && !c.AdProvisionedObjectDisabled) ||
                            (c.Status == CertificateStatus.Active && c.AdProvisionedObjectDisabled)))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Revoked rows qualify whatever their dates. Any other status except Suspended, Active
    /// included, qualifies once NotAfter is before expiredBefore. Suspended rows are never reaped.
    /// </summary>
    public async Task<IReadOnlyList<IssuedCertificate>> GetProvisionedObjectsToReapAsync(
        DateTime expiredBefore, CancellationToken ct = default)
    {
        return await _db.IssuedCertificates
            .Where(c => c.AdProvisionedObjectDn != null
                        && (c.Status == CertificateStatus.Revoked
                            || (c.Status != CertificateStatus.Suspended && c.NotAfter < expiredBefore)))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The base query always hides the agent mTLS template and agent-identity authorities. Each
    /// filter that is set is then joined with AND.
    /// </summary>
    public async Task<(IReadOnlyList<IssuedCertificate> Items, int TotalCount)> QueryPagedAsync(
        CertificateListFilter filter, CancellationToken ct = default)
    {
        var query = _db.IssuedCertificates
            .Include(c => c.Template)
            .Include(c => c.CertificateAuthority)
            .Where(c => c.TemplateId != Core.Templates.BuiltInTemplates.AgentMtlsId
                        && !(c.CertificateAuthority != null && c.CertificateAuthority.IsAgentIdentityCa));

        if (filter.Status.HasValue)
            query = query.Where(c => c.Status == filter.Status.Value);

        if (!string.IsNullOrWhiteSpace(filter.Search))
        {
            // The text is matched case-insensitively with ILIKE against four columns, using
            // backslash as the escape character. Null FQDN and UPN columns are skipped.
            var pattern = LikePatternHelper.ContainsPattern(filter.Search);
            query = query.Where(c =>
                EF.Functions.ILike(c.SubjectDn,   pattern, "\\") ||
                EF.Functions.ILike(c.SerialNumber, pattern, "\\") ||
                (c.MachineFqdn      != null && EF.Functions.ILike(c.MachineFqdn,      pattern, "\\")) ||
                (c.UserPrincipalName != null && EF.Functions.ILike(c.UserPrincipalName, pattern, "\\")));
        }

        if (filter.CaId.HasValue)
            query = query.Where(c => c.CertificateAuthorityId == filter.CaId.Value);

        if (filter.TemplateId.HasValue)
            query = query.Where(c => c.TemplateId == filter.TemplateId.Value);

        if (!string.IsNullOrWhiteSpace(filter.Serial))
        {
            var pattern = LikePatternHelper.ContainsPattern(filter.Serial);
            query = query.Where(c => EF.Functions.ILike(c.SerialNumber, pattern, "\\"));
        }

        if (filter.IssuedVia.HasValue)
            query = query.Where(c => c.IssuedVia == filter.IssuedVia.Value);

        // The From bounds take the start of the given day and include it. The To bounds use
        // midnight of the following day as an exclusive limit, so a To value at 15:30 still covers
        // that whole day.
        if (filter.IssuedFrom.HasValue)
            query = query.Where(c => c.IssuedAt >= filter.IssuedFrom.Value.Date);

        if (filter.IssuedTo.HasValue)
            query = query.Where(c => c.IssuedAt < filter.IssuedTo.Value.Date.AddDays(1));

        if (filter.ExpiresFrom.HasValue)
            query = query.Where(c => c.NotAfter >= filter.ExpiresFrom.Value.Date);

        if (filter.ExpiresTo.HasValue)
            query = query.Where(c => c.NotAfter < filter.ExpiresTo.Value.Date.AddDays(1));

        // Counted before paging, so the total reflects every match and not just the page returned.
        var total = await query.CountAsync(ct);

        // Page and size are raised to at least 1. Page 3 with size 25 skips 50 rows, and no upper
        // limit is put on size.
        var page  = Math.Max(1, filter.Page);
        var size  = Math.Max(1, filter.PageSize);
        var items = await query
            .OrderByDescending(c => c.IssuedAt)
            .Skip((page - 1) * size)
            .Take(size)
            .ToListAsync(ct);

        return (items, total);
    }

    public async Task SaveAsync(IssuedCertificate cert, CancellationToken ct = default)
    {
        // Add marks the entity as new, so saving an entity that already exists with the same key
        // fails on insert.
        _db.IssuedCertificates.Add(cert);
        await _db.SaveChangesAsync(ct);
    }

    public async Task UpdateAsync(IssuedCertificate cert, CancellationToken ct = default)
    {
        // Update marks the entity and the graph reachable from it as modified, so all of its
        // columns are written.
        _db.IssuedCertificates.Update(cert);
        await _db.SaveChangesAsync(ct);
    }
}
