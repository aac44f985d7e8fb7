/*
 * Values are implicit ordinals, so default(AcmeOrderStatus) is Pending.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum AcmeChallengeType { Http01, Dns01 }

public enum AcmeOrderStatus
{
    Pending,
    WaitingForDnsPropagation,
    WaitingForValidation,
    Ready,
    Processing,
    Valid,
    /// <summary>The certificate has been downloaded; nothing is left to poll.</summary>
    Completed,
    Invalid,
    Cancelled,
}
