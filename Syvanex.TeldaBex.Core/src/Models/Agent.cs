/*
 * Agent state and command enums; their default values are Online and None, the first members.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Last-reported agent runtime state.
/// </summary>
public enum AgentStatus
{
    Online,
    Offline,
    Disabled,
    PendingReenroll,
    PendingDelete,
    Unreachable
}

public enum AgentCommand
{
    None,
    Disable,
    Enable,
    ClearAndReenroll,
    Uninstall
}
