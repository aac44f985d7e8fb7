/*
 * Implicit ordinals make default(PortalCsrStatus) Pending; a new state belongs at the end.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum PortalCsrStatus
{
    Pending,
    Completed,
    Abandoned,
    Failed,
    Expired
}
