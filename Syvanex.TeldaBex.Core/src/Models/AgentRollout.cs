/*
 * Rollout job and per-host enums; defaults are Pending for both statuses and Preflight for the
 * mode.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum AgentRolloutHostStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    Cancelled,
    Probing = Running,
    InProgress = Running,
    Completed = Succeeded,
    Skipped = Cancelled
}

public enum AgentRolloutJobMode
{
    Preflight,
    Install,
    Onboard = Install
}

public enum AgentRolloutJobStatus
{
    Pending,
    Running,
    Completed,
    Cancelled,
    Queued = Pending
}
