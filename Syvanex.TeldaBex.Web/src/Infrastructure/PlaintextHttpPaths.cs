/*
 * Decides from the path alone whether a request may be served without TLS. The exemption list is a
 * fixed set of prefixes with no configuration.
 */
using Microsoft.AspNetCore.Http;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Which paths a plain-HTTP listener must keep serving even when the site requires HTTPS.
/// Keeping this in one place keeps the listener wiring and the redirect middleware in agreement.
/// </summary>
public static class PlaintextHttpPaths
{
    /// <summary>
    /// CRL and OCSP must stay plain - X.509 and OCSP both define how a relying party fetches them
    /// and neither carries an HTTPS dependency. ACME HTTP-01 challenges are fetched over plain
    /// HTTP, so those stay plain too.
    /// </summary>
    public static bool IsAllowedWithoutTls(PathString path)
    {
        // StartsWithSegments matches whole segments and ignores case: "/crl" and "/CRL/ca.crl"
        // qualify, while "/crlx" does not. Because the test is a prefix match, every subpath under
        // the four roots is exempt as well.
        return path.StartsWithSegments("/crl", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/ocsp", StringComparison.OrdinalIgnoreCase) ||
               // SCEP is plain by design: clients connect before any trust chain exists
               // to validate, and the request is authenticated by the challengePassword, not the transport
               path.StartsWithSegments("/scep", StringComparison.OrdinalIgnoreCase) ||
               path.StartsWithSegments("/.well-known/acme-challenge", StringComparison.OrdinalIgnoreCase);
    }
}
