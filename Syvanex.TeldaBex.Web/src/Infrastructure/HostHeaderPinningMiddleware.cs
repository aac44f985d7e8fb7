/*
 * On each request, lets the request through when pinning is off, the path is exempt, or the Host
 * matches the provider's expected host. Otherwise it ends the request with 421 and a plain-text
 * message naming the expected host. Because it reads the provider's fields per request, a refresh
 * takes effect on the next request.
 */
using Syvanex.TeldaBex.Core.Abstractions;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Answers 421 (Misdirected Request) to any request whose Host header is not
/// the configured <c>ServerUrl</c> host, when host-header pinning is enabled.
/// </summary>
/// <remarks>
/// Does not affect the paths listed in <see cref="HostPinningExemptPaths"/>,
/// among them <c>/agent</c>.
/// </remarks>
public sealed class HostHeaderPinningMiddleware
{
    private readonly RequestDelegate _next;
    private readonly IHostPinningProvider _provider;
    private readonly ILogger<HostHeaderPinningMiddleware> _log;

    public HostHeaderPinningMiddleware(
        RequestDelegate next,
        IHostPinningProvider provider,
        ILogger<HostHeaderPinningMiddleware> log)
    {
        _next = next;
        _provider = provider;
        _log = log;
    }

    public async Task Invoke(HttpContext context)
    {
        // Request.Host.Host excludes the port, so a request to the expected host on any port
        // passes. The comparison ignores case.
        if (!_provider.Enabled
            || HostPinningExemptPaths.IsExempt(context.Request.Path)
            || string.Equals(context.Request.Host.Host, _provider.ExpectedHost, StringComparison.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        _log.LogWarning(
            "Rejected request to {Path} addressed to Host '{ActualHost}' (user agent: {UserAgent}); the console is pinned to '{ExpectedHost}'.",
            context.Request.Path,
            context.Request.Host.Host,
            context.Request.Headers.UserAgent.ToString(),
            _provider.ExpectedHost);

        // The request is never handed to _next, so nothing later in the pipeline runs for it.
        context.Response.StatusCode = StatusCodes.Status421MisdirectedRequest;
        await context.Response.WriteAsync(
            $"This server only answers as '{_provider.ExpectedHost}'. Use that hostname instead of the address you connected with.");
    }
}
