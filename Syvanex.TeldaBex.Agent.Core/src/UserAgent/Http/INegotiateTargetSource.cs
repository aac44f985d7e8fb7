/*
 * Asynchronously returns the negotiate target as a string.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Http;

public interface INegotiateTargetSource
{
    Task<string> GetNegotiateTargetAsync(CancellationToken ct = default);
}
