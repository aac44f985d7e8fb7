/*
 * Hosts the machine-wide named pipe that per-user agents connect to, and passes each connection to
 * the RelayDispatcher with a peer resolver built on the same pipe. Any authenticated user may
 * connect; what a caller may do is decided from its identity afterwards. Connections are served
 * one at a time: a new pipe instance is created after the current dispatch finishes.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

namespace Syvanex.TeldaBex.Agent.Windows.Relay;

/// <summary>
/// The machine-level named-pipe relay (<c>\\.\pipe\TeldaBexUserAgentRelay</c>) — the way a per-user
/// agent reaches the server through this service's client certificate.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class NamedPipeRelayService(
    RelayDispatcher dispatcher,
    string pipeName,
    ILogger<NamedPipeRelayService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));

        logger.LogInformation(@"User-agent relay listening on '\\.\pipe\{Pipe}'.", pipeName);
        while (!ct.IsCancellationRequested)
        {
            await using var pipe = NamedPipeServerStreamAcl.Create(
                pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            try
            {
                await pipe.WaitForConnectionAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                await dispatcher.HandleConnectionAsync(pipe, new PipePeerResolver(pipe, logger), ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Relay connection failed.");
            }
        }
    }
}
