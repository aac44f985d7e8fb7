/*
 * Decides which paths skip the management IP allowlist. It uses the same whole-segment,
 * case-insensitive prefixes as host pinning, plus /api/v1. Every other path, the admin pages
 * included, is subject to the allowlist while it is enforced.
 */
namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Path prefixes exempt from the management IP allowlist.
/// </summary>
/// <remarks>
/// The allowlist gates interactive admin/management-API access.
/// Agent, CRL, OCSP, EST, SCEP and <c>/.well-known</c> traffic must not be
/// gated by an operator's allowlist of their own desk, and neither must
/// <c>/api/v1</c>, which is used by headless clients.
/// </remarks>
public static class ManagementIpAllowlistExemptPaths
{
    /// <summary>
    /// Only the /api/v1 segment pair is exempt, so "/api/v2" and "/api" are still gated.
    /// </summary>
    public static bool IsExempt(PathString path) =>
        path.StartsWithSegments("/agent", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/crl", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/ocsp", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/est", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/scep", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/api/v1", StringComparison.OrdinalIgnoreCase)
        || path.StartsWithSegments("/.well-known", StringComparison.OrdinalIgnoreCase);
}
