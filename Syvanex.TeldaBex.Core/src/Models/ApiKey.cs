/*
 * Describes an API key by a hash and a short visible prefix, not by its raw value. The scope
 * defaults to ReadOnly, and IsUsable combines the active, revoked and expiry fields into one
 * answer.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class ApiKey
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// Human-readable label, e.g. "CI pipeline".
    public required string Name { get; set; }

    /// Permission scope granted to this key.
    public ApiKeyScope Scope { get; set; } = ApiKeyScope.ReadOnly;

    /// Hash of the raw key.
    public required string KeyHash { get; set; }

    /// Leading characters of the key, shown in the UI for identification.
    public required string KeyPrefix { get; set; }

    public string? Description { get; set; }

    /// Soft-revoke flag — a revoked key is kept without being physically deleted.
    public bool IsRevoked { get; set; }
    public DateTime? RevokedAt { get; set; }

    /// When non-null and in the past, the key is treated as unusable.
    public DateTime? ExpiresAt { get; set; }

    /// Whether this key can be used (active, non-revoked, not expired).
    public bool IsUsable(DateTime nowUtc) =>
        IsActive && !IsRevoked && (ExpiresAt is null || ExpiresAt > nowUtc);

    /// <summary>
    /// IsActive is separate from IsRevoked, and IsUsable needs IsActive true and IsRevoked false,
    /// so either one alone disables the key. The expiry test is strictly greater than, so with
    /// ExpiresAt equal to nowUtc the key is already unusable.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? LastUsedAt { get; set; }
    public string? CreatedBy { get; set; }
}
