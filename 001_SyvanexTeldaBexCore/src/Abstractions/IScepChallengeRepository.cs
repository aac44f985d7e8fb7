/*
 * Stores SCEP challenges, found by a hash of the token rather than the token itself, so callers
 * hash the presented value before GetByTokenHashAsync. Consumption and revocation race on the same
 * row, which is why revoking goes through the conditional RevokeAsync rather than UpdateAsync.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IScepChallengeRepository
{
    Task<ScepChallenge?> GetByTokenHashAsync(string tokenHash, CancellationToken ct = default);
    Task<ScepChallenge?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task SaveAsync(ScepChallenge challenge, CancellationToken ct = default);
    Task UpdateAsync(ScepChallenge challenge, CancellationToken ct = default);
    /// <summary>
    /// Deletes challenges that expired before <paramref name="olderThan"/>.
    /// </summary>
    Task<int> PurgeExpiredAsync(DateTime olderThan, CancellationToken ct = default);
    /// <summary>
    /// Lists the challenges that belong to one SCEP endpoint.
    /// </summary>
    Task<IReadOnlyList<ScepChallenge>> GetByEndpointIdAsync(Guid scepEndpointId, CancellationToken ct = default);

    /// <summary>
    /// Atomically marks a challenge revoked only if it's still unconsumed and unrevoked —
    /// guards against racing a concurrent consumption. Returns false if the row was already
    /// consumed or revoked.
    /// </summary>
    Task<bool> RevokeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);
}
