/*
 * Defines the data exchanged for certificate enrollment: a submission carrying the CSR PEM, the
 * template and an optional device, and a result whose Outcome decides which of its optional fields
 * a consumer should read.
 */
namespace Syvanex.TeldaBex.Agent.Core.Http;

public sealed record EnrollmentSubmission(
    string CsrPem,
    Guid TemplateId,
    Guid? DeviceId);

/// <summary>
/// Nothing here ties Certificate to Issued or RequestId to PendingApproval, so consumers must
/// branch on Outcome before reading either field.
/// </summary>
public sealed record EnrollmentResult(
    EnrollmentOutcome Outcome,
    Guid? RequestId,
    IssuedCertificateInfo? Certificate,
    string? Reason = null);

public sealed record IssuedCertificateInfo(
    string SerialNumber,
    string Thumbprint,
    string CertificatePem,
    string ChainPem,
    DateTime NotBefore,
    DateTime NotAfter);
