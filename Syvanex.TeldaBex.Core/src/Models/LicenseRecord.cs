/*
 * Stores an installed license key with its licensee, expiry and an active flag. It also holds
 * activation state from the call-home exchange: activation and instance ids, the last call-home
 * time and outcome, and a cached authorization token with its own expiry.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>Persisted license key record. Only one row is expected to be active at a time.</summary>
public sealed class LicenseRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// Raw license key.
    public required string RawKey { get; set; }

    /// <summary>
    /// Both licensee fields are required when the record is built. ExpiresAt has no initializer, so
    /// it stays at DateTime.MinValue unless it is set.
    /// </summary>
    public required string LicensedTo { get; set; }
    public required string LicenseeEmail { get; set; }

    /// The UTC timestamp the license expires.
    public DateTime ExpiresAt { get; set; }

    /// Whether this record is the currently active license.
    public bool IsActive { get; set; } = true;

    /// UTC timestamp when this key was installed.
    public DateTime InstalledAt { get; init; } = DateTime.UtcNow;

    // Activation lifecycle — populated by the call-home exchange.

    /// Identifier returned by the licensing server on activation.
    public string? ActivationId { get; set; }

    /// Per-install identifier.
    public string? InstanceId { get; set; }

    /// UTC timestamp of the most recent successful call-home exchange.
    public DateTime? LastCallHomeUtc { get; set; }

    /// Last-known call-home outcome.
    public string? CallHomeStatus { get; set; }

    /// Cached authorization token from the licensing server.
    public string? CachedAuthorizationJwt { get; set; }

    /// Expiry of the cached authorization token (independent of license expiry).
    public DateTime? CallHomeLicenseExpiresAt { get; set; }
}
