/*
 * Configuration row for one OIDC provider: the host it binds to, how to reach and authenticate to
 * it, which claims map to user fields, and newline-separated allow-lists that narrow sign-in. For
 * example, AllowedRoles holding the two lines admin and auditor admits only those roles.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A configured OIDC identity provider for SSO: admins can add, edit, delete,
/// enable/disable, and default-designate providers at runtime, without touching
/// appsettings.json or restarting the service.
/// </summary>
public class SsoProvider
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Slug { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Providers are grouped by BindingHost, and IsDefault marks one provider per host.
    /// </summary>
    public string BindingHost { get; set; } = "";

    public string Authority { get; set; } = "";
    /// <summary>
    /// Paired with EncryptedClientSecret, which holds IFieldEncryptor output and is null for public
    /// clients.
    /// </summary>
    public string ClientId { get; set; } = "";
    // null when no client secret is required for the configured provider (public clients).
    public string? EncryptedClientSecret { get; set; }
    /// <summary>
    /// New providers start active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Marks this provider as the default for its BindingHost.</summary>
    public bool IsDefault { get; set; }

    public bool RequireHttpsMetadata { get; set; } = true;

    /// <summary>Newline-separated scope list, kept as a single column; these lists
    /// are small and always read/written as a whole.</summary>
    public string Scopes { get; set; } = "";
    /// <summary>
    /// Claim type names default to empty strings rather than null.
    /// </summary>
    public string NameClaimType { get; set; } = "";
    public string RoleClaimType { get; set; } = "";
    public string GroupsClaimType { get; set; } = "";
    public string UsernameClaimType { get; set; } = "";
    public string EmailClaimType { get; set; } = "";

    /// <summary>Newline-separated. Empty means any client may SSO; a non-empty list
    /// restricts access.</summary>
    public string AllowedClientIps { get; set; } = "";

    /// <summary>Newline-separated. Empty means any role suffices; a non-empty list
    /// restricts access.</summary>
    public string AllowedRoles { get; set; } = "";

    /// <summary>Newline-separated. Empty means any group suffices; a non-empty list
    /// restricts access.</summary>
    public string AllowedGroups { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
