/*
 * Loads the security settings through a short-lived DI scope and parses each allowlist entry with
 * ManagementIpAllowlistMatcher.TryParse, logging and dropping any that fail. It then publishes the
 * enabled flag and the parsed networks for the per-request check. Enforcement needs both the saved
 * switch and at least one valid entry. Version increments after each successful load; a failed
 * load leaves the flag, the list and the version as they were.
 */
using System.Net;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure;

/// <summary>
/// Holds the compiled management-API IP allowlist and lets it be replaced at
/// run time.
/// </summary>
/// <remarks>
/// Keeping the parsed list in memory spares the management requests a
/// database read each; a refresh applies a changed list without a restart.
/// </remarks>
public sealed class ManagementIpAllowlistProvider : IManagementIpAllowlistProvider
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ManagementIpAllowlistProvider> _log;
    private volatile bool _enabled;
    /// <summary>
    /// Starts as an empty array so Networks is never null, even before the first refresh.
    /// </summary>
    private volatile IReadOnlyList<IPNetwork> _networks = Array.Empty<IPNetwork>();
    private int _version;

    public ManagementIpAllowlistProvider(
        IServiceScopeFactory scopes,
        ILogger<ManagementIpAllowlistProvider> log)
    {
        _scopes = scopes;
        _log = log;
    }

    public bool Enabled => _enabled;
    public IReadOnlyList<IPNetwork> Networks => _networks;
    public int Version => Volatile.Read(ref _version);

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var settings = await scope.ServiceProvider
                .GetRequiredService<ISystemSettingsRepository>()
                .GetSecuritySettingsAsync(ct);

            // Built in a new list and published in one assignment below, so a reader never sees a
            // partly filled list.
            var networks = new List<IPNetwork>();
            foreach (var entry in settings.ManagementIpAllowlist)
            {
                if (ManagementIpAllowlistMatcher.TryParse(entry, out var network))
                {
                    networks.Add(network);
                }
                else
                {
                    // An unparseable entry is dropped rather than treated as
                    // "allow all".
                    _log.LogWarning("Management IP allowlist entry '{Entry}' is not a valid CIDR/IP; ignored.", entry);
                }
            }

            _enabled = settings.ManagementIpAllowlistEnabled && networks.Count > 0;
            _networks = networks;

            if (settings.ManagementIpAllowlistEnabled && networks.Count == 0)
            {
                // With no valid entries the allowlist is not enforced, so that
                // everyone but loopback is not locked out.
                _log.LogWarning("Management IP allowlist is enabled but has no valid entries; it is NOT being enforced until at least one is configured.");
            }
        }
        catch (Exception ex)
        {
            // A database that is briefly unreachable must not take the console
            // down with it; the previous value stays in force.
            _log.LogError(ex, "Could not load the management IP allowlist; keeping the previous one.");
            return;
        }

        // Reached only after a successful load, whether or not anything changed.
        Interlocked.Increment(ref _version);
    }
}
