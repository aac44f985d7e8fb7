/*
 * Loads the forwarded-header settings from the system settings repository through a short-lived DI
 * scope and publishes them as one reference that request threads read without locking. When the
 * repository returns null, it binds the configuration section instead. Each successful load
 * increments a version counter, which DynamicForwardedHeadersMiddleware compares to know when to
 * rebuild. A failed load logs and leaves both the settings and the version untouched. Until the
 * first successful RefreshAsync, Current is a default-constructed settings object.
 */
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Holds the <b>current</b> forwarded-header configuration and lets it be
/// replaced at run time.
/// </summary>
/// <remarks>
/// Settings saved in the database take precedence; the
/// <c>TeldaBex:ForwardedHeaders</c> configuration section is used only while
/// nothing has been saved. A change applies to the next request.
/// </remarks>
public sealed class ForwardedHeadersProvider : IForwardedHeadersProvider
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IConfiguration _config;
    private readonly ILogger<ForwardedHeadersProvider> _log;
    /// <summary>
    /// Volatile so a request thread sees the latest reference. A refresh replaces the whole object
    /// rather than editing fields, so a reader never sees half-applied settings.
    /// </summary>
    private volatile ForwardedHeadersSettings _current = new();
    /// <summary>
    /// Starts at 0 and moves only after a load succeeds.
    /// </summary>
    private int _version;

    public ForwardedHeadersProvider(
        IServiceScopeFactory scopes,
        IConfiguration config,
        ILogger<ForwardedHeadersProvider> log)
    {
        _scopes = scopes;
        _config = config;
        _log = log;
    }

    public ForwardedHeadersSettings Current => _current;
    public int Version => Volatile.Read(ref _version);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            // The repository is resolved from this scope, and it is disposed when the method
            // returns.
            using var scope = _scopes.CreateScope();
            var settings = await scope.ServiceProvider
                .GetRequiredService<ISystemSettingsRepository>()
                .GetForwardedHeadersSettingsAsync(ct);

            if (settings is not null)
            {
                _current = settings;
            }
            else
            {
                // Nothing saved yet: fall back to the configuration section.
                var fromConfig = new ForwardedHeadersSettings();
                _config.GetSection("TeldaBex:ForwardedHeaders").Bind(fromConfig);
                _current = fromConfig;

                if (fromConfig.Enabled)
                {
                    _log.LogInformation(
                        "Forwarded headers are configured in {Section} rather than in the console. Saving them under Settings -> Security will take precedence.",
                        "TeldaBex:ForwardedHeaders");
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Could not load forwarded-header settings; keeping the previous ones.");
            return;
        }

        // Incremented even when the loaded settings equal the previous ones, so every successful
        // refresh makes consumers rebuild. Interlocked keeps two concurrent refreshes from losing
        // an increment.
        Interlocked.Increment(ref _version);
    }
}
