/*
 * Returns a token string for the given SPN.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Kerberos;

public interface IUserKerberos
{
    Task<string> GetTokenAsync(string spn, CancellationToken ct = default);
}
