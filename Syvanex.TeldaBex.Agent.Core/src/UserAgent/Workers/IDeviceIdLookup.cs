/*
 * Returns the device id, or null when none is available.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

public interface IDeviceIdLookup
{
    Task<Guid?> GetDeviceIdAsync(CancellationToken ct = default);
}
