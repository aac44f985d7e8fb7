/*
 * Turns one relay connection into a RelayPeerIdentity. The kernel-reported peer uid comes first,
 * then the account name from id -un, then a UPN lookup through MacUpnResolver. Only the uid is
 * required: if either later step fails, the UPN is null but an identity labelled by uid is still
 * returned.
 */
using System.Net.Sockets;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.Platform;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Workers;

namespace Syvanex.TeldaBex.Agent.Mac.Relay;

/// <summary>
/// Identifies the relay client by the effective UID of the unix-socket peer (<c>LOCAL_PEERCRED</c>),
/// then resolves that to an account name via <c>/usr/bin/id -un</c> and from there to the
/// account's UPN — best-effort.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacRelayPeerResolver(Socket connection, IProcessRunner runner, ILogger logger) : IRelayPeerResolver
{
    public async Task<RelayPeerIdentity?> ResolveAsync(CancellationToken ct)
    {
        var uid = MacPeerCredentials.TryGetPeerUid(connection);
        // Without a uid the dispatcher gets null, not a partial identity.
        if (uid is null) return null;

        var account = await ResolveAccountNameAsync(uid.Value, ct);
        var upn = account is null
            ? null
            : await MacUpnResolver.ResolveAsync(account, runner, logger, ct);

        // The label is always built from the uid whether or not the name lookups succeeded; for
        // example, peer uid 501 becomes "uid 501".
        return new RelayPeerIdentity($"uid {uid.Value}", upn);
    }

    private async Task<string?> ResolveAccountNameAsync(uint uid, CancellationToken ct)
    {
        try
        {
            var result = await runner.RunAsync("/usr/bin/id", ["-un", uid.ToString()], null, ct);
            var name = result.StdOut.Trim();
            // A non-zero exit and blank output both count as no account, so an empty name never
            // reaches the UPN lookup.
            return result.Success && !string.IsNullOrWhiteSpace(name) ? name : null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not resolve account name for uid {Uid}.", uid);
            return null;
        }
    }
}
