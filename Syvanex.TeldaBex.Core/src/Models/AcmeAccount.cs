/*
 * Stores one registered ACME account: the directory it uses, the account URL returned at
 * registration, the encrypted account key and optional External Account Binding values, together
 * with the public certificates linked to it. Key material is held only in encrypted form.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A registered account with an ACME directory (Let's Encrypt, ZeroSSL, etc.).
/// </summary>
public sealed class AcmeAccount
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string Name { get; set; }
    public required string ContactEmail { get; set; }

    /// <summary>ACME directory URL (e.g. https://acme-v02.api.letsencrypt.org/directory).</summary>
    public required string DirectoryUrl { get; set; }

    /// <summary>True = staging environment.</summary>
    public bool IsStaging { get; set; }

    /// <summary>Account URL assigned by the ACME server after registration.</summary>
    public string? AccountUrl { get; set; }

    /// <summary>Encrypted PEM of the account key.</summary>
    public string? EncryptedAccountKeyPem { get; set; }

    public string? TermsOfServiceUrl { get; set; }

    /// <summary>ACME External Account Binding key ID (RFC 8555 §7.3.4). Null when EAB is not enabled.</summary>
    public string? EabKid { get; set; }

    /// <summary>Encrypted Base-64url HMAC key for EAB. Null when EAB is not enabled.</summary>
    public string? EncryptedEabHmacKeyBase64 { get; set; }

    /// <summary>
    /// New accounts start active.
    /// </summary>
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// CreatedAt is init-only while UpdatedAt is settable, so only UpdatedAt can change after
    /// construction.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Empty by default, so a new account can be enumerated without a null check.
    /// </summary>
    public ICollection<PublicCertificate> Certificates { get; init; } = [];
}
