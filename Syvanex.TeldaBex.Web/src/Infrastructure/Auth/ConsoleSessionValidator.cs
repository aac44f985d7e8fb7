/*
 * Ends cookie sessions whose account or idle time no longer allows them. OnSigningInAsync stamps
 * each full ticket with its issue and expiry times. OnValidatePrincipalAsync runs on every request
 * and checks, in order, the account id claim, then whether the account exists, is active, has the
 * same role and has the same session version, and finally the idle timeout. The first check that
 * fails signs the user out. Account state and the timeout setting are cached in memory for
 * CacheFor, and each cache miss opens its own DI scope to query. InvalidateUser and
 * InvalidateSettings let callers drop a cached value early.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>
/// Enforces two session properties on every cookie-authenticated request:
///
/// <list type="bullet">
///   <item><b>An idle timeout.</b> The ticket carries its issue time and is
///   rejected once the configured idle window elapses.</item>
///   <item><b>Role and account state tracked at request time.</b> The ticket
///   carries a session version the account bumps on any change; a mismatch,
///   a deactivated or missing account, or a changed role rejects the ticket.</item>
/// </list>
///
/// The second check costs one primary-key lookup per request, so the account
/// state is cached for <see cref="CacheFor"/>. A disable or a role change
/// therefore takes effect within that window on a <i>running</i> instance.
/// </summary>
public sealed class ConsoleSessionValidator
{
    /// <summary>
    /// How often a <i>running</i> instance re-reads a user's account state.
    /// This bounds revocation to within that window as a backstop.
    /// </summary>
    public static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(30);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ConsoleSessionValidator> _logger;
    /// <summary>
    /// Cache keyed by account id, where At is the read time. A missing account is cached too, with
    /// Exists false, so a deleted id reaches the database at most once per CacheFor.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (DateTimeOffset At, bool Exists, bool Active, string? Role, int Version)> _users = new();
    /// <summary>
    /// One timeout value shared by all users. Null means it has not been read yet or was
    /// invalidated.
    /// </summary>
    private (DateTimeOffset At, int Minutes)? _timeout;

    public ConsoleSessionValidator(IServiceScopeFactory scopes, ILogger<ConsoleSessionValidator> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    /// <summary>
    /// Removes one user's cached state without waiting out
    /// <see cref="CacheFor"/>.
    /// </summary>
    public void InvalidateUser(Guid userId) => _users.TryRemove(userId, out _);

    /// <summary>
    /// End every session the named account currently holds, by bumping the
    /// account's session version. Tickets issued against an older version are
    /// rejected on their next validation.
    /// </summary>
    public static void Revoke(AdminUser user)
    {
        // Only changes the entity, so the caller must save it. Until the cached entry expires or
        // InvalidateUser runs, a cached old version still matches old tickets; for example, after
        // moving from 3 to 4, tickets with sv=3 keep working until then.
        user.SessionVersion = user.SessionVersion + 1;
    }

    /// <summary>
    /// The session version a ticket was issued against, or <c>0</c> for a
    /// ticket without the claim.
    /// </summary>
    public static int IssuedVersion(ClaimsPrincipal? principal)
        => int.TryParse(principal?.FindFirstValue("sv"),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v : 0;

    /// <summary>Called after the idle timeout setting is saved.</summary>
    public void InvalidateSettings() => _timeout = null;

    /// <summary>
    /// Whether a ticket has been idle past the timeout. A ticket with no
    /// recorded issue time is treated as fresh.
    /// </summary>
    public static bool IsIdleExpired(DateTimeOffset? issuedUtc, DateTimeOffset now, TimeSpan timeout)
        => issuedUtc is { } issued && now - issued > timeout;

    /// <summary>
    /// The IssuedUtc set here is the time that OnValidatePrincipalAsync measures idleness from.
    /// </summary>
    public async Task OnSigningInAsync(CookieSigningInContext ctx)
    {
        // Limited (MFA-enrolment) tickets keep the expiry they were issued with.
        if (ctx.Principal is null || AuthorizationPolicies.IsLimitedSession(ctx.Principal)) return;

        var now = DateTimeOffset.UtcNow;
        ctx.Properties.IssuedUtc = now;
        ctx.Properties.ExpiresUtc = now + await TimeoutAsync(ctx.HttpContext.RequestAborted);
    }

    /// <summary>
    /// Server-side idle and account-state enforcement. Runs on every
    /// cookie-authenticated request, so its cost is deliberately modest: it
    /// reads the ticket's own recorded issue time, and only touches the
    /// database once per <see cref="CacheFor"/> per account.
    /// </summary>
    public async Task OnValidatePrincipalAsync(CookieValidatePrincipalContext ctx)
    {
        var p = ctx.Principal;
        var ct = ctx.HttpContext.RequestAborted;
        string? reject = null;

        // A missing or unparsable id rejects the ticket without touching the database.
        if (!Guid.TryParse(p?.FindFirstValue(ClaimTypes.NameIdentifier), out var userId))
        {
            reject = "carries no account id";
        }
        else
        {
            var user = await UserAsync(userId, ct);
            // Compared ordinally, so a role that differs only in case counts as changed. A missing
            // role claim matches only a null stored Role.
            var role = p!.FindFirstValue("role");

            if (!user.Exists) reject = "its account no longer exists";
            else if (!user.Active) reject = "its account is deactivated";
            else if (!string.Equals(user.Role, role, StringComparison.Ordinal))
                reject = $"its role changed from '{role}' to '{user.Role}'";
            else if (user.Version != IssuedVersion(p))
                reject = "it was revoked (signed out, or the account's password, role, activation or MFA changed)";
            else
            {
                var timeout = await TimeoutAsync(ct);
                // Example: with a 30-minute timeout and issue at 10:00, the check rejects at
                // 10:31. At exactly 10:30 it passes, because the comparison is strict.
                if (IsIdleExpired(ctx.Properties.IssuedUtc, DateTimeOffset.UtcNow, timeout))
                    reject = "it was idle longer than the session timeout";
            }
        }

        if (reject is null) return;

        _logger.LogInformation("Ending console session for '{User}': {Reason}.",
            p?.Identity?.Name ?? "(unknown)", reject);

        // RejectPrincipal fails authentication for this request. SignOutAsync removes the cookie
        // so that later requests do not present it again.
        ctx.RejectPrincipal();
        await ctx.HttpContext.SignOutAsync("Cookies");
    }

    private async Task<(bool Exists, bool Active, string? Role, int Version)> UserAsync(Guid id, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // An entry serves requests only while it is strictly younger than CacheFor. After that it
        // is re-read and overwritten.
        if (_users.TryGetValue(id, out var hit) && now - hit.At < CacheFor)
            return (hit.Exists, hit.Active, hit.Role, hit.Version);

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<Data.TeldaBexDbContext>();
        var user = await db.AdminUsers
            .AsNoTracking()
            .Where(u => u.Id == id)
            .Select(u => new { u.IsActive, u.Role, u.SessionVersion })
            .FirstOrDefaultAsync(ct);

        // A missing row yields Exists false and Version 0, and the Exists check rejects it before
        // the version is compared.
        var entry = (At: now, Exists: user is not null, Active: user?.IsActive ?? false,
            Role: user?.Role, Version: user?.SessionVersion ?? 0);
        _users[id] = entry;
        return (entry.Exists, entry.Active, entry.Role, entry.Version);
    }

    private async Task<TimeSpan> TimeoutAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (_timeout is { } hit && now - hit.At < CacheFor)
            return TimeSpan.FromMinutes(hit.Minutes);

        using var scope = _scopes.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>().GetAsync(ct);

        // Falls back to 30 minutes. The floor guards a configured 0 or a
        // corrupt row; the ceiling caps the value at one week.
        var minutes = settings?.SessionTimeoutMinutes is { } m && m >= 5
            ? Math.Min(m, 10080)
            : 30;

        // Example of the clamp: a setting of 3 gives 30, not 5; 20000 gives 10080; null settings
        // give 30.
        _timeout = (now, minutes);
        return TimeSpan.FromMinutes(minutes);
    }
}
