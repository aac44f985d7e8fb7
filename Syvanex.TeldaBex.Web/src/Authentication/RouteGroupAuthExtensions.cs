namespace Syvanex.TeldaBex.Web.Authentication;

/// <summary>
/// Authorization helpers for route groups.
/// </summary>
public static class RouteGroupAuthExtensions
{
    /// <summary>
    /// Opens the group to requests signed by an identity-aware proxy. This server is not deployed
    /// behind one and no proxy key is configured, so no request qualifies and the group keeps the
    /// authorization it was given.
    /// </summary>
    public static RouteGroupBuilder AllowAnonymousForIapHmac(this RouteGroupBuilder group) => group;
}
