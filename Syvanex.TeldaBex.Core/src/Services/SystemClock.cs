using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// Production <see cref="IClock"/> — the ambient system clock.
/// </summary>
/// <remarks>
/// It is stateless, so one shared instance needs no synchronization; call
/// <see cref="IClock.UtcNow"/> on <em>every</em> use rather than caching the value.
/// </remarks>
public sealed class SystemClock : IClock
{
    /// <summary>
    /// Current UTC time from <see cref="DateTime.UtcNow"/>, evaluated at the moment of the call.
    /// Always has <see cref="DateTimeKind.Utc"/> — no local-time conversion is applied.
    /// </summary>
    public DateTime UtcNow => DateTime.UtcNow;
}
