/*
 * Storage contract for AdDomain records. It offers a full listing, an enabled-only listing and
 * lookup by Guid id, plus save, update and delete of a domain instance.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAdDomainRepository
{
    Task<IReadOnlyList<AdDomain>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<AdDomain>> GetEnabledAsync(CancellationToken ct = default);
    Task<AdDomain?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(AdDomain domain, CancellationToken ct = default);
    Task UpdateAsync(AdDomain domain, CancellationToken ct = default);
    Task DeleteAsync(AdDomain domain, CancellationToken ct = default);
}
