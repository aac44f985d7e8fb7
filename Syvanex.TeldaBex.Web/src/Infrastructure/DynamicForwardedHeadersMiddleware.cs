/*
 * Passes each request to a cached delegate built from the provider's current settings. When
 * forwarding is off, that delegate is the next middleware itself; otherwise it is a framework
 * ForwardedHeadersMiddleware wrapped around it. The cache is tagged with the provider version it
 * was built for. A request that sees a different version rebuilds under a lock, so a saved change
 * applies from the next request without rebuilding the app pipeline.
 */
using Microsoft.AspNetCore.HttpOverrides;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Rebuilds <see cref="ForwardedHeadersSetup"/>'s pipeline whenever the
/// provider's version moves.
/// </summary>
/// <remarks>
/// <c>UseForwardedHeaders</c> reads its options once, when the pipeline is
/// built, so there is no way to switch it off, retarget the proxy, or widen
/// the forward limit at run time. This middleware builds its own
/// <see cref="Microsoft.AspNetCore.HttpOverrides.ForwardedHeadersMiddleware"/>
/// from the current settings and replaces it when they change.
/// </remarks>
public sealed class DynamicForwardedHeadersMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IForwardedHeadersProvider _provider;
    private readonly ILogger<DynamicForwardedHeadersMiddleware> _log;
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until the first request builds it.
    /// </summary>
    private RequestDelegate? _pipeline;
    /// <summary>
    /// Together with the null pipeline, this forces a build on the first request.
    /// </summary>
    private int _builtVersion = -1;

    public DynamicForwardedHeadersMiddleware(
        RequestDelegate next,
        ILoggerFactory loggerFactory,
        IForwardedHeadersProvider provider,
        ILogger<DynamicForwardedHeadersMiddleware> log)
    {
        _next = next;
        _loggerFactory = loggerFactory;
        _provider = provider;
        _log = log;
    }

    public Task Invoke(HttpContext context) => Resolve()(context);

    private RequestDelegate Resolve()
    {
        // The version is read before Build reads Current. If a refresh lands in between, newer
        // settings get tagged with the older version, and the next request simply rebuilds. The
        // reverse order could tag stale settings with the new version and keep them.
        var version = _provider.Version;
        var pipeline = _pipeline;
        // Lock-free fast path for the common case where nothing has changed since the last build.
        if (pipeline is not null && Volatile.Read(ref _builtVersion) == version)
        {
            return pipeline;
        }

        lock (_gate)
        {
            // Checked again under the lock because another thread may have built this version
            // while this one waited.
            if (_pipeline is not null && _builtVersion == version)
            {
                return _pipeline;
            }

            _pipeline = Build(_provider.Current);
            _builtVersion = version;
            return _pipeline;
        }
    }

    private RequestDelegate Build(ForwardedHeadersSettings settings)
    {
        if (!settings.Enabled)
        {
            _log.LogInformation(
                "Forwarded headers are off: X-Forwarded-* is ignored and the client address is the peer that connected.");
            // Skipping the forwarding middleware leaves RemoteIpAddress, scheme and host exactly
            // as the connection reported them.
            return _next;
        }

        var (options, warnings) = ForwardedHeadersSetup.Build(settings);
        foreach (var warning in warnings)
        {
            _log.LogWarning("Forwarded headers: {Warning}", warning);
        }

        try
        {
            // Built directly instead of through UseForwardedHeaders, so every rebuild gets fresh
            // options. If the constructor throws, the catch below falls back to ignoring the
            // headers.
            var middleware = new ForwardedHeadersMiddleware(
                _next,
                _loggerFactory,
                Microsoft.Extensions.Options.Options.Create(options));

            _log.LogInformation(
                "Forwarded headers enabled: honouring {Headers} from {ProxyCount} known proxy address(es) and {NetworkCount} known network(s), forward limit {Limit}.",
                options.ForwardedHeaders, options.KnownProxies.Count, options.KnownIPNetworks.Count, options.ForwardLimit);
            return middleware.Invoke;
        }
        catch (Exception ex)
        {
            // The fallback is cached under this version too, so it is not retried until the
            // provider's version changes.
            _log.LogError(ex, "Forwarded-header settings could not be applied; X-Forwarded-* will be ignored.");
            return _next;
        }
    }
}
