/*
 * Connects to the machine agent's relay over a local named pipe, allowing the server end to
 * identify (not impersonate) the calling user.
 */
using System.IO.Pipes;
using System.Security.Principal;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public sealed class NamedPipeRelayTransport : IRelayTransport
{
    private readonly string _pipeName;

    public NamedPipeRelayTransport(string pipeName) => _pipeName = pipeName;

    public string Description => @"\\.\pipe\" + _pipeName;

    public async Task<Stream> ConnectAsync(CancellationToken ct)
    {
        var pipe = new NamedPipeClientStream(
            ".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        try
        {
            await pipe.ConnectAsync(ct);
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync();
            throw;
        }
    }
}
