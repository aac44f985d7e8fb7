/*
 * Declares storage for AcmeAccount records: list them all, find one by Guid with a nullable
 * result, and separate save, update and delete calls that each take the whole account.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAcmeAccountRepository
{
    Task<IReadOnlyList<AcmeAccount>> GetAllAsync(CancellationToken ct = default);
    Task<AcmeAccount?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(AcmeAccount account, CancellationToken ct = default);
    Task UpdateAsync(AcmeAccount account, CancellationToken ct = default);
    Task DeleteAsync(AcmeAccount account, CancellationToken ct = default);
}
