/*
 * Defines the data shapes the web API exchanges for agent settings and certificate enrollment,
 * with no logic of their own. Enrolling from a signing request or from a subject name both return
 * an issued certificate body, either inside a status-bearing response or alongside key material.
 */
using System.ComponentModel.DataAnnotations;

namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed class AgentSettingsDto
{
    public int HeartbeatIntervalSeconds { get; init; }
    public int EnrollmentPollIntervalSeconds { get; init; }
    public int RenewalCheckIntervalSeconds { get; init; }
    public int MachineRenewalThresholdDays { get; init; }
    public int UserRenewalThresholdDays { get; init; }
    public int RequestTimeoutSeconds { get; init; }
    public int RejectedRetrySeconds { get; init; }

    public string? MachineSubjectTemplate { get; init; }
    /// <summary>
    /// The SAN template lists start empty rather than null, so they can be enumerated without a
    /// null check unless a caller sets null.
    /// </summary>
    public List<string> MachineSanTemplates { get; init; } = [];
    public int MachineKeySize { get; init; }
    public Guid MachineTemplateId { get; init; }

    public string? UserSubjectTemplate { get; init; }
    public List<string> UserSanTemplates { get; init; } = [];
    public int UserKeySize { get; init; }
    public Guid UserTemplateId { get; init; }
}

public sealed record EnrollRequest
{
    /// <summary>
    /// Because they are required, CsrPem and TemplateId must be set in the object initializer or
    /// the code fails to compile.
    /// </summary>
    public required string CsrPem { get; init; }

    public required Guid TemplateId { get; init; }
    public Guid? DeviceId { get; init; }
    public Dictionary<string, string> Metadata { get; init; } = new();
}

public sealed record GenerateAndEnrollRequest
{
    public required Guid TemplateId { get; init; }
    public required string SubjectDn { get; init; }
    public List<SubjectAlternativeNameDto> SubjectAlternativeNames { get; init; } = new();
    public Dictionary<string, string> Metadata { get; init; } = new();
    public string? PfxPassword { get; init; }
}

/// <summary>
/// Certificate is nullable here, unlike in GenerateAndEnrollResponse, and Reason defaults to null
/// when omitted.
/// </summary>
public sealed record EnrollmentResponse(
    Guid RequestId,
    string Status,
    IssuedCertificateBody? Certificate,
    string? Reason = null);

public sealed record IssuedCertificateBody(
    string SerialNumber,
    string Thumbprint,
    string CertificatePem,
    string? ChainPem,
    DateTime NotBefore,
    DateTime NotAfter);

public sealed record GenerateAndEnrollResponse(
    Guid RequestId,
    IssuedCertificateBody Certificate,
    string PrivateKeyPem,
    string? PfxBase64);
