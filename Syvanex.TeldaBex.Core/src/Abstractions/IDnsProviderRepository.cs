/*
 * Stores DNS provider records. GetByIdAsync may return null, and DeleteAsync takes the loaded
 * record rather than its id, so callers fetch the record before deleting it.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IDnsProviderRepository
{
    Task<IReadOnlyList<DnsProviderRecord>> GetAllAsync(CancellationToken ct = default);
    Task<DnsProviderRecord?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(DnsProviderRecord record, CancellationToken ct = default);
    Task UpdateAsync(DnsProviderRecord record, CancellationToken ct = default);
    Task DeleteAsync(DnsProviderRecord record, CancellationToken ct = default);
}
