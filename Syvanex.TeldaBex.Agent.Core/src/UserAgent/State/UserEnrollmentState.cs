/*
 * The user agent's single enrolment record: the fields of the machine EnrollmentState plus the UPN
 * the certificate was requested for. Init-only, so updates are with-expression copies.
 */
namespace Syvanex.TeldaBex.Agent.Core.UserAgent.State;

public sealed record UserEnrollmentState
{
    public UserEnrollmentLifecycle Lifecycle { get; init; }
    public Guid TemplateId { get; init; }
    public Guid? RequestId { get; init; }

    public string? SerialNumber { get; init; }
    public string? Thumbprint { get; init; }
    public DateTime? NotBefore { get; init; }
    public DateTime? NotAfter { get; init; }

    public string? KeyFilePath { get; init; }
    public string? CertFilePath { get; init; }
    public string? ChainPemPath { get; init; }

    public DateTime? SubmittedAt { get; init; }
    public string? RejectReason { get; init; }
    public DateTime? IssuedAt { get; init; }
    public DateTime? RenewalAttemptedAt { get; init; }

    public string? Upn { get; init; }
}
