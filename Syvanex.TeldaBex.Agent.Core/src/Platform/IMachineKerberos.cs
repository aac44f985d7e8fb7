/*
 * A single asynchronous preparation step that reports its success as a bool.
 */
namespace Syvanex.TeldaBex.Agent.Core.Platform;

public interface IMachineKerberos
{
    Task<bool> PrepareAsync(CancellationToken ct = default);
}
