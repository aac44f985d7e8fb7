/*
 * Stores an agent install token as a hash and a display prefix, alongside expiry, use limits,
 * last-use details and revocation state. IsUsable combines those into one check against a given
 * time.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Bootstrap token that operators hand to a fleet machine's agent install
/// command. Only a hash of the plain-text token is stored; it is usable until
/// revoked, expired, or <see cref="UseCount"/> reaches <see cref="MaxUses"/>.
/// </summary>
public sealed class AgentInstallToken
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Hash of the plain token.</summary>
    public required string TokenHash { get; set; }

    /// <summary>
    /// Leading characters of the plain token, kept for human-readable display
    /// in the admin UI. Lets operators identify a token without holding the
    /// secret value.
    /// </summary>
    public required string TokenPrefix { get; set; }

    public string? Label { get; set; }

    /// <summary>
    /// Has no initializer, so an unset value is DateTime.MinValue and IsUsable then always returns
    /// false.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    public int MaxUses { get; set; } = 1;

    /// <summary>
    /// IsUsable needs UseCount to be below MaxUses, so with the default MaxUses of 1 a token counts
    /// as usable only while UseCount is 0.
    /// </summary>
    public int UseCount { get; set; } = 0;

    public DateTime? LastUsedAt { get; set; }

    public string? LastUsedByFqdn { get; set; }

    public string? LastUsedIpAddress { get; set; }

    public bool IsRevoked { get; set; }

    public DateTime? RevokedAt { get; set; }

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    public string? CreatedBy { get; set; }

    /// <summary>
    /// Example: with MaxUses 3, UseCount 2, not revoked and not yet expired, this returns true;
    /// once UseCount reaches 3 it returns false. ExpiresAt must be strictly later than nowUtc, and
    /// a MaxUses of 0 or below never passes.
    /// </summary>
    public bool IsUsable(DateTime nowUtc) =>
        !IsRevoked && ExpiresAt > nowUtc && UseCount < MaxUses;
}
