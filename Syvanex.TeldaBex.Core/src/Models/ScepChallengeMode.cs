/*
 * Otp is the zero member, matching the column default 'Otp'.
 */
namespace Syvanex.TeldaBex.Core.Models;

public enum ScepChallengeMode
{
    Otp,
    Static,
    DynamicAdService
}
