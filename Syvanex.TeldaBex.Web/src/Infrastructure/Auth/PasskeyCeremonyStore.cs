namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

using Syvanex.TeldaBex.Core.Abstractions;

/// <summary>
/// Holds in-flight WebAuthn ceremony options (the server half of a register/login challenge) between the
/// "begin" and "complete" HTTP calls. Keyed by an opaque ceremony id, expiring after a short TTL, singleton
/// in-memory. Under 2+ web replicas without sticky sessions, a passkey ceremony that lands on a different
/// replica between begin/complete fails closed.
/// </summary>
public sealed class PasskeyCeremonyStore
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, PendingCeremony> _ceremonies = new();
    private readonly IClock _clock;

    public PasskeyCeremonyStore(IClock clock) => _clock = clock;

    public Guid Begin(Guid ownerId, object options)
    {
        SweepExpired();
        var id = Guid.NewGuid();
        _ceremonies[id] = new PendingCeremony(ownerId, options, _clock.UtcNow.Add(Ttl));
        return id;
    }

    /// <summary>
    /// Removes the ceremony (single use — a failed completion still burns it) and returns its stored options
    /// only when it exists, has not expired, and belongs to <paramref name="expectedOwnerId"/>.
    /// </summary>
    public bool TryComplete<TOptions>(Guid ceremonyId, Guid expectedOwnerId, out TOptions options) where TOptions : class
    {
        options = null!;
        if (!_ceremonies.TryRemove(ceremonyId, out var pending)) return false;
        if (pending.ExpiresAt < _clock.UtcNow) return false;
        if (pending.OwnerId != expectedOwnerId) return false;
        if (pending.Options is not TOptions o) return false;
        options = o;
        return true;
    }

    private void SweepExpired()
    {
        var now = _clock.UtcNow;
        foreach (var (id, pending) in _ceremonies)
            if (pending.ExpiresAt < now) _ceremonies.TryRemove(id, out _);
    }

    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);

    private sealed record PendingCeremony(Guid OwnerId, object Options, DateTime ExpiresAt);
}
