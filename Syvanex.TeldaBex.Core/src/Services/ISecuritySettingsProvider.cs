using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Core.Services;

/// <summary>
/// The process-wide snapshot of the security settings.
/// </summary>
public interface ISecuritySettingsProvider
{
    SecuritySettings Current { get; }

    Task RefreshAsync(CancellationToken ct = default);
}
