/*
 * Results of a token bootstrap call: issued, invalid token, or transient failure.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public enum BootstrapOutcome
{
    Issued,
    TokenInvalid,
    TransientFailure,
}
