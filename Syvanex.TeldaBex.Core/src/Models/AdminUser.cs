/*
 * Holds an admin portal account. It covers identity and role, where the account comes from (local,
 * directory or an SSO provider by ExternalId and SsoProviderId), password-reset token state, and
 * two version counters used against cookies. It also keeps MFA enrolment and lockout state: an
 * encrypted TOTP secret, hashed recovery codes, and a failure count within a window.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AdminUser
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Username { get; set; }
    public required string PasswordHash { get; set; }
    public string? DisplayName { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// A new account gets the role string admins unless another role is given.
    /// </summary>
    public string Role { get; set; } = "admins";

    /// Where the account originates: "Local" for BCrypt-hashed accounts, "ActiveDirectory" for
    /// accounts created on first AD login.
    public string AuthSource { get; set; } = "Local";

    /// <summary>
    /// IsActive is stored apart from DisabledAt, and this class does not derive one from the other.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// Hashed token for portal password reset (one-time use, cleared after reset).
    public string? PasswordResetTokenHash { get; set; }
    /// <summary>
    /// This expiry pairs with PasswordResetTokenHash. Both are nullable, and the hash is cleared
    /// once a reset is used.
    /// </summary>
    public DateTime? PasswordResetTokenExpiresAt { get; set; }

    /// Stamped every time the account successfully authenticates.
    public DateTime? LastLoginAt { get; set; }

    /// Counter compared against the value stamped into the auth cookie to detect session revocation.
    public int SessionVersion { get; set; }

    /// Counter compared against the value stamped into the MFA trust cookie.
    public int MfaTrustVersion { get; set; }

    /// When true the user is forced to the change-password page on sign-in until they set a new password.
    public bool MustChangePassword { get; set; }

    /// Null means the account is enabled; a timestamp means it was disabled on that date.
    public DateTime? DisabledAt { get; set; }

    // ── MFA ──────────────────────────────────────────────────────────────────
    /// Whether this account has TOTP enabled and must complete MFA on login.
    public bool MfaEnabled { get; set; }

    /// Encrypted TOTP secret. Null when MFA is not enrolled.
    public string? MfaSecretEncrypted { get; set; }

    /// When the user last completed MFA enrolment.
    public DateTime? MfaEnabledAt { get; set; }

    /// JSON array of hashed one-time recovery codes.
    public string? MfaRecoveryCodesJson { get; set; }

    /// Consecutive failed MFA attempts within the current lockout window.
    public int MfaFailedAttempts { get; set; }

    /// Start of the current failure-counting window.
    public DateTime? MfaLockoutWindowStart { get; set; }

    /// Identifier returned by the OIDC provider's `sub` claim. Used as a stable
    /// account key across logins; the username can change while this stays fixed.
    public string? ExternalId { get; set; }

    /// FK to the SSO provider that owns this account. Null for local or AD accounts.
    public Guid? SsoProviderId { get; set; }
}
