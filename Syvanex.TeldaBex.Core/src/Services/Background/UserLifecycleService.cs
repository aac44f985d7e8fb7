/*
 * Walks every SSO provider and, for each one with lifecycle switched on, runs two passes in a
 * fixed order: it first disables accounts whose last login is older than the provider's idle
 * limit, then hard-deletes accounts that have stayed disabled past the provider's grace period.
 * RunOnceAsync resolves the repositories and the clock from the scoped provider it is handed and
 * passes the same instances to both passes, so one run shares one scope. Each account is handled
 * in its own try block, so a failure is logged and the rest of the batch still runs. Cancellation
 * is checked between providers and between accounts, and finished work is left in place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services.Background;

/// <summary>
/// Daily background tick that applies per-provider SSO-account lifecycle:
///
/// 1. AUTO-DISABLE — every SSO-managed admin account
///    whose <see cref="AdminUser.LastLoginAt"/> is older than
///    <see cref="SsoProvider.InactiveDaysBeforeDisable"/> days is disabled.
///    The service account (<c>admin</c>) is never disabled.
///
/// 2. AUTO-DELETE — every already-disabled SSO-managed account whose
///    <see cref="AdminUser.DisabledAt"/> is older than
///    <see cref="SsoProvider.DaysAfterDisableBeforeDelete"/> days is
///    permanently removed. The next SSO login provisions a fresh account.
///
/// Operational guards:
/// - Per-provider gating: <see cref="SsoProvider.LifecycleEnabled"/> must be true.
/// - Service-account immunity: skipped by <see cref="IsProtectedUsername"/>.
/// - Last-admin immunity: refuses to disable the last active admin (paranoia
///   so a sloppy threshold can't lock everyone out).
/// - Audit: every action writes an entry with actor "system:user-lifecycle".
/// </summary>
public sealed class UserLifecycleService : PeriodicBackgroundServiceBase<UserLifecycleOptions>
{
    private readonly ILogger<UserLifecycleService> _logger;

    public UserLifecycleService(
        IServiceScopeFactory scopeFactory,
        IOptions<UserLifecycleOptions> options,
        ILogger<UserLifecycleService> logger)
        : base(scopeFactory, options, logger) => _logger = logger;

    protected override async Task RunOnceAsync(IServiceProvider scoped, CancellationToken ct)
    {
        // Providers are loaded once per run, so a provider that is added or toggled mid-run is not
        // seen until RunOnceAsync runs again.
        var providers = await scoped.GetRequiredService<ISsoProviderRepository>().GetAllAsync(ct);
        var users     = scoped.GetRequiredService<IAdminUserRepository>();
        var audit     = scoped.GetRequiredService<IAuditRepository>();
        var clock     = scoped.GetRequiredService<IClock>();

        foreach (var provider in providers)
        {
            if (ct.IsCancellationRequested) break;
            // When LifecycleEnabled is false, neither pass runs for that provider, so its accounts
            // are neither disabled nor deleted.
            if (!provider.LifecycleEnabled) continue;

            // Disable runs before delete. DisableAsync is given the current time, and the delete
            // threshold is at least one day back, so an account disabled in this run cannot also
            // be deleted in it.
            await DisableIdleUsersAsync(provider, users, audit, clock, ct);
            await DeleteStaleDisabledUsersAsync(provider, users, audit, clock, ct);
        }
    }

    private async Task DisableIdleUsersAsync(
        SsoProvider provider,
        IAdminUserRepository users,
        IAuditRepository audit,
        IClock clock,
        CancellationToken ct)
    {
        // Guard against a bad value slipping through validation: 0 or negative
        // would treat "logged in 2 seconds ago" as inactive and disable newly
        // provisioned accounts on the next tick.
        var days = Math.Max(1, provider.InactiveDaysBeforeDisable);
        // Example: with InactiveDaysBeforeDisable = 90, the threshold is the current UTC instant
        // minus 90 days. A setting of 0 or -5 is raised to 1 by the line above, which makes the
        // threshold exactly one day back.
        var threshold = clock.UtcNow.AddDays(-days);
        var idle = await users.GetSsoUsersInactiveSinceAsync(provider.Id, threshold, ct);
        // An empty result returns before the loop, so only the debug line is written and no
        // summary appears.
        if (idle.Count == 0)
        {
            _logger.LogDebug("UserLifecycle tick: provider '{Provider}' — no idle accounts > {Days}d (threshold {Threshold:yyyy-MM-dd}).",
                provider.DisplayName, days, threshold);
            return;
        }

        var disabled = 0;
        foreach (var user in idle)
        {
            // Stopping here keeps every disable already made in this batch; the remaining accounts
            // are picked up by a later run.
            if (ct.IsCancellationRequested) break;

            try
            {
                // The built-in account is passed over silently, with no log line and no audit
                // entry.
                if (IsProtectedUsername(user))
                {
                    continue;
                }

                // Last-admin protection: if disabling this user would zero the
                // active 'admins' role, bail.
                if (user.Role == "admins" && WouldZeroOutActiveAdmins(user, await users.CountActiveByRoleAsync("admins", ct)))
                {
                    // Reached only for role "admins" when the active count reads 1 or less. The
                    // role test comes before the count query, so non-admins never trigger it. The
                    // count is queried for each candidate rather than once before the loop, so
                    // every decision uses the count as it stands at that moment.
                    _logger.LogWarning("UserLifecycle: skipping auto-disable of '{Username}' ({UserId}) — the last active admin.",
                        user.Username, user.Id);
                    continue;
                }

                // The clock is read again for each user, so the stored disable time is the moment
                // of the write, not the instant the threshold was computed from.
                var now = clock.UtcNow;
                await users.DisableAsync(user.Id, now, ct);
                disabled++;

                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "AdminUser.AutoDisabled",
                    ActorIdentity = "system:user-lifecycle",
                    ResourceId = user.Id,
                    ResourceType = "AdminUser",
                    Description = $"SSO account '{user.Username}' auto-disabled after {days} days " +
                                  $"with no login (provider '{provider.DisplayName}').",
                }, ct);
            }
            catch (Exception ex)
            {
                // Reached when either the disable or the audit write throws; the loop then moves
                // on to the next user.
                _logger.LogError(ex, "UserLifecycle: failed to auto-disable user {Username} ({UserId}); will retry next tick.",
                    user.Username, user.Id);
            }
        }

        // The summary is written only when at least one account was actually disabled.
        if (disabled > 0)
        {
            _logger.LogInformation("UserLifecycle: provider '{Provider}' — auto-disabled {Disabled} account(s) idle > {Days}d.",
                provider.DisplayName, disabled, days);
        }
    }

    private async Task DeleteStaleDisabledUsersAsync(
        SsoProvider provider,
        IAdminUserRepository users,
        IAuditRepository audit,
        IClock clock,
        CancellationToken ct)
    {
        // Same shape as the disable pass: non-positive days would skip the
        // disable window entirely.
        var days = Math.Max(1, provider.DaysAfterDisableBeforeDelete);
        // Example: with DaysAfterDisableBeforeDelete = 30, accounts whose disable time is earlier
        // than now minus 30 days are fetched; 0 or a negative value becomes 1 day.
        var threshold = clock.UtcNow.AddDays(-days);
        var stale = await users.GetDisabledSsoUsersOlderThanAsync(provider.Id, threshold, ct);
        if (stale.Count == 0)
        {
            _logger.LogDebug("UserLifecycle tick: provider '{Provider}' — no disabled accounts > {Days}d since disable (threshold {Threshold:yyyy-MM-dd}).",
                provider.DisplayName, days, threshold);
            return;
        }

        var deleted = 0;
        foreach (var user in stale)
        {
            if (ct.IsCancellationRequested) break;

            try
            {
                // The built-in account is exempt from deletion as well, even if it was disabled by
                // other means.
                if (IsProtectedUsername(user)) continue;

                // Hard delete.
                await users.DeleteAsync(user.Id, ct);
                deleted++;

                await audit.AddAsync(new AuditLogEntry
                {
                    EventType = "AdminUser.AutoDeleted",
                    ActorIdentity = "system:user-lifecycle",
                    ResourceId = user.Id,
                    ResourceType = "AdminUser",
                    Description = $"SSO account '{user.Username}' auto-deleted {days} days after " +
                                  $"being disabled (provider '{provider.DisplayName}'). A fresh SSO " +
                                  $"login will re-provision the account.",
                }, ct);
            }
            catch (Exception ex)
            {
                // Reached when either the delete or the audit write throws; the remaining stale
                // accounts are still processed.
                _logger.LogError(ex, "UserLifecycle: failed to auto-delete user {Username} ({UserId}); will retry next tick.",
                    user.Username, user.Id);
            }
        }

        if (deleted > 0)
        {
            _logger.LogInformation("UserLifecycle: provider '{Provider}' — auto-deleted {Deleted} account(s) disabled > {Days}d.",
                provider.DisplayName, deleted, days);
        }
    }

    /// <summary>
    /// The comparison ignores case, so "Admin" and "ADMIN" are protected while "admin2" is not.
    /// </summary>
    internal static bool IsProtectedUsername(AdminUser user)
        => string.Equals(user.Username, "admin", StringComparison.OrdinalIgnoreCase);

    // Returns true when disabling this user would zero the active 'admins' role.
    internal static bool WouldZeroOutActiveAdmins(AdminUser user, int activeAdminCount)
        => user.Role == "admins" && activeAdminCount <= 1;
}
