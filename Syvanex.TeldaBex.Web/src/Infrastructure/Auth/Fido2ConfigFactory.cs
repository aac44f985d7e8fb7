/*
 * Creates a fresh Fido2 instance per request with no metadata service. The relying-party domain is
 * the request host without its port, and the only allowed origin is that host with its scheme.
 */
using Fido2NetLib;
using Fido2NetLib.Objects;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>
/// Builds the per-request <see cref="IFido2"/> instance with the WebAuthn
/// relying-party identity (server domain + allowed origin) and no metadata
/// service. The RP origin is computed from the current request's
/// scheme+host.
/// </summary>
public static class Fido2ConfigFactory
{
    public static IFido2 Create(HttpContext ctx)
    {
        // Host here includes any non-default port, while Host.Host below drops it.
        var origin = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var config = new Fido2Configuration
        {
            ServerDomain = ctx.Request.Host.Host,
            ServerName = "Syvanex TeldaBex",
            Origins = new HashSet<string> { origin },
        };
        return new Fido2(config, null);
    }
}
