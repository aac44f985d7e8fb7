/*
 * Resolves the relay peer's identity; the cancellation token is required.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public interface IRelayPeerResolver
{
    Task<RelayPeerIdentity> ResolveAsync(CancellationToken ct);
}
