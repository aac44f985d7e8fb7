/*
 * Keeps one SecuritySettings snapshot for the whole process. Current returns the object currently
 * held, without a query. RefreshAsync loads a new object through a repository from a fresh scope
 * and swaps the reference. Until the first refresh succeeds, readers see the defaults from new().
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Core.Abstractions;
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// <see cref="ISecuritySettingsProvider"/> implementation — holds the live snapshot in a volatile
/// field and refreshes it on demand. Reads are plain field access, never a query; the edit path calls
/// <see cref="RefreshAsync"/> to swap it.
/// </summary>
public sealed class SecuritySettingsProvider : ISecuritySettingsProvider
{
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<SecuritySettingsProvider> _logger;
    /// <summary>
    /// Volatile means a reference swapped by RefreshAsync is seen by other threads without a lock.
    /// Readers who captured the old object keep it for the rest of their call.
    /// </summary>
    private volatile SecuritySettings _current = new();

    public SecuritySettingsProvider(IServiceScopeFactory scopes, ILogger<SecuritySettingsProvider> logger)
    {
        _scopes = scopes;
        _logger = logger;
    }

    public SecuritySettings Current => _current;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<ISystemSettingsRepository>();
            // A null from the repository replaces the snapshot with defaults. Only an exception
            // keeps the previous values.
            _current = await repo.GetSecuritySettingsAsync(ct) ?? new SecuritySettings();
        }
        catch (Exception ex)
        {
            // A transient DB hiccup keeps serving the last good snapshot (or the defaults at first
            // startup).
            _logger.LogError(ex, "Could not load security settings; keeping the previous values.");
        }
    }
}
