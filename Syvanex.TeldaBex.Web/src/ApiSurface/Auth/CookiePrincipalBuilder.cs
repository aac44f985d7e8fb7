using System.Globalization;
using System.Security.Claims;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>
/// Builds the console cookie principal for an admin account. ConsoleSessionValidator reads the
/// NameIdentifier, "role" and "sv" claims back; "amr" records how the session was proven.
/// </summary>
public static class CookiePrincipalBuilder
{
    public static ClaimsPrincipal Build(AdminUser user, string source)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Name, user.Username),
            new("displayName", user.DisplayName ?? user.Username),
            new("role", user.Role),
            new("sv", user.SessionVersion.ToString(CultureInfo.InvariantCulture)),
            new("amr", source),
        };
        return new ClaimsPrincipal(new ClaimsIdentity(claims, TeldaBexAuthDefaults.Scheme, ClaimTypes.Name, "role"));
    }
}
