/*
 * Persists SSO provider rows only. The live OIDC schemes change separately through
 * ISsoProviderRuntimeManager, and GetEnabledAsync narrows GetAllAsync to enabled providers.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface ISsoProviderRepository
{
    Task<IReadOnlyList<SsoProvider>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SsoProvider>> GetEnabledAsync(CancellationToken ct = default);
    Task<SsoProvider?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<SsoProvider?> GetBySlugAsync(string slug, CancellationToken ct = default);
    Task SaveAsync(SsoProvider provider, CancellationToken ct = default);
    Task UpdateAsync(SsoProvider provider, CancellationToken ct = default);
    Task DeleteAsync(SsoProvider provider, CancellationToken ct = default);
}
