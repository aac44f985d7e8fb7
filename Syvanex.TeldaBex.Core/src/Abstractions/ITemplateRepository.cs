/*
 * Stores certificate templates, found by id or name. GetActiveAsync narrows GetAllAsync to active
 * templates, and DeleteAsync takes an id rather than a loaded entity.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ITemplateRepository
{
    Task<CertificateTemplate?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<CertificateTemplate?> GetByNameAsync(string name, CancellationToken ct = default);
    Task<IReadOnlyList<CertificateTemplate>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<CertificateTemplate>> GetActiveAsync(CancellationToken ct = default);
    Task SaveAsync(CertificateTemplate template, CancellationToken ct = default);
    Task UpdateAsync(CertificateTemplate template, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);
}
