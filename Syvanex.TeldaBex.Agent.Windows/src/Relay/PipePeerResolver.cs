/*
 * Identifies the user at the other end of the relay pipe from the client's token (the user agent
 * connects at Identification level), and resolves that account's UPN the way the user agent does:
 * the token's UPN claim, else the AD userPrincipalName looked up by SID (bounded to 3 seconds),
 * else the bare account name.
 */
using System.DirectoryServices.AccountManagement;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

namespace Syvanex.TeldaBex.Agent.Windows.Relay;

[SupportedOSPlatform("windows")]
internal sealed class PipePeerResolver(NamedPipeServerStream pipe, ILogger logger) : IRelayPeerResolver
{
    public async Task<RelayPeerIdentity?> ResolveAsync(CancellationToken ct)
    {
        (string Name, string Sid, string? Upn)? client = null;
        try
        {
            pipe.RunAsClient(() =>
            {
                using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                client = (identity.Name, identity.User!.Value,
                    identity.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn")?.Value);
            });
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not identify the relay pipe client.");
            return null;
        }
        if (client is not { } c) return null;

        var upn = c.Upn;
        if (string.IsNullOrWhiteSpace(upn))
        {
            var lookup = Task.Run(() =>
            {
                try
                {
                    using var context = new PrincipalContext(ContextType.Domain);
                    using var user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, c.Sid);
                    return user?.UserPrincipalName;
                }
                catch
                {
                    return null;
                }
            }, ct);
            upn = await Task.WhenAny(lookup, Task.Delay(TimeSpan.FromSeconds(3), ct)) == lookup ? lookup.Result : null;
        }
        if (string.IsNullOrWhiteSpace(upn))
        {
            upn = c.Name[(c.Name.LastIndexOf('\\') + 1)..];
        }

        return new RelayPeerIdentity(c.Name, upn);
    }
}
