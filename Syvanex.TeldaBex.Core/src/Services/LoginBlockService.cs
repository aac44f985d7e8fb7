/*
 * Counts failed sign-ins per client address in a process-local window and, once the admin-set
 * threshold is reached inside that window, stores an automatic block through a repository resolved
 * from a fresh scope and then forgets the counter. Every call reads its thresholds and switches
 * from the settings provider's current snapshot. GetActiveBlockAsync is the read side: it returns
 * the stored active block but hides automatic blocks while the feature is off. RecordSuccess and
 * ResetCounter drop an address's counter. Loopback and "any" addresses are never counted.
 */
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// <para><see cref="ILoginBlockService"/> implementation — the thresholds are read per call from the
/// live <see cref="ISecuritySettingsProvider"/> cache, so a settings change takes effect on a refresh.</para>
/// <para>The failure-count window is in-memory (a <see cref="ConcurrentDictionary{TKey,TValue}"/> keyed
/// by address, guarded by a per-entry lock): a counter lost to a restart merely delays an auto-block by
/// at most one window. The durable thing is the block row, which is shared.</para>
/// </summary>
public sealed class LoginBlockService : ILoginBlockService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ISecuritySettingsProvider _security;
    private readonly ILogger<LoginBlockService> _log;

    // Address → (count of failures in the current window, window start). An entry is removed when its
    // address is blocked or signs in successfully; an aged-out window starts over on the next failure.
    private readonly ConcurrentDictionary<string, Window> _windows =
        new(StringComparer.OrdinalIgnoreCase);

    public LoginBlockService(IServiceScopeFactory scopes,
                             ISecuritySettingsProvider security,
                             ILogger<LoginBlockService> log)
    {
        _scopes = scopes;
        _security = security;
        _log = log;
    }

    /// <summary>
    /// <c>true</c> for a loopback or "any" address — never auto-blocked, so a misbehaving local client
    /// can't take down the server's own access. A MANUAL block can still be added for one of these
    /// (that's an explicit administrator decision), and an existing one still applies — this only stops
    /// the automatic path from ever counting failures from them. Unparseable addresses → <c>false</c>.
    /// </summary>
    internal static bool IsExemptFromAutoBlock(string ipAddress)
    {
        // If TryParse fails the result is false, so an unparseable address is counted and blocked
        // like any other.
        return IPAddress.TryParse(ipAddress, out var ip)
               && (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any));
    }

    public async Task<BlockedIpAddress?> GetActiveBlockAsync(string ipAddress, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ipAddress)) return null;

        // Never silently disable an administrator-entered block: an AUTO-block (one the server recorded
        // itself) is discarded when the feature is off, but a manual block remains enforced until it's
        // lifted. The checkbox gates the automatic path only.
        var settings = _security.Current;
        // The repository comes from a scope created for this call and disposed with it, so this
        // service holds no repository of its own.
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IBlockedIpRepository>();
        var block = await repo.GetActiveByAddressAsync(ipAddress, ct);
        if (block is null) return null;
        // With IpBlockEnabled off, an automatic block row is reported as no block, while a manual
        // row is still returned. With the feature on, both kinds are returned.
        if (!settings.IpBlockEnabled && !block.IsManual) return null;
        return block;
    }

    public async Task<BlockedIpAddress?> RecordFailureAsync(
        string ipAddress, string? username, string? userAgent = null, CancellationToken ct = default)
    {
        var settings = _security.Current;
        if (!settings.IpBlockEnabled) return null;
        if (string.IsNullOrWhiteSpace(ipAddress)) return null;     // no address → nothing to count/block
        if (IsExemptFromAutoBlock(ipAddress)) return null;          // loopback/any — never auto-blocked

        // Settings of zero or below are clamped. A threshold of 0 becomes 1, so the first failure
        // blocks. A window of 0 becomes one minute.
        var threshold = Math.Max(1, settings.IpBlockFailureThreshold);
        var window    = TimeSpan.FromMinutes(Math.Max(1, settings.IpBlockWindowMinutes));

        // Count this failure. A window that has aged out starts over with this attempt.
        var now = DateTime.UtcNow;
        // The window is fixed from its first failure, not sliding. With a threshold of 5 and a
        // 10-minute window, failures at minutes 0, 3, 6 and 9 reach a count of 4. A failure at
        // minute 12 is more than 10 minutes after the start, so the count resets and becomes 1.
        var w = _windows.AddOrUpdate(
            ipAddress,
            _ => new Window { Count = 1, StartedUtc = now, LastUsername = username },
            (_, existing) =>
            {
                // The existing Window is changed in place under its own lock and the same object
                // is returned, so the stored reference stays the same.
                lock (existing)
                {
                    if (now - existing.StartedUtc > window)
                    {
                        existing.Count = 0;
                        existing.StartedUtc = now;
                    }
                    existing.Count++;
                    // A failure with no username keeps the last username seen, so the block
                    // records the most recent name actually tried.
                    existing.LastUsername = username ?? existing.LastUsername;
                }
                return existing;
            });

        int count;
        string? lastUsername;
        bool claimed = false;
        // Count and username are read together under the lock because another request for the same
        // address may be changing them at the same time. Only one request may store the block.
        lock (w)
        {
            count        = w.Count;
            lastUsername = w.LastUsername;
            if (count >= threshold && !w.Blocking)
            {
                w.Blocking = true;
                claimed    = true;
            }
        }
        // A count equal to the threshold already blocks. With a threshold of 5, the fifth failure
        // in the window creates the row.
        if (count < threshold) return null;             // below the line — nothing persisted yet
        if (!claimed) return null;                      // another request is already storing the block

        // Threshold crossed → insert the block, then drop the window entry.
        var duration = Math.Max(0, settings.IpBlockDurationMinutes);
        var block = new BlockedIpAddress
        {
            IpAddress           = ipAddress,
            FailedAttempts      = count,
            LastUsernameTried   = lastUsername,
            BlockedAt           = now,
            ExpiresAt           = duration == 0 ? null : now.AddMinutes(duration),
            IsManual            = false,
            Reason              = duration == 0
                ? $"{count} failed sign-in attempts within {window.TotalMinutes:0} minutes."
                : $"{count} failed sign-in attempts within {window.TotalMinutes:0} minutes; " +
                  $"blocked for {duration} minutes.",
        };

        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<IBlockedIpRepository>();
        BlockedIpAddress saved;
        try
        {
            saved = await repo.AddAsync(block, ct);
        }
        catch
        {
            lock (w) w.Blocking = false;
            throw;
        }
        // The counter is dropped only after AddAsync returns. If the insert throws, the entry
        // stays at or above the threshold, so the next failure tries the insert again.
        _windows.TryRemove(ipAddress, out _);

        _log.LogWarning(
            "Blocked client address {IpAddress} after {Count} failed sign-in attempts " +
            "(last username tried {Username}, user agent: {UserAgent}). Expires: {Expires}.",
            ipAddress, count, lastUsername ?? "(none)", userAgent,
            saved.ExpiresAt?.ToString("O") ?? "never (manual removal required)");

        return saved;
    }

    /// <summary>
    /// Clears only the in-memory counter. Any block row already stored for the address is left as
    /// it is.
    /// </summary>
    public void RecordSuccess(string ipAddress) => ResetCounter(ipAddress);

    public void ResetCounter(string ipAddress)
    {
        if (!string.IsNullOrWhiteSpace(ipAddress)) _windows.TryRemove(ipAddress, out _);
    }

    /// <summary>One address's failure count in its current window. Mutable, lock-guarded in place.</summary>
    private sealed class Window
    {
        public int      Count;
        public DateTime StartedUtc;
        public string?  LastUsername;
        public bool     Blocking;
    }
}
