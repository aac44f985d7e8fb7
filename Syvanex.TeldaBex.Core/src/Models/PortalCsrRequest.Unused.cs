/*
 * A CSR queue entry that starts Pending and carries the requester, the raw DER CSR and, once
 * approved, the enrollment request that approved it.
 */
namespace Syvanex.TeldaBex.Core.Models;

/// <summary>
/// A portal-submitted PKCS#10 CSR, queued for an ADMIN to sign and release.
/// Submitting transfers no certificate ownership until an admin explicitly releases it.
/// </summary>
public class PortalCsrRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string OwnerUsername { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? EmailAddress { get; set; }

    /// <summary>Raw PKCS#10 CSR bytes (DER).</summary>
    public byte[] CsrDer { get; set; } = [];

    public CertificateStatus Status { get; set; } = CertificateStatus.Pending;
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Each default calls DateTime.UtcNow separately, so ExpiresAtUtc is CreatedAtUtc plus 30 days,
    /// give or take a few ticks. IPortalCsrRepository.ExpirePendingAsync selects by creation time
    /// instead.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; } = DateTime.UtcNow.AddDays(30);

    /// <summary>The Enrollment Request an admin approved this CSR via
    /// (<see cref="EnrollmentRequestStatus.Approved"/>) — null until then.</summary>
    public Guid? ApprovedEnrollmentRequestId { get; set; }
}
