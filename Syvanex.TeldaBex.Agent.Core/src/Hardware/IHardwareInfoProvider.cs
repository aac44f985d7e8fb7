/*
 * Declares the device identity values the agent reports, and a small locked cache for values that
 * are costly to read or may fail. RefreshingValue resolves once, eagerly, in its constructor.
 * After that, each Value read checks the age of the cached value and re-resolves only once the TTL
 * has passed. Invalidate backdates the timestamp so that the next read re-resolves.
 */
namespace Syvanex.TeldaBex.Agent.Core.Hardware;

/// <summary>
/// Source of the device's static identification metadata.
/// <see cref="RefreshingValue{T}"/> can wrap fallible lookups so they
/// don't run on every read.
/// </summary>
public interface IHardwareInfoProvider
{
    string Fqdn { get; }

    /// <summary>"Windows", "Linux", or "MacOS".</summary>
    string Platform { get; }

    string OsVersion { get; }

    /// <summary>OS-native hardware UUID.</summary>
    string HardwareUuid { get; }

    string Domain { get; }

    /// <summary>Server-OS flag, or <c>null</c> when the platform can't tell.</summary>
    bool? IsServerOs => null;

    string AgentVersion { get; }
}

/// <summary>
/// Caches a resolved value and re-resolves it once its TTL has elapsed.
/// The clock is injectable so the TTL behaviour is testable; production
/// uses <see cref="DateTimeOffset.UtcNow"/> via the default ctor argument.
/// </summary>
public sealed class RefreshingValue<T>
{
    private readonly Lock _gate = new();
    private readonly Func<T> _resolve;
    private readonly TimeSpan _ttl;
    private readonly Func<DateTimeOffset> _clock;

    private T _current;
    private DateTimeOffset _resolvedAt;

    public RefreshingValue(Func<T> resolve, TimeSpan ttl, Func<DateTimeOffset>? clock = null)
    {
        _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
        _ttl = ttl;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // An exception from this first resolve escapes the constructor, unlike later resolver
        // failures, which Value swallows.
        _current = _resolve();
        _resolvedAt = _clock();
    }

    /// <summary>Latest known value. Re-resolves at most once per TTL.</summary>
    public T Value
    {
        get
        {
            using var _ = _gate.EnterScope();
            var now = _clock();
            // Example: with a 5-minute TTL resolved at t=0, a read at t=4 min returns the cache,
            // and a read at t=5 min re-resolves.
            if (now - _resolvedAt < _ttl) return _current;
            try { _current = _resolve(); }
            catch { /* keep stale; transient resolver error shouldn't blank the cached value */ }
            // The timestamp advances even when the resolver threw, so a failing lookup is retried
            // at most once per TTL instead of on every read.
            _resolvedAt = _clock();
            return _current;
        }
    }

    /// <summary>Force the next <see cref="Value"/> read to re-resolve.</summary>
    public void Invalidate()
    {
        using var _ = _gate.EnterScope();
        // With MinValue, now minus _resolvedAt exceeds any realistic TTL, so the next read always
        // re-resolves.
        _resolvedAt = DateTimeOffset.MinValue;
    }
}
