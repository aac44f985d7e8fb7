/*
 * Reads the pinning switch and ServerUrl from the system settings through a short-lived DI scope
 * and reduces ServerUrl to a host name with ServerUrlBuilder.NormalizeFqdn. It then publishes the
 * enabled flag and the expected host, which HostHeaderPinningMiddleware reads on every request. A
 * successful refresh increments Version; a failed one logs and keeps the previous values.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Holds the host-header-pinning settings and lets them be replaced at run
/// time.
/// </summary>
/// <remarks>
/// Pinning is only enforced while it is switched on and a server FQDN can be
/// derived from <c>ServerUrl</c>.
/// </remarks>
public sealed class HostPinningProvider : IHostPinningProvider
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<HostPinningProvider> _log;
    private volatile bool _enabled;
    private volatile string? _expectedHost;
    private int _version;

    public HostPinningProvider(
        IServiceScopeFactory scopes,
        ILogger<HostPinningProvider> log)
    {
        _scopes = scopes;
        _log = log;
    }

    public bool Enabled => _enabled;
    public string? ExpectedHost => _expectedHost;
    public int Version => Volatile.Read(ref _version);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = await scope.ServiceProvider
                .GetRequiredService<ISystemSettingsRepository>()
                .GetAsync(ct);

            var expectedHost = ServerUrlBuilder.NormalizeFqdn(settings.ServerUrl);
            // Requiring a non-blank host matters: with the switch on and no host, the middleware's
            // comparison against null would fail for every request and reject every non-exempt
            // request.
            _enabled = settings.EnforceHostHeaderPinning && !string.IsNullOrWhiteSpace(expectedHost);
            // A blank result is stored as null, never as an empty or whitespace string.
            _expectedHost = string.IsNullOrWhiteSpace(expectedHost) ? null : expectedHost;

            if (settings.EnforceHostHeaderPinning && string.IsNullOrWhiteSpace(expectedHost))
            {
                _log.LogWarning("Host-header pinning is enabled but no Server FQDN is configured; pinning is not being enforced until one is set.");
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not load host-pinning settings; keeping the previous ones.");
            return;
        }

        // Reached only when the load succeeded.
        Interlocked.Increment(ref _version);
    }
}
