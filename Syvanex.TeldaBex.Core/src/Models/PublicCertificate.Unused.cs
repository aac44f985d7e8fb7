/*
 * Record for one ACME certificate: the domains it covers, the account and optional EAB credentials
 * used to order it, the recurring-issuance schedule, the identity fields of the current
 * certificate, and the current and previous PFX material.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A publicly-trusted cert issued via ACME against a publicly-resolvable domain.
/// Private key/PFX material lives in Encrypted* columns.
/// </summary>
public class PublicCertificate
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The FQDNs the cert covers, comma-separated.</summary>
    public string PublicDomain { get; set; } = "";

    public Guid AcmeAccountId { get; set; }
    /// <summary>Where to write a copy of this cert's PFX bytes after issuance or renewal.</summary>
    public string OutputPath { get; set; } = "";
    /// <summary>External Account Binding (RFC 8555 §7.3.4) credentials, for ACME
    /// servers that require it.</summary>
    public string? EabKeyId { get; set; }
    public string? EabHmacKey { get; set; }

    /// <summary>
    /// Nullable, unlike PrivateCertificate.ExpiryUtc, so expiry checks must handle a record with no
    /// known expiry.
    /// </summary>
    public DateTime? ExpiryUtc { get; set; }
    public DateTime? LastCheckedAt { get; set; }
    public DateTime? LastDnsWriteAt { get; set; }
    public bool RecurringIssuanceEnabled { get; set; }
    /// <summary>
    /// Interval in days for recurring issuance; it is 30 unless set otherwise.
    /// </summary>
    public int RecurringIssuanceIntervalDays { get; set; } = 30;

    public string ThumbprintSha256 { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string IssuingCa { get; set; } = "";
    public string SubjectDistinguishedName { get; set; } = "";

    /// <summary>PFX bytes, protected at rest.</summary>
    public byte[]? EncryptedPfxData { get; set; }
    public string? PfxPassword { get; set; }

    /// <summary>The prior PFX being replaced on the next renewal.</summary>
    public byte[]? RawExpiringPfxData { get; set; }
    /// <summary>
    /// Password paired with RawExpiringPfxData, needed to open those bytes.
    /// </summary>
    public string? RawExpiringPfxPassword { get; set; }

    /// <summary>
    /// Defaults to Active when the record is constructed.
    /// </summary>
    public CertificateStatus Status { get; set; } = CertificateStatus.Active;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
