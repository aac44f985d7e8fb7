/*
 * Produces the signed-in user's Negotiate (Kerberos) token for a service principal name from the
 * user's own logon credentials. When no token can be made, for example without a ticket, it
 * returns null and the enrolment goes ahead without a user proof.
 */
using System.Net;
using System.Net.Security;
using Microsoft.Extensions.Logging;

namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Kerberos;

public sealed class NegotiateUserKerberos : IUserKerberos
{
    private readonly ILogger<NegotiateUserKerberos> _logger;

    public NegotiateUserKerberos(ILogger<NegotiateUserKerberos> logger) => _logger = logger;

    public Task<string> GetTokenAsync(string spn, CancellationToken ct = default)
    {
        try
        {
            using var auth = new NegotiateAuthentication(new NegotiateAuthenticationClientOptions
            {
                TargetName = spn,
                Credential = CredentialCache.DefaultNetworkCredentials,
            });
            var blob = auth.GetOutgoingBlob(ReadOnlySpan<byte>.Empty, out var status);
            if (blob is not null && status is NegotiateAuthenticationStatusCode.ContinueNeeded or NegotiateAuthenticationStatusCode.Completed)
                return Task.FromResult(Convert.ToBase64String(blob));

            _logger.LogWarning("No Kerberos token for {Spn} ({Status}); enrolling without a user proof.", spn, status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No Kerberos token for {Spn}; enrolling without a user proof.", spn);
        }
        return Task.FromResult<string>(null);
    }
}
