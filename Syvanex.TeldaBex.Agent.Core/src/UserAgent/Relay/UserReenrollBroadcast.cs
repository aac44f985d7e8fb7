/*
 * Carries a machine-wide ClearAndReenroll to every user agent. The machine heartbeat records when
 * it was requested; each relay peer then consumes it once, on its next relayed heartbeat. Held in
 * memory only, so a restart of the machine agent forgets an undelivered request.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public sealed class UserReenrollBroadcast
{
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTimeOffset> _delivered = new(StringComparer.Ordinal);
    private DateTimeOffset? _requestedAt;

    public void RequestForAllUsers(DateTimeOffset at)
    {
        lock (_lock)
        {
            _requestedAt = at;
        }
    }

    /// <summary>True once per peer for each request made with <see cref="RequestForAllUsers"/>.</summary>
    public bool TryConsume(string peer)
    {
        lock (_lock)
        {
            if (_requestedAt is not { } at)
                return false;
            if (_delivered.TryGetValue(peer, out var seen) && seen >= at)
                return false;
            _delivered[peer] = at;
            return true;
        }
    }
}
