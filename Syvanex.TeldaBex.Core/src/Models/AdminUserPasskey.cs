/*
 * Stores one WebAuthn passkey registered to an admin account. It keeps the credential ID and the
 * COSE public key as byte arrays, the authenticator's signature counter, an optional AAGUID and a
 * user label.
 */
namespace Syvanex.TeldaBex.Core.Models;

public sealed class AdminUserPasskey
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// AdminUserId holds the Id of the owning AdminUser, and one account can have several passkey
    /// rows.
    /// </summary>
    public Guid AdminUserId { get; set; }

    /// Raw credential ID bytes from the WebAuthn attestation.
    public byte[] CredentialId { get; set; } = [];

    /// COSE-encoded public key bytes from the WebAuthn attestation.
    public byte[] PublicKeyCbor { get; set; } = [];

    /// Authenticator signature counter.
    public long SignCount { get; set; }

    /// Authenticator AAGUID from the attestation statement, if present.
    public Guid? AaGuid { get; set; }

    /// Human-readable label set by the user at registration time.
    public string? DeviceLabel { get; set; }

    /// <summary>
    /// LastUsedAt stays null until the passkey is first used to sign in.
    /// </summary>
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
