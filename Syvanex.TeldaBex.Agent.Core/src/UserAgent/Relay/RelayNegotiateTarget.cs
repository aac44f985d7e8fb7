/*
 * The service principal name user agents request their Kerberos token for ("HTTP/" + server host).
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.Relay;

public sealed record RelayNegotiateTarget(string Spn);
