/*
 * Persists the installed license and its history. Installing swaps which row is Active, while the
 * reads return either the current row or every row.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ILicenseRepository
{
    Task<LicenseRecord?> GetActiveAsync(CancellationToken ct = default);

    /// <summary>
    /// Atomically persists a newly verified token: marks any currently-Active row
    /// as Replaced and inserts <paramref name="record"/> as the new Active row in
    /// one transaction, so a licensee is never left without an Active row.
    /// </summary>
    Task InstallAsync(LicenseRecord record, CancellationToken ct = default);

    Task DeactivateAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Includes rows that InstallAsync marked Replaced, not only the Active one.
    /// </summary>
    Task<IReadOnlyList<LicenseRecord>> GetHistoryAsync(CancellationToken ct = default);

    /// <summary>
    /// Persists an in-place mutation to a LicenseRecord. Does not touch any other row.
    /// </summary>
    Task UpdateAsync(LicenseRecord record, CancellationToken ct = default);
}
