/*
 * What the user deployment worker has put in the user's certificate store. Mutable: the worker
 * edits the list and timestamps in place and writes the whole record back.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

public sealed class UserDeploymentState
{
    public List<string> InstalledThumbprints { get; set; } = [];
    public DateTime? LastInstalledAt { get; set; }
    public DateTime? LastCheckedAt { get; set; }
}
