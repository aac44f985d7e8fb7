/*
 * Storage for agent install tokens, which are looked up by a hash of the token rather than the raw
 * value. A token moves from issued, through consumed (on enrol) or revoked, to purged. Consume and
 * revoke are conditional writes that each succeed at most once per token, so a racing enrol and
 * revoke cannot both take effect.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAgentInstallTokenRepository
{
    /// <summary>
    /// The presented token must be hashed and hex-encoded in the same way as at storage before this
    /// lookup. A plaintext token never matches.
    /// </summary>
    Task<AgentInstallToken?> GetByHashAsync(string tokenHashHex, CancellationToken ct = default);
    Task<AgentInstallToken?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<AgentInstallToken>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// Stores a newly minted token. Later state changes go through TryConsumeAsync and RevokeAsync,
    /// not through another save.
    /// </summary>
    Task SaveAsync(AgentInstallToken token, CancellationToken ct = default);

    /// <summary>
    /// Atomically mark the token consumed. Returns false if it had already
    /// been consumed by a concurrent enrol or has expired - the caller
    /// should reject the enrol request in that case.
    /// </summary>
    Task<bool> TryConsumeAsync(Guid id, DateTime nowUtc, string? fqdn, string? ipAddress, CancellationToken ct = default);

    /// <summary>
    /// Mark an unconsumed, unexpired token consumed at <paramref name="nowUtc"/>
    /// (the moment its revocation becomes effective). Atomic like
    /// <see cref="TryConsumeAsync"/> — the WHERE clause excludes already-consumed
    /// and already-expired tokens, so an enrol in flight can't race a concurrent
    /// revoke and wedge the controller. Returns false if the token was already
    /// gone (consumed or past its own expiry).
    /// </summary>
    Task<bool> RevokeAsync(Guid id, DateTime nowUtc, CancellationToken ct = default);

    /// <summary>
    /// Delete every token that is consumed OR expired, as of <paramref name="cutoffUtc"/>
    /// (ExpiresAtUtc &lt; cutoff). Live unconsumed tokens and current revocations survive.
    /// Run on a schedule so superseded / consumed tokens don't clutter the admin
    /// Install tokens list forever. Returns the number purged.
    /// </summary>
    Task<int> PurgeExpiredAsync(DateTime cutoffUtc, CancellationToken ct = default);
}
