/*
 * Stores portal CSR requests and lists them per owner. ExpirePendingAsync expires pending requests
 * created before the cutoff and returns how many it changed.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IPortalCsrRepository
{
    Task<PortalCsrRequest?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PortalCsrRequest>> GetByOwnerAsync(string ownerUsername, CancellationToken ct = default);
    Task SaveAsync(PortalCsrRequest request, CancellationToken ct = default);
    Task UpdateAsync(PortalCsrRequest request, CancellationToken ct = default);
    Task<int> ExpirePendingAsync(DateTime createdBeforeUtc, CancellationToken ct = default);
}
