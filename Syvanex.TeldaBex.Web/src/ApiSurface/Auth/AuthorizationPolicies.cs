using System.Security.Claims;

namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>
/// Session rules shared by the authorization policies and the cookie events.
/// </summary>
public static class AuthorizationPolicies
{
    /// <summary>
    /// A limited session is the short ticket issued for a forced password change ("pwd-change")
    /// or a forced MFA enrolment ("mfa-enroll"); it opens only the matching routes.
    /// </summary>
    public static bool IsLimitedSession(ClaimsPrincipal principal) =>
        principal.HasClaim("amr", "pwd-change") || principal.HasClaim("amr", "mfa-enroll");
}
