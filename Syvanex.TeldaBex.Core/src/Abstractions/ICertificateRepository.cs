/*
 * Persistence and queries for IssuedCertificate rows. Revocation readers feed CRL generation:
 * GetAllRevokedAsync serves a full CRL, while GetRevokedSinceAsync and GetRemovedFromCrlSinceAsync
 * together describe a delta since a given time. Count methods return numbers computed in storage,
 * which serve the licence limit, delete guards and provisioning capacity. Placeholder provisioning
 * has its own read path that finds rows needing an AD enable flip or reaping. Listing goes through
 * QueryPagedAsync, which applies filtering, sorting and paging in SQL.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ICertificateRepository
{
    Task<IssuedCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// serialHex is the hex text form of the serial number, and it must match the format under
    /// which rows are stored.
    /// </summary>
    Task<IssuedCertificate?> GetBySerialAsync(string serialHex, CancellationToken ct = default);
    /// <summary>
    /// Looks up a certificate by thumbprint string, for cases where a certificate is presented
    /// rather than referenced by id.
    /// </summary>
    Task<IssuedCertificate?> GetByThumbprintAsync(string thumbprint, CancellationToken ct = default);
    Task<IReadOnlyList<IssuedCertificate>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns every row in one CertificateStatus, unscoped by CA.
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetByStatusAsync(CertificateStatus status, CancellationToken ct = default);
    /// <summary>
    /// Scoped by caId so that each CA's full CRL lists only certificates it issued.
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetAllRevokedAsync(Guid caId, CancellationToken ct = default);
    /// <summary>
    /// Revocations for one CA after the since time. A delta CRL needs this list and
    /// GetRemovedFromCrlSinceAsync, because a delta must show certificates added to the list as
    /// well as those taken off it.
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetRevokedSinceAsync(Guid caId, DateTime since, CancellationToken ct = default);

    /// <summary>
    /// Certs whose <c>RemovedFromCrlAtUtc</c> is strictly after <paramref name="since"/>.
    /// Used by the delta CRL builder: it's a delta from the most recent CRL, so a cert the
    /// operator restored since then must appear on the next delta as "off the CRL again".
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetRemovedFromCrlSinceAsync(Guid caId, DateTime since, CancellationToken ct = default);

    /// <summary>
    /// Certificates whose expiry falls before threshold, which is the input for expiry handling
    /// such as alerts or renewal.
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetExpiringBeforeAsync(DateTime threshold, CancellationToken ct = default);

    /// <summary>
    /// All certificates assigned to a device, for EST /enroll and /cert/{id}.
    /// </summary>
    Task<IReadOnlyList<IssuedCertificate>> GetByDeviceIdAsync(Guid deviceId, CancellationToken ct = default);

    /// <summary>Return non-expired, non-revoked certificates whose Upn exactly matches the given value.</summary>
    Task<IReadOnlyList<IssuedCertificate>> GetByUpnAsync(string upn, CancellationToken ct = default);

    /// <summary>Total certs issued by the given CA — used by the delete guard to
    /// block deletion when the CA still has live or historic certs.</summary>
    Task<int> CountByCaAsync(Guid caId, CancellationToken ct = default);

    /// <summary>Count currently-active (Issued or RenewalScheduled) certificates that
    /// count against the Professional licence limit.</summary>
    Task<int> CountLicensedActiveAsync(CancellationToken ct = default);

    /// <summary>Count currently-active (Issued or RenewalScheduled) certificates bound
    /// to the given template — used by the template-delete guard so the UI can warn
    /// (with a count) before the cascade in TemplatesController.DeleteAsync revokes
    /// or purges every one of them along with the template.</summary>
    Task<int> CountActiveByTemplateAsync(Guid templateId, CancellationToken ct = default);

    /// <summary>Count "provisioned" placeholder cert rows in the given OU that the
    /// capacity-header alert should count.</summary>
    Task<int> CountActiveProvisionedObjectsAsync(
        Guid domainId, string ouDn, CancellationToken ct = default);

    /// <summary>Provisioned rows where the device's desired AD-enable state
    /// is out of sync with the AD-side flip-completed marker. Drives the
    /// worker's read-time reconciler.</summary>
    Task<IReadOnlyList<IssuedCertificate>> GetProvisionedObjectsNeedingEnableStateChangeAsync(
        CancellationToken ct = default);

    /// <summary>Expired "provisioned" placeholder cert rows eligible for reaping,
    /// whose NotAfter is before <paramref name="expiredBefore"/>.</summary>
    Task<IReadOnlyList<IssuedCertificate>> GetProvisionedObjectsToReapAsync(
        DateTime expiredBefore, CancellationToken ct = default);

    /// <summary>Count of currently-Issued certificates per device, computed server-side.
    /// Used by the deploy-on-add filter in TargetsController.AddAsync.</summary>
    Task<IReadOnlyDictionary<Guid, int>> GetActiveCertCountsByDeviceAsync(
        CancellationToken ct = default);

    /// <summary>
    /// Removes every certificate row that belongs to caId and returns how many were deleted.
    /// </summary>
    Task<int> DeleteByCaAsync(Guid caId, CancellationToken ct = default);

    /// <summary>
    /// SaveAsync inserts a new row, and UpdateAsync writes changes to a row that already exists.
    /// </summary>
    Task SaveAsync(IssuedCertificate cert, CancellationToken ct = default);
    Task UpdateAsync(IssuedCertificate cert, CancellationToken ct = default);

    /// <summary>
    /// Query issued certificates with all filter and sort parameters applied
    /// in SQL. Returns the page and the total count of rows matching the
    /// non-cursor filters (search/status/ca/device/oid) — distinct from the
    /// cursor-narrowed page.
    /// </summary>
    Task<(IReadOnlyList<IssuedCertificate> Items, int TotalCount)> QueryPagedAsync(
        CertificateListFilter filter,
        CancellationToken ct = default);

    /// <summary>Same shape as <see cref="GetActiveCertCountsByDeviceAsync"/>, but
    /// scoped to a specific set of device IDs. Used by the deploy-on-add
    /// filter so adding a target to an OU with N devices doesn't pay for
    /// a count on every device in the system. Empty input → empty
    /// result.</summary>
    Task<IReadOnlyDictionary<Guid, int>> GetActiveCertCountsByDeviceIdsAsync(
        IReadOnlyCollection<Guid> deviceIds,
        CancellationToken ct = default);
}
