using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>
/// Trusted-browser support for the two-step (password + TOTP) login. On a correct TOTP the user may opt to
/// be remembered on this browser; a long-lived encrypted cookie then satisfies the second factor without a
/// TOTP code for <see cref="Days"/> days.
/// </summary>
/// <remarks>
/// <para>
/// Revocation without a new cookie/nonce store: the payload carries the user id, that user's current
/// <c>MfaTrustVersion</c>, and an expiry. Disabling/resetting MFA or changing the password bumps
/// <c>MfaTrustVersion</c>, which instantly orphans every cookie already issued.
/// </para>
/// </remarks>
public static class MfaTrustedBrowser
{
    /// <summary>How long a trusted browser can skip TOTP before it must go through the second factor again.</summary>
    public const int Days = 30;

    private const string Purpose = "Syvanex.TeldaBex.MfaTrustedBrowser.v1";

    /// <summary>
    /// Per-user cookie name. The user id (hex, dashless) is in the name so two accounts logging in on the same
    /// browser each get their own cookie rather than overwriting one another.
    /// </summary>
    public static string CookieName(Guid userId) => "teldabex-mfa-trust-" + userId.ToString("N")[..12];

    /// <summary>True when this browser holds a valid, in-date trust cookie for <paramref name="user"/>.</summary>
    public static bool IsTrusted(HttpContext ctx, AdminUser user)
    {
        if (!ctx.Request.Cookies.TryGetValue(CookieName(user.Id), out var token) || string.IsNullOrEmpty(token)) return false;
        try
        {
            var json = Protector(ctx).Unprotect(token);
            var p = System.Text.Json.JsonSerializer.Deserialize<Payload>(json);
            return p is not null && p.U == user.Id && p.V == user.MfaTrustVersion && p.E > DateTimeOffset.UtcNow;
        }
        catch
        {
            return false; // tampered, wrong key ring, or malformed -> require TOTP as normal
        }
    }

    /// <summary>Issue (or refresh) the trust cookie for <paramref name="user"/>'s this-browser expiry.</summary>
    public static void Grant(HttpContext ctx, AdminUser user)
    {
        var expires = DateTimeOffset.UtcNow.AddDays(Days);
        var token = Protector(ctx).Protect(System.Text.Json.JsonSerializer.Serialize(new Payload(user.Id, user.MfaTrustVersion, expires)));
        ctx.Response.Cookies.Append(CookieName(user.Id), token, new CookieOptions
        {
            HttpOnly = true,
            SameSite = SameSiteMode.Strict,
            Secure = !((IHostEnvironment)ctx.RequestServices.GetRequiredService<IWebHostEnvironment>()).IsEnvironment("Testing"),
            Expires = expires,
            IsEssential = true,
            Path = "/"
        });
    }

    /// <summary>
    /// Bump the user's <c>MfaTrustVersion</c>, invalidating every outstanding trust cookie for them in one go.
    /// Callers are expected to run this inside the same transaction that disables/resets MFA or changes the password.
    /// </summary>
    public static void Revoke(AdminUser user) => user.MfaTrustVersion++;

    /// <summary>Explicitly forget the cookie after a successful TOTP when the user did not tick "remember this browser".</summary>
    public static void ForgetCookie(HttpContext ctx, Guid userId) => ctx.Response.Cookies.Delete(CookieName(userId), new CookieOptions { Path = "/" });

    private static IDataProtector Protector(HttpContext ctx) => ctx.RequestServices.GetRequiredService<IDataProtectionProvider>().CreateProtector(Purpose);

    private sealed record Payload(Guid U, int V, DateTimeOffset E);
}
