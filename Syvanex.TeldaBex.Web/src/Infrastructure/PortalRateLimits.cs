namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Rate-limiter policy names for the portal routes; the policies are registered at startup.
/// </summary>
public static class PortalRateLimits
{
    /// <summary>Writes that cost key generation or signing (CSR completion, PFX builds).</summary>
    public const string Write = "portal-write";
}
