/*
 * Hosts the machine-wide unix socket that per-user agents connect to, and passes each accepted
 * connection to the RelayDispatcher along with a peer resolver built on the same socket. Startup
 * removes any leftover socket file, then binds, listens and opens the file's permissions; if any
 * of those steps throws, the service logs an error and ends without accepting anything.
 * Connections are served one at a time, because the next accept waits until the current dispatch
 * finishes. The socket file is removed again when the loop ends, whether the loop ends through
 * cancellation or an exception.
 */
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

namespace Syvanex.TeldaBex.Agent.Mac.Relay;

/// <summary>
/// The machine-level Unix domain socket relay (<c>TeldaBexUserAgentRelay</c>) for macOS — the only way a
/// per-user <c>Core.UserAgent</c> instance can reach the machine process (no named-pipe equivalent here).
///
/// Each connection is identified by the socket's peer UID (<c>LOCAL_PEERCRED</c>); because every user
/// uses this same well-known path, the socket file's permissions are opened up (<c>0666</c>) at bind
/// time so unprivileged per-user instances can connect in the first place.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class UserAgentRelayService(
    RelayDispatcher dispatcher,
    IProcessRunner runner,
    string socketPath,
    ILogger<UserAgentRelayService> logger) : BackgroundService
{
    /// <summary>
    /// A null, empty or whitespace path falls back to the fixed default, so the service always has
    /// a path to bind.
    /// </summary>
    private readonly string _socketPath = string.IsNullOrWhiteSpace(socketPath)
        ? "/var/run/teldabex-useragent-relay.sock"
        : socketPath;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Binding a unix socket fails if a file already exists at the path, so one left behind by
        // an earlier run is removed first.
        TryDeleteSocketFile();

        // The listener is disposed only after the finally block below has deleted the socket file.
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            // Up to 16 pending connections can queue in the backlog while the single current
            // connection is being handled.
            listener.Listen(16);
            // Must be world-connectable: this socket is how unprivileged per-user Core.UserAgent instances
            // reach this privileged machine process at all, and each instance is a different user — so the
            // well-known path must be reachable by all of them. Authorisation of what a given connection may
            // actually do is enforced after connecting, via the peer's UID (LOCAL_PEERCRED) below.
            Chmod(_socketPath, "666");

            logger.LogInformation("User-agent relay listening on '{Path}' (peer-UID authenticated).", _socketPath);
        }
        catch (Exception ex)
        {
            // Without the relay, a per-user Core.UserAgent instance on this Mac has no other way to reach
            // a privileged machine process at all (every user equally) — so a failed bind is surfaced
            // prominently rather than left as a buried per-connection warning.
            logger.LogError(ex,
                "User-agent relay could not bind '{Path}'; user agents on this Mac will not be able to enrol until this is resolved (they have no other transport).",
                _socketPath);
            // Returning ends the background service, and nothing here retries the bind.
            return;
        }

        try
        {
            while (!ct.IsCancellationRequested)
            {
                Socket connection;
                try
                {
                    connection = await listener.AcceptAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during accept is the normal way to shut down; returning from
                    // here still runs the finally block.
                    return;
                }

                // The NetworkStream is created with ownsSocket false, so this using is what closes
                // the connection after its dispatch completes or fails.
                using (connection)
                {
                    try
                    {
                        await using var stream = new NetworkStream(connection, ownsSocket: false);
                        var resolver = new MacRelayPeerResolver(connection, runner, logger);
                        // Dispatch is awaited inline, so a slow client holds up every other client
                        // until it finishes or ct is cancelled.
                        await dispatcher.HandleConnectionAsync(stream, resolver, ct);
                    }
                    catch (Exception ex)
                    {
                        // One connection's failure is logged and the loop moves on to the next
                        // accept. This catch also takes cancellation thrown inside the dispatch,
                        // after which the while condition ends the loop.
                        logger.LogWarning(ex, "Relay connection failed.");
                    }
                }
            }
        }
        finally
        {
            TryDeleteSocketFile();
            logger.LogInformation("User-agent relay stopped.");
        }
    }

    /// <summary>
    /// Blocks synchronously on the process runner; it is called only during startup, before the
    /// accept loop begins.
    /// </summary>
    private void Chmod(string path, string mode)
    {
        // No managed API for chmod on a file we just created; the macOS equivalent of changing a named
        // pipe's ACL to grant the interactive users access. If this fails we log and continue — the
        // peer-UID check still runs, so nothing is granted on its account.
        try
        {
            // The mode is passed to chmod as an octal string; "666" gives read and write to the
            // owner, the group and others. Only an exception thrown here is logged.
            runner.RunAsync("/bin/chmod", [mode, path]).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex,
                "Could not chmod the relay socket.");
        }
    }

    private void TryDeleteSocketFile()
    {
        try
        {
            // Used both before the bind and on shutdown. A failed delete is logged only at debug
            // level, and a file left in place makes the next bind fail into the error path above.
            if (File.Exists(_socketPath)) File.Delete(_socketPath);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex,
                "Could not remove stale relay socket.");
        }
    }
}
