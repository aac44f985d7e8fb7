/*
 * Storage for API keys, which are identified by a hex hash rather than the raw key. Authentication
 * calls GetByHashAsync and then TouchLastUsedAsync. Administration uses the id-based calls.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IApiKeyRepository
{
    /// <summary>
    /// The presented key has to be hashed and hex-encoded the same way as at creation. Otherwise no
    /// key is found.
    /// </summary>
    Task<ApiKey?> GetByHashAsync(string keyHashHex, CancellationToken ct = default);
    Task<ApiKey?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<ApiKey>> GetAllAsync(CancellationToken ct = default);

    Task SaveAsync(ApiKey key, CancellationToken ct = default);
    Task UpdateAsync(ApiKey key, CancellationToken ct = default);
    /// <summary>
    /// Unlike UpdateAsync, deletion needs only the id, not a loaded ApiKey.
    /// </summary>
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Fire-and-forget update of LastUsedAtUtc. Implementations should
    /// throttle internally — many lookups land per minute under load.
    /// </summary>
    Task TouchLastUsedAsync(Guid id, DateTime when, CancellationToken ct = default);
}
