using System.Security.Claims;
using Syvanex.TeldaBex.Web.ApiSurface.Auth;

namespace Syvanex.TeldaBex.Web.Infrastructure.Session;

/// <summary>
/// Reads the caller's role and how it authenticated.
/// </summary>
public static class ClaimsPrincipalExtensions
{
    /// <summary>The console role from the "role" claim, or null when there is none.</summary>
    public static string? Role(this ClaimsPrincipal principal) => principal.FindFirstValue("role");

    /// <summary>True when the principal was authenticated by the X-Api-Key scheme.</summary>
    public static bool IsApiKey(this ClaimsPrincipal principal) =>
        principal.Identities.Any(i => i.IsAuthenticated && i.AuthenticationType == ApiKeyAuthenticationOptions.SchemeName);

    /// <summary>True when the principal carries the "teldabex:admin" scope claim.</summary>
    public static bool IsAdminScopeOwner(this ClaimsPrincipal principal) => principal.HasClaim("scope", "teldabex:admin");
}
