/*
 * Stores SCEP challenges, found by a hash of the token rather than the token itself, so callers
 * hash the presented value before GetByTokenHashAsync. Consumption and revocation race on the same
 * row, which is why revoking goes through the conditional RevokeAsync rather than UpdateAsync.
 */
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Core.Services.Scep;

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

    /// <summary>
    /// Mints a one-time challenge on the endpoint, optionally bound to an expected CSR identity,
    /// and saves only its hash. The plaintext password is returned once, here.
    /// </summary>
    async Task<(Guid Id, string Password, DateTime ExpiresAt)> CreateOneTimeAsync(
        ScepEndpoint endpoint, string? deviceHint, DateTime expiresAt,
        ScepIdentityField? expectedIdentityField, string? expectedIdentityValue, CancellationToken ct = default)
    {
        var password = ScepTokenGenerator.Generate();
        var challenge = new ScepChallenge
        {
            TemplateId = endpoint.TemplateId,
            ScepEndpointId = endpoint.Id,
            TokenHash = ScepTokenHasher.Hash(password),
            DeviceHint = deviceHint,
            ExpiresAt = expiresAt,
            ExpectedIdentityField = expectedIdentityField,
            ExpectedIdentityValue = expectedIdentityValue,
        };
        await SaveAsync(challenge, ct);
        return (challenge.Id, password, expiresAt);
    }
}
