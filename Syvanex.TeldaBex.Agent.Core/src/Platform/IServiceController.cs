/*
 * Service lifecycle contract: turn autostart off or on, or stop and uninstall.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IServiceController
{
    Task DisableAutostartAsync(CancellationToken ct = default);
    Task EnableAutostartAsync(CancellationToken ct = default);
    Task StopAndUninstallAsync(CancellationToken ct = default);
}
