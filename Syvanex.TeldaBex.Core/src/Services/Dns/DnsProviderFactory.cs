/*
 * Turns a DnsProviderSettings object into the matching IDnsProvider, building each provider
 * directly from the shared HttpClient factory, a logger typed to that provider, and the settings
 * wrapped as options. The settings passed in by the caller, not the application's configured
 * options, decide which provider is built and which credentials it uses.
 */
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Core.Services.Dns;

/// <summary>
/// Creates the appropriate <see cref="IDnsProvider"/> implementation for
/// the configured provider type, or <c>null</c> when DNS provider is disabled.
/// </summary>
public sealed class DnsProviderFactory
{
    private readonly IHttpClientFactory _http;
    private readonly ILoggerFactory _loggerFactory;

    public DnsProviderFactory(IHttpClientFactory http, ILoggerFactory loggerFactory)
    {
        _http          = http;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Returns null for None so callers can treat DNS challenges as turned off. Any value outside
    /// the four known ones, such as an integer 7 cast to the enum, throws DnsProviderException.
    /// </summary>
    public IDnsProvider? GetProviderFromSettings(DnsProviderSettings settings)
    {
        if (settings.ProviderType == DnsProviderType.None)
            return null;

        // Wraps this exact settings instance, so the provider sees the caller's values.
        var options = Options.Create(settings);

        return settings.ProviderType switch
        {
            DnsProviderType.Cloudflare =>
                new CloudflareDnsProvider(
                    _http, options,
                    _loggerFactory.CreateLogger<CloudflareDnsProvider>()),

            DnsProviderType.Route53 =>
                new Route53DnsProvider(
                    _http, options,
                    _loggerFactory.CreateLogger<Route53DnsProvider>()),

            DnsProviderType.AzureDns =>
                new AzureDnsProvider(
                    _http, options,
                    _loggerFactory.CreateLogger<AzureDnsProvider>()),

            _ => throw new DnsProviderException(
                $"DNS provider type '{settings.ProviderType}' is not supported. " +
                "Valid values: None, Cloudflare, Route53, AzureDns.")
        };
    }
}
