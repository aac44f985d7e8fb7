/*
 * Admin user queries for two needs: housekeeping of SSO-linked accounts per provider, and counts
 * that guard role changes. The inactive and disabled-older-than queries each take a threshold.
 * Together with DisableAsync and DeleteAsync they support a two-stage sweep: disable accounts
 * first, then delete accounts that have stayed disabled long enough.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Abstractions;

public interface IAdminUserRepository
{
    Task<IReadOnlyList<AdminUser>> GetSsoUsersInactiveSinceAsync(
        Guid providerId, DateTime threshold, CancellationToken ct = default);

    Task<IReadOnlyList<AdminUser>> GetDisabledSsoUsersOlderThanAsync(
        Guid providerId, DateTime threshold, CancellationToken ct = default);

    /// <summary>
    /// Counts the users linked to one SSO provider, for example before that provider is removed.
    /// </summary>
    Task<int> CountBySsoProviderAsync(Guid providerId, CancellationToken ct = default);

    /// <summary>
    /// Count currently active (not disabled) admin users that hold the given role,
    /// across every identity mechanism (local password, PIN, security questions,
    /// and SSO provider links). Drives the last-Admin guard on role demotion -
    /// the system must always keep at least one Admin.
    /// </summary>
    Task<int> CountActiveByRoleAsync(string role, CancellationToken ct = default);

    /// <summary>
    /// The caller supplies disabledAtUtc, so the age checked later by
    /// GetDisabledSsoUsersOlderThanAsync comes from this value.
    /// </summary>
    Task DisableAsync(Guid userId, DateTime disabledAtUtc, CancellationToken ct = default);

    Task DeleteAsync(Guid userId, CancellationToken ct = default);
}
