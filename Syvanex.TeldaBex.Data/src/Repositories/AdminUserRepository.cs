/*
 * Queries and changes admin users for SSO housekeeping and role checks. Two threshold queries work
 * per SSO provider: one finds active users whose last login is older than a cutoff, the other
 * finds disabled users whose DisabledAt is older than one. DisableAsync stamps the DisabledAt that
 * the second query filters on. DisableAsync and DeleteAsync look a user up by id and return
 * without saving if the user is missing.
 */
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Data.Repositories;

public sealed class AdminUserRepository(TeldaBexDbContext db) : IAdminUserRepository
{
    /// <summary>
    /// Users who never logged in have a null LastLoginAt and are never returned. The cutoff is
    /// strict, so a login exactly at threshold does not count; with threshold set to now minus 90
    /// days, only logins more than 90 days old qualify.
    /// </summary>
    public async Task<IReadOnlyList<AdminUser>> GetSsoUsersInactiveSinceAsync(
        Guid providerId, DateTime threshold, CancellationToken ct = default) =>
        await db.AdminUsers
            .Where(u => u.SsoProviderId == providerId
                     && u.IsActive
                     && u.LastLoginAt != null
                     && u.LastLoginAt < threshold)
            .ToListAsync(ct);

    /// <summary>
    /// Disabled users without a DisabledAt value are never returned.
    /// </summary>
    public async Task<IReadOnlyList<AdminUser>> GetDisabledSsoUsersOlderThanAsync(
        Guid providerId, DateTime threshold, CancellationToken ct = default) =>
        await db.AdminUsers
            .Where(u => u.SsoProviderId == providerId
                     && !u.IsActive
                     && u.DisabledAt != null
                     && u.DisabledAt < threshold)
            .ToListAsync(ct);

    public Task<int> CountBySsoProviderAsync(Guid providerId, CancellationToken ct = default) =>
        db.AdminUsers.CountAsync(u => u.SsoProviderId == providerId, ct);

    /// <summary>
    /// Inactive users are not counted.
    /// </summary>
    public Task<int> CountActiveByRoleAsync(string role, CancellationToken ct = default) =>
        db.AdminUsers.CountAsync(u => u.IsActive && u.Role == role, ct);

    /// <summary>
    /// The user is loaded and tracked, so only the two changed properties are written on save.
    /// </summary>
    public async Task DisableAsync(Guid userId, DateTime disabledAtUtc, CancellationToken ct = default)
    {
        var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return;
        user.IsActive   = false;
        user.DisabledAt = disabledAtUtc;
        await db.SaveChangesAsync(ct);
    }

    public async Task DeleteAsync(Guid userId, CancellationToken ct = default)
    {
        var user = await db.AdminUsers.FirstOrDefaultAsync(u => u.Id == userId, ct);
        if (user is null) return;
        db.AdminUsers.Remove(user);
        await db.SaveChangesAsync(ct);
    }
}
