/*
 * Holds the settings for an OpenID Connect sign-in provider: its slug, display name, authority,
 * client id, encrypted secret and scopes. It also maps group claim values to roles through
 * OidcGroupMapping entries, falling back to DefaultRole. With lifecycle on, the defaults disable
 * an account after 90 days without sign-in and delete it 30 days after that, 120 days in all.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// One mapping pairs a group name from the group claim with a role string, and this record does not
/// check either value.
/// </summary>
public sealed record OidcGroupMapping(string GroupName, string Role);

/// <summary>
/// Configuration for an OpenID Connect identity provider.
/// The role permissions are the same Users / Operators / Administrators tiers
/// as AD; <see cref="GroupMappings"/> maps provider-side group names to a role string.
/// </summary>
public sealed class SsoProvider
{
    /// <summary>
    /// A reserved role string that can appear as a mapping target or as DefaultRole, alongside
    /// ordinary values such as users.
    /// </summary>
    public const string DenyRole = "deny";

    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>URL segment identifying this provider.</summary>
    public required string Slug { get; set; }

    /// <summary>What the user sees beside the sign-in button.</summary>
    public required string DisplayName { get; set; }

    public SsoProviderType ProviderType { get; set; } = SsoProviderType.GenericOidc;
    /// <summary>
    /// A new provider starts disabled.
    /// </summary>
    public bool Enabled { get; set; } = false;

    // ── OIDC ──────────────────────────────────────────────────────────────────
    /// <summary>OIDC issuer URL.</summary>
    public string? Authority { get; set; }

    public string? ClientId { get; set; }

    /// <summary>Encrypted client secret.</summary>
    public string? ClientSecretEncrypted { get; set; }

    /// <summary>Space-delimited OIDC scopes requested on sign-in.</summary>
    public string Scopes { get; set; } = "openid profile email";

    // ── Group → role mapping ─────────────────────────────────────────────────
    /// <summary>Claim name carrying group membership.</summary>
    public string GroupClaimName { get; set; } = "groups";

    /// <summary>
    /// Per-provider group-to-role mappings.
    /// </summary>
    public List<OidcGroupMapping> GroupMappings { get; set; } = [];
    /// <summary>
    /// Users who match no group mapping fall back to this role, which defaults to users.
    /// </summary>
    public string DefaultRole { get; set; } = "users";

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// UpdatedAt is nullable and stays null until the provider is first edited, unlike CreatedAt.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }

    // ── Lifecycle ────────────────────────────────────────────────────────────
    /// <summary>
    /// When true, accounts provisioned by this provider are subject to
    /// inactive-user disable and delete windows.
    /// </summary>
    public bool LifecycleEnabled { get; set; }

    /// <summary>
    /// Number of days an account can go without a successful sign-in before it is disabled.
    /// Only applied when <see cref="LifecycleEnabled"/> is true.
    /// </summary>
    public int InactiveDaysBeforeDisable { get; set; } = 90;

    /// <summary>
    /// After disabling, wait this many days before deleting the account.
    /// Only applied when <see cref="LifecycleEnabled"/> is true.
    /// </summary>
    public int DaysAfterDisableBeforeDelete { get; set; } = 30;
}
