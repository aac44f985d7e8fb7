/*
 * Public certificate states are implicit ordinals, so the default status is Pending.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum PublicCertificateStatus
{
    Pending,
    Processing,
    Valid,
    Failed
}
