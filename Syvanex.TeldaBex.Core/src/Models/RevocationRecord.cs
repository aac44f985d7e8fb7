/*
 * Audit row for one revocation or suspension of an issued certificate, with the reason, comment,
 * time and who triggered it. IsSuspension and HoldLiftedAt distinguish a hold that can later be
 * lifted.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// Permanent audit record of a certificate revocation.
/// </summary>
public sealed class RevocationRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// A non-nullable link, so every record names a certificate; IssuedCertificate beside it is a
    /// separate nullable reference.
    /// </summary>
    public Guid IssuedCertificateId { get; set; }
    public IssuedCertificate? IssuedCertificate { get; set; }
    public RevocationReason Reason { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Init-only and stamped at construction, so it reflects when the record was built, not a time
    /// supplied later.
    /// </summary>
    public DateTime RevokedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Free-text trigger label, kept apart from ActorIdentity; both are nullable.
    /// </summary>
    public string? TriggeredBy { get; set; }
    /// <summary>
    /// Snapshot of who triggered the revocation. For an admin-driven revocation
    /// this is the principal's username; for an agent-driven revocation it is the
    /// device FQDN. For an automated rule this is "rule:&lt;ruleName&gt;". Filled
    /// from the actor resolver when the engine creates the record so the audit
    /// trail survives principal de-registration.
    /// </summary>
    public string? ActorIdentity { get; set; }
    /// <summary>
    /// Set to true for an RFC 5280 CRL Suspend dispatch — the cert is on hold and
    /// reinstatable via RemoveFromCrl. False for a permanent revocation.
    /// Default false so legacy revocations recorded before this flag existed remain
    /// permanent.
    /// </summary>
    public bool IsSuspension { get; set; }
    /// <summary>
    /// Set on the underlying IssuedCertificate when a suspension is lifted (RemoveFromCrl
    /// reason). Carried here for the audit trail — operators reading the revocation
    /// history see both the original suspension and the lift instant.
    /// </summary>
    public DateTime? HoldLiftedAt { get; set; }
}
