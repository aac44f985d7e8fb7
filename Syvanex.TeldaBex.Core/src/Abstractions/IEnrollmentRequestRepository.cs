/*
 * Stores enrollment requests, read back by id, as the Pending queue, or per requesting username.
 * There is no delete, so a request changes only through UpdateAsync.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IEnrollmentRequestRepository
{
    Task<EnrollmentRequest?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<EnrollmentRequest>> GetPendingAsync(CancellationToken ct = default);
    Task<IReadOnlyList<EnrollmentRequest>> GetByRequesterAsync(string username, CancellationToken ct = default);
    Task SaveAsync(EnrollmentRequest request, CancellationToken ct = default);
    Task UpdateAsync(EnrollmentRequest request, CancellationToken ct = default);
}
