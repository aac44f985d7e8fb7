/*
 * Stores one issued SCEP challenge password by its hash only. It is scoped to a template and,
 * optionally, to one endpoint. ExpiresAt, ConsumedAt, IsRevoked and the issued serial record its
 * state, but nothing in this class checks them, so the code that accepts a challenge must.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A one-time SCEP challenge password.
/// Only the hash of the plain-text token is stored.
/// </summary>
public sealed class ScepChallenge
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// A non-nullable Guid, so every challenge, including endpoint-scoped ones, carries a template
    /// Id.
    /// </summary>
    public Guid          TemplateId { get; set; }

    /// <summary>NULL for generic challenges; set for endpoint-scoped challenges.</summary>
    public Guid?         ScepEndpointId { get; set; }

    /// <summary>Hash of the plain-text token. Never store the plain-text value.</summary>
    public required string   TokenHash { get; set; }

    /// <summary>Optional label — device hostname or user description. Not part of the certificate.</summary>
    public string?       DeviceHint { get; set; }

    /// <summary>Requesting IP address.</summary>
    public string?       RequestorIpAddress { get; set; }

    /// <summary>Admin username who created this challenge.</summary>
    public string?       CreatedBy { get; set; }

    /// <summary>
    /// Has no initializer, so it is DateTime.MinValue unless set when the challenge is created;
    /// compare it with a UTC time, to match CreatedAt.
    /// </summary>
    public DateTime      ExpiresAt { get; set; }

    /// <summary>Set on first successful use. Null = not yet consumed.</summary>
    public DateTime?     ConsumedAt { get; set; }

    /// <summary>Serial number of the cert issued against this challenge. Null until consumed.</summary>
    public string?       IssuedCertificateSerial { get; set; }

    /// <summary>Related enrollment request. May be null.</summary>
    public Guid?         EnrollmentRequestId { get; set; }

    /// <summary>
    /// RevokedAt is a separate field and is not set automatically, so set both together.
    /// </summary>
    public bool          IsRevoked { get; set; }

    /// <summary>Set when <see cref="IsRevoked"/> was flagged true. Null while unrevoked.</summary>
    public DateTime?     RevokedAt { get; set; }

    /// <summary>
    /// Init-only and taken from the UTC clock at construction, so it cannot be changed later.
    /// </summary>
    public DateTime      CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Optional identity field the request must match.
    /// </summary>
    public ScepIdentityField? ExpectedIdentityField { get; set; }

    /// <summary>Expected identity value paired with <see cref="ExpectedIdentityField"/>.</summary>
    public string?            ExpectedIdentityValue { get; set; }
}
