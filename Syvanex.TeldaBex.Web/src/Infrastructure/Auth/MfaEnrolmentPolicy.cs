using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.Infrastructure.Auth;

/// <summary>
/// Centralises the MFA-enrolment rule so every write endpoint enforces the
/// same cross-provider guard.
///
/// <para>
/// When <c>MfaLocalAccountsOnly</c> is on, Syvanex TeldaBex enforces a second
/// factor for local accounts only and trusts the external identity provider
/// for SSO accounts. An enrolled factor on an SSO account is therefore dead
/// configuration. Refusing new enrolments on SSO accounts while the switch
/// is on closes that gap; turning the switch off restores enrolment.
/// </para>
/// </summary>
public static class MfaEnrolmentPolicy
{
    /// <summary>
    /// Customer-facing refusal. Straightforward prose — no retry affordance,
    /// since the operator cannot change this by trying again.
    /// </summary>
    public const string BlockedMessage =
        "Your account signs in through your organisation's identity provider, "
      + "which handles two-factor authentication. Syvanex TeldaBex is set to "
      + "enforce its own second factor for local accounts only, so a factor "
      + "enrolled here would never be requested at sign-in.";

    /// <summary>
    /// True when enrolment must be refused for <paramref name="user"/>. Local
    /// accounts are never blocked; the switch has no effect when it is off.
    /// </summary>
    public static bool IsBlocked(AdminUser user, SystemSettings settings) =>
        settings.MfaLocalAccountsOnly
        && !string.Equals(user.AuthSource, "Local", StringComparison.OrdinalIgnoreCase);
}
