/*
 * Checks each management-console request against an IP allowlist. Invoke first asks
 * ManagementIpAllowlistExemptPaths whether the path is exempt, and traces the request if it is
 * not. It then reads the provider's Enabled flag, the break-glass configuration key and the
 * provider's networks on every request rather than caching them here. A request that passes goes
 * to the next delegate; one that fails ends the pipeline with a 403.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Rejects management-console requests from clients outside the configured allowlist.
///
/// Paths that <see cref="ManagementIpAllowlistExemptPaths"/> marks as exempt always pass through,
/// as does every request while the allowlist is disabled or the break-glass setting
/// TeldaBex:Security:DisableManagementIpAllowlist is on.
///
/// A rejection is logged at Warning with the path, address and User-Agent, and answered with a
/// plain-text 403.
/// </summary>
public sealed class ManagementIpAllowlistMiddleware(RequestDelegate next,
                                                   IManagementIpAllowlistProvider provider,
                                                   IConfiguration config,
                                                   ILogger<ManagementIpAllowlistMiddleware> log)
{
    /// <summary>
    /// The pass-through conditions short-circuit in order. When the provider is disabled, neither
    /// configuration nor the matcher is consulted. The matcher runs only for a non-exempt path with
    /// the break-glass key off; GetValue&lt;bool&gt; yields false when that key is absent.
    /// </summary>
    public async Task Invoke(HttpContext context)
    {
        // Requests to non-exempt paths are traced at Debug before the allowlist is applied.
        var managementPath = !ManagementIpAllowlistExemptPaths.IsExempt(context.Request.Path);
        // The Debug trace runs even while the allowlist is disabled or the break-glass key is on,
        // so Debug output covers all non-exempt traffic.
        if (managementPath)
        {
            log.LogDebug("Console access: {Path} from {RemoteIp} (user agent: {UserAgent}).",
                context.Request.Path, context.Connection.RemoteIpAddress,
                context.Request.Headers.UserAgent.ToString());
        }

        // Pass through when the allowlist is off, for exempt paths, when the break-glass switch
        // is on, and when the client address matches the allowlist.
        if (!provider.Enabled
            || !managementPath
            || config.GetValue<bool>("TeldaBex:Security:DisableManagementIpAllowlist")
            || ManagementIpAllowlistMatcher.Matches(context.Connection.RemoteIpAddress, provider.Networks))
        {
            // Returning right after next keeps the rejection code below from writing to a response
            // the rest of the pipeline has already produced.
            await next(context);
            return;
        }

        log.LogWarning("Rejected request to {Path} from {RemoteIp} (user agent: {UserAgent}): not in the management IP allowlist.",
            context.Request.Path, context.Connection.RemoteIpAddress,
            context.Request.Headers.UserAgent.ToString());
        // A rejected request never reaches next, so no later middleware or endpoint runs. Status
        // and content type are set before WriteAsync because the first write starts the response,
        // and headers cannot change after that.
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.WriteAsync(
            "Access denied. This console is restricted to a configured set of network addresses.");
    }
}
