/*
 * Lists the path prefixes that HostHeaderPinningMiddleware lets through whatever Host they carry.
 * Matching is by whole path segment and ignores case, so "/AGENT/checkin" is exempt but "/agents"
 * is not.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Routes that must not be gated by <c>ServerUrl</c>.
/// </summary>
/// <remarks>
/// The agent endpoints and the PKI protocol endpoints (CRL, OCSP, EST, SCEP and
/// <c>/.well-known</c>) are reached by machinery that may address the server
/// by another name; they are never rejected for their Host header.
/// </remarks>
public static class HostPinningExemptPaths
{
    /// <summary>
    /// Unlike ManagementIpAllowlistExemptPaths, /api/v1 is not listed, so API calls stay pinned to
    /// the server host.
    /// </summary>
    public static bool IsExempt(PathString path) =>
        path.StartsWithSegments("/agent", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/crl", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/ocsp", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/est", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/scep", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/.well-known", StringComparison.OrdinalIgnoreCase);
}
