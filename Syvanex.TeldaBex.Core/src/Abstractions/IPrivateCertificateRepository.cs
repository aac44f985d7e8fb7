/*
 * Stores tracked private certificates and deletes by loaded entity. It also has a separate query
 * that picks candidates for automated renewal.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IPrivateCertificateRepository
{
    Task<IReadOnlyList<PrivateCertificate>> GetAllAsync(CancellationToken ct = default);
    Task<PrivateCertificate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<PrivateCertificate>> GetAutoRenewCandidatesAsync(CancellationToken ct = default);
    Task SaveAsync(PrivateCertificate cert, CancellationToken ct = default);
    Task UpdateAsync(PrivateCertificate cert, CancellationToken ct = default);
    Task DeleteAsync(PrivateCertificate cert, CancellationToken ct = default);
}
