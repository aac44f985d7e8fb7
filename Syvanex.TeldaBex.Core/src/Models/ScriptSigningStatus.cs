/*
 * Stored as an int whose column default is 0, so PendingApproval is 0.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum ScriptSigningStatus
{
    PendingApproval,
    Approved,
    Rejected,
    Failed
}
