/*
 * Who is calling a REST API route: the principal's name, the remote address and, for an API-key
 * principal, the key's id. GetCaller reads them off the current request.
 */
using System.Security.Claims;

namespace Syvanex.TeldaBex.Web.ApiSurface.Auth;

/// <summary>The calling identity of an API request.</summary>
public sealed record CallerContext(string Identity, string? IpAddress, Guid? ApiKeyId);

public static class CallerContextExtensions
{
    /// <summary>
    /// Builds the <see cref="CallerContext"/> of the request. ApiKeyId is set only for principals
    /// authenticated by <see cref="ApiKeyAuthenticationHandler"/>.
    /// </summary>
    public static CallerContext GetCaller(this HttpContext http)
    {
        var user = http.User;
        var keyId = Guid.TryParse(user.FindFirstValue(ApiKeyAuthenticationHandler.ApiKeyIdClaimType), out var id) ? id : (Guid?)null;
        return new CallerContext(
            user.Identity?.Name ?? "anonymous",
            http.Connection.RemoteIpAddress?.ToString(),
            keyId);
    }
}
