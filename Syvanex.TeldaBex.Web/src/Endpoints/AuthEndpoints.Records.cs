/*
 * Holds the records that the AuthEndpoints partial class binds from passkey sign-in and admin
 * request bodies, and returns for the admin user list.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

public static partial class AuthEndpoints
{
    // Request bodies of the sign-in, account and admin handlers. The three that public handlers
    // bind must be public themselves.
    public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);
    private sealed record CreateAdminUserRequest(string Username, string Password, string DisplayName, string? Role = null, string? Email = null);
    public sealed record SetUserEmailRequest(string? Email);
    private sealed record ForgotPasswordRequest(string Identifier);
    public sealed record ResetPasswordRequest(string Token, string NewPassword);
    private sealed record SetRoleRequest(string Role);
    private sealed record MfaConfirmRequest(string Code);
    private sealed record MfaDisableRequest(string Password);
    private sealed record PasskeyRegisterVerifyRequest(Guid CeremonyId, System.Text.Json.JsonElement AttestationResponse, string? DeviceLabel);
    private sealed record PasskeyAssertionOptionsRequest(string? Username);
    private sealed record PasskeyRenameRequest(string Label);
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
