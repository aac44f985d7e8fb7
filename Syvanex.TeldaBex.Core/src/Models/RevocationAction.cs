/*
 * The rule engine acts on RevokeImmediate, Suspend, AlertOnly and AlertAndQueue. CrlOnly,
 * CertificateHold and DisableUserAccount are the names the seeded and domain-linked rules use for
 * the same actions.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum RevocationAction
{
    AlertOnly,
    AlertAndQueue,
    RevokeImmediate,
    Suspend,
    CrlOnly = RevokeImmediate,
    CertificateHold = Suspend,
    DisableUserAccount = RevokeImmediate
}
