/*
 * What a preflight found on one host. The WMI/SMB transport names the two success states
 * Reachable and AlreadyInstalled; they are the same states as WinRM's Ready and AgentPresent.
 */
namespace Syvanex.TeldaBex.Core.Services.AgentRollout;

public enum PushPreflightStatus
{
    Ready,
    AgentPresent,
    Failed,
    NameNotResolved,
    AccessDenied,
    Unreachable,
    CredentialRejected,
    FirewallOrService,
    Reachable = Ready,
    AlreadyInstalled = AgentPresent
}
