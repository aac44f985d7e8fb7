using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Data;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

public static class OidcJitProvisioning
{
    /// <summary>
    /// Map the user's group claims to a locally-defined role. Returns null when no mapping matches and
    /// DefaultRole == "deny" — the caller must reject the sign-in in that case.
    /// </summary>
    public static string? ResolveRole(IReadOnlyList<string> groups, SsoProvider provider)
    {
        foreach (var mapping in provider.GroupMappings)
            if (groups.Any(g => string.Equals(g, mapping.GroupName, StringComparison.OrdinalIgnoreCase)))
                return mapping.Role;

        return provider.DefaultRole == "deny" ? null : provider.DefaultRole;
    }

    /// <summary>
    /// Build a new admin user from validated claims. Username is the email if available; PasswordHash
    /// is a random bcrypt string nobody ever knows (SSO accounts never authenticate locally) so local login
    /// produces nothing for this row.
    /// </summary>
    public static AdminUser BuildNewUser(OidcClaims claims, string role, Guid providerId)
    {
        var username = !string.IsNullOrWhiteSpace(claims.Email) ? claims.Email! : (!string.IsNullOrWhiteSpace(claims.Name) ? claims.Name! : claims.Sub);
        return new AdminUser
        {
            Username = username.Trim().ToLowerInvariant(),
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N"), workFactor: 12),
            DisplayName = claims.Name ?? claims.Email,
            Email = claims.Email,
            Role = role,
            AuthSource = "Sso",
            ExternalId = claims.Sub,
            SsoProviderId = providerId,
            IsActive = true
        };
    }

    /// <summary>
    /// Returns the linked/created/updated AdminUser for a validated sign-in. A pre-existing local user whose
    /// email matches is linked (by setting ExternalId) rather than duplicated.
    /// </summary>
    public static async Task<AdminUser?> ProvisionOrUpdateAsync(TeldaBexDbContext db, OidcClaims claims, SsoProvider provider, CancellationToken ct = default)
    {
        var role = ResolveRole(claims.Groups, provider);
        if (role is null) return null; // denied

        var existing = await db.AdminUsers.FirstOrDefaultAsync(u => u.ExternalId == claims.Sub && (u.SsoProviderId == provider.Id || u.SsoProviderId == null), ct);
        if (existing is not null)
        {
            existing.DisplayName = claims.Name ?? existing.DisplayName;
            existing.Email = claims.Email ?? existing.Email;
            existing.SsoProviderId = provider.Id;
            existing.LastLoginAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            return existing;
        }

        var localMatch = !string.IsNullOrWhiteSpace(claims.Email)
            ? await db.AdminUsers.FirstOrDefaultAsync(u => u.AuthSource == "Local" && u.Email != null && u.Email.ToLower() == claims.Email!.ToLower(), ct)
            : null;
        if (localMatch is not null)
        {
            localMatch.AuthSource = "Sso";
            localMatch.ExternalId = claims.Sub;
            localMatch.SsoProviderId = provider.Id;
            localMatch.Role = role;
            localMatch.DisplayName = claims.Name ?? localMatch.DisplayName;
            localMatch.PasswordHash = BCrypt.Net.BCrypt.HashPassword(Guid.NewGuid().ToString("N"), workFactor: 12);
            localMatch.LastLoginAt = DateTime.UtcNow;
            await db.SaveChangesAsync(ct);
            return localMatch;
        }

        var user = BuildNewUser(claims, role, provider.Id);
        // Collision-safe username against the existing unique index.
        var baseUsername = user.Username;
        var suffix = 1;
        while (await db.AdminUsers.AnyAsync(u => u.Username == user.Username, ct)) user.Username = $"{baseUsername}{++suffix}";
        user.LastLoginAt = DateTime.UtcNow;
        db.AdminUsers.Add(user);
        await db.SaveChangesAsync(ct);
        return user;
    }
}
