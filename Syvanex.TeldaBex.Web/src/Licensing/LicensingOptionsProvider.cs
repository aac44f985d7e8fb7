/*
 * Keeps the license settings in the database and builds the options the license client uses. Each
 * read opens a fresh DI scope to get the settings repository, seeds a default row on first use,
 * forces the server URL to the configured one (Licensing:ServerUrl, else the fixed constant), and
 * refreshes a volatile copy of the AllowUntrustedTls flag. Saves go through the same repository
 * and then refresh that flag. GetEffectiveAsync combines the database values with the product id
 * and public key from the startup options, so every effective read also refreshes the flag.
 */
using Microsoft.Extensions.Options;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Licensing;

namespace Syvanex.TeldaBex.Web.Licensing;

/// <summary>Tracks the <c>AllowUntrustedTls</c> boolean for the HttpClient handler resolver
/// and persists all license settings to the database. The Server URL comes from the
/// <c>Licensing:ServerUrl</c> setting and is not a user-configurable option.</summary>
public interface ILicenseConfigProvider
{
    /// <summary>Reads the current DB settings; seeds the AllowUntrustedTls default (false) when none exist.</summary>
    Task<LicensingSettings> GetSettingsAsync(CancellationToken ct = default);

    /// <summary>Full resolved view: Enabled=true and the configured ServerUrl; ProductId and
    /// ServerPublicKeyPem from the startup LicensingOptions; HeartbeatIntervalHours and
    /// AllowUntrustedTls from GetSettingsAsync.</summary>
    Task<LicensingOptions> GetEffectiveAsync(CancellationToken ct = default);

    /// <summary>Persists the settings and updates the thread-safe AllowUntrustedTls cache.</summary>
    Task SaveSettingsAsync(LicensingSettings settings, string updatedBy, CancellationToken ct = default);

    /// <summary>Thread-safe synchronous read of the current AllowUntrustedTls flag, used by the
    /// HttpClient handler resolver on every call.</summary>
    bool AllowUntrustedTlsSnapshot { get; }
}

/// <summary>Reads the license settings via a scoped <see cref="ISystemSettingsRepository"/>,
/// seeding defaults (heartbeat interval from <see cref="LicensingOptions"/>) when none exist.
/// Keeps a thread-safe <c>_allowUntrustedTls</c> snapshot so the HttpClient pipeline can read
/// it rather than awaiting the DB on every request.</summary>
public sealed class LicenseConfigProvider : ILicenseConfigProvider
{
    /// <summary>
    /// Default for <c>Licensing:ServerUrl</c>. Every settings object and effective options object
    /// returned here gets the resolved URL, whatever the database row holds.
    /// </summary>
    private const string DefaultLicensingServerUrl = "https://licensegate.vendor.example";

    private readonly string _serverUrl;

    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Startup options; after construction only HeartbeatIntervalHours (for the seed), ProductId
    /// and ServerPublicKeyPem are read from them.
    /// </summary>
    private readonly LicensingOptions _fileOpts;
    // Updated on every GetSettingsAsync / SaveSettingsAsync call so the HttpClient handler
    // resolver can read it synchronously on the hot path without a DB await.
    private volatile bool _allowUntrustedTls;

    public LicenseConfigProvider(IServiceScopeFactory scopes, IOptions<LicensingOptions> fileOpts, IConfiguration config)
    {
        _serverUrl = config["Licensing:ServerUrl"] is { Length: > 0 } url ? url : DefaultLicensingServerUrl;
        _scopes = scopes;
        _fileOpts = fileOpts.Value;
        // Until the first database read or save, the snapshot holds the startup value rather than
        // the stored one.
        _allowUntrustedTls = fileOpts.Value.AllowUntrustedTls;
    }

    /// <summary>Thread-safe synchronous read of the current AllowUntrustedTls flag.</summary>
    public bool AllowUntrustedTlsSnapshot => _allowUntrustedTls;

    public async Task<LicensingSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        // The repository comes from a scope created per call and disposed when the method returns,
        // so no repository instance outlives a single call.
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
        var db = await repo.GetLicensingSettingsAsync(ct);
        // A non-positive heartbeat in the startup options falls back to 12 hours: 0 seeds 12,
        // while 6 seeds 6.
        if (db is null)
        {
            // Seed defaults when no settings exist yet.
            db = new LicensingSettings
            {
                Enabled = true,
                ServerUrl = _serverUrl,
                AllowUntrustedTls = false,
                HeartbeatIntervalHours = _fileOpts.HeartbeatIntervalHours > 0 ? _fileOpts.HeartbeatIntervalHours : 12,
            };
            // The seeded row is saved under the updater name system:seed, so later calls find it
            // and skip this branch.
            await repo.SaveLicensingSettingsAsync(db, "system:seed", ct);
        }
        // Always stamp the configured URL — any stale DB row from a prior version is overwritten.
        db.ServerUrl = _serverUrl;
        _allowUntrustedTls = db.AllowUntrustedTls;
        return db;
    }

    public async Task<LicensingOptions> GetEffectiveAsync(CancellationToken ct = default)
    {
        var s = await GetSettingsAsync(ct);
        return new LicensingOptions
        {
            Enabled = true,
            ServerUrl = _serverUrl,
            AllowUntrustedTls = s.AllowUntrustedTls,
            HeartbeatIntervalHours = s.HeartbeatIntervalHours,
            ProductId = _fileOpts.ProductId,
            ServerPublicKeyPem = _fileOpts.ServerPublicKeyPem,
        };
    }

    public async Task SaveSettingsAsync(LicensingSettings settings, string updatedBy, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
        await repo.SaveLicensingSettingsAsync(settings, updatedBy, ct);
        // The snapshot changes only after the repository save completes, so a save that throws
        // leaves the previous flag in place.
        _allowUntrustedTls = settings.AllowUntrustedTls;
    }
}
