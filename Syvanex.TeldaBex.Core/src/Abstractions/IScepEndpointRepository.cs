/*
 * Stores SCEP endpoints. GetBySlugAsync finds an endpoint by its slug or returns null, and
 * DeleteAsync takes a loaded entity rather than an id.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IScepEndpointRepository
{
    Task<IReadOnlyList<ScepEndpoint>> GetAllAsync(CancellationToken ct = default);
    Task<ScepEndpoint?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<ScepEndpoint?> GetBySlugAsync(string slug, CancellationToken ct = default);
    Task SaveAsync(ScepEndpoint endpoint, CancellationToken ct = default);
    Task UpdateAsync(ScepEndpoint endpoint, CancellationToken ct = default);
    Task DeleteAsync(ScepEndpoint endpoint, CancellationToken ct = default);
}
