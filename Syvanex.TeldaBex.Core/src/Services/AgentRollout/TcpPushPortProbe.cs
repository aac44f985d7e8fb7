/*
 * Checks the four push ports on a host at the same time with plain TCP connects, each capped at
 * three seconds, and folds the answers into PushPorts.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

/// <summary>
/// Probes the push ports by attempting a plain TCP connect. A closed or firewalled port shows as "no route" /
/// refused / timed out, so any failure simply means closed.
/// </summary>
public sealed class TcpPushPortProbe : IPushPortProbe
{
    private static readonly TimeSpan PerPortTimeout = TimeSpan.FromSeconds(3);

    public async Task<PushPorts> ProbeAsync(string host, CancellationToken ct = default)
    {
        var ports = new[] { 135, 445, 5985, 5986 };
        // Task.WhenAll keeps input order, so results[0..3] match 135, 445, 5985 and 5986;
        // reordering the array would mislabel ports.
        var results = await Task.WhenAll(ports.Select(p => IsOpenAsync(host, p, ct)).ToArray());
        return new PushPorts(results[0], results[1], results[2], results[3]);
    }

    private static async Task<bool> IsOpenAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            // The linked token lets either the caller's cancellation or the per-port timeout end
            // the connect.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(PerPortTimeout);
            await client.ConnectAsync(host, port, timeout.Token);
            return client.Connected;
        }
        catch
        {
            // This also catches cancellation, so a cancelled probe reports every port closed
            // instead of throwing.
            return false;
        }
    }
}
