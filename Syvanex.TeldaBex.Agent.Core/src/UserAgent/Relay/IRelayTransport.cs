/*
 * Opens a stream to the relay; Description labels the transport.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public interface IRelayTransport
{
    string Description { get; }
    Task<Stream> ConnectAsync(CancellationToken ct);
}
