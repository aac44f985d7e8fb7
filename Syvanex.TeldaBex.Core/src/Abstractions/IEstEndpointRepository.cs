/*
 * Stores EST endpoints. GetBySlugAsync finds an endpoint by its slug or returns null, and
 * DeleteAsync takes a loaded entity rather than an id.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IEstEndpointRepository
{
    Task<IReadOnlyList<EstEndpoint>> GetAllAsync(CancellationToken ct = default);
    Task<EstEndpoint?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<EstEndpoint?> GetBySlugAsync(string slug, CancellationToken ct = default);
    Task SaveAsync(EstEndpoint endpoint, CancellationToken ct = default);
    Task UpdateAsync(EstEndpoint endpoint, CancellationToken ct = default);
    Task DeleteAsync(EstEndpoint endpoint, CancellationToken ct = default);
}
