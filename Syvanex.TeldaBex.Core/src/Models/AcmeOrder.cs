/*
 * Holds the state of one ACME order for a public certificate under an ACME account. It keeps the
 * URLs for the order, finalize and download steps, the challenge type and status, and the
 * authorization and challenge data as JSON strings. It also keeps an optional encrypted key, the
 * CSR and timestamps. The JSON fields are plain strings, so code that reads them must parse them.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Tracks the lifecycle of a single ACME ordering session.
/// </summary>
public sealed class AcmeOrder
{
    public Guid Id { get; init; } = Guid.NewGuid();

    public Guid PublicCertificateId { get; set; }
    public PublicCertificate? PublicCertificate { get; set; }

    public Guid AcmeAccountId { get; set; }
    public AcmeAccount? AcmeAccount { get; set; }

    /// <summary>
    /// Each URL is nullable with no default, so it stays null until a value is stored.
    /// </summary>
    public string? OrderUrl { get; set; }
    public string? FinalizeUrl { get; set; }
    public string? CertificateUrl { get; set; }

    /// <summary>
    /// Status and ChallengeType have no initializer, so each starts at its enum's zero-valued
    /// member.
    /// </summary>
    public AcmeOrderStatus Status { get; set; }
    public AcmeChallengeType ChallengeType { get; set; }

    /// <summary>JSON array of authorization objects.</summary>
    public string? AuthorizationsJson { get; set; }

    /// <summary>JSON array of HTTP-01 challenge tokens.</summary>
    public string? HttpChallengeTokensJson { get; set; }

    /// <summary>JSON array of DNS-01 challenge records.</summary>
    public string? DnsChallengeRecordsJson { get; set; }

    /// <summary>JSON array of domain names where TXT records were auto-published via DNS provider.</summary>
    public string? DnsAutoPublishedDomainsJson { get; set; }

    /// <summary>Encrypted order private key PEM. Null when no system-generated key was used.</summary>
    public string? EncryptedPrivateKeyPem { get; set; }

    /// <summary>PEM of the certificate signing request.</summary>
    public string? CsrPem { get; set; }

    /// <summary>
    /// Null when no error has been recorded.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// AuthorizationExpiry and CompletedAt are nullable with no default, so both stay null until
    /// set.
    /// </summary>
    public DateTime? AuthorizationExpiry { get; set; }
    public DateTime? CompletedAt { get; set; }
}
