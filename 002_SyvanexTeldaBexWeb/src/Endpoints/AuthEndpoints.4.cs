/*
 * Holds the records that the AuthEndpoints partial class binds from passkey sign-in and admin
 * request bodies, and returns for the admin user list.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    private sealed record PasskeyAssertionOptionsRequest(string Username);
    /// <summary>
    /// RememberMe and TrustBrowser default to false, so bodies that omit them bind as false;
    /// AssertionResponse stays a raw JsonElement.
    /// </summary>
    private sealed record PasskeyAssertionVerifyRequest(
        string Username,
        string Password,
        Guid CeremonyId,
        System.Text.Json.JsonElement AssertionResponse,
        bool RememberMe = false,
        bool TrustBrowser = false);

    // ── DTOs ──────────────────────────────────────────────────────────────────

    internal record AdminResetPasswordRequest(string NewPassword);

    /// <summary>
    /// Only the two SSO fields have defaults, so they alone may be omitted when constructing it.
    /// </summary>
    internal sealed record AdminUserDto(
        Guid Id,
        string Username,
        string DisplayName,
        string Role,
        bool IsActive,
        DateTime CreatedAt,
        DateTime? LastLoginAt,
        bool MfaEnabled,
        string? Email,
        bool IsLockedOut,
        DateTime? LockoutExpiresAt,
        string AuthSource,
        DateTime? DisabledAt,
        Guid? SsoProviderId = null,
        string? SsoProviderName = null);
}
