/*
 * Defines the request and response shapes for the certificate endpoints: a detail response wraps a
 * summary plus its PEM text, revoke and suspend bodies carry an optional comment, and paged lists
 * wrap any item type with its offset and size.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

public sealed record CertificateResponse(
    Guid Id,
    string SerialNumber,
    string Thumbprint,
    string SubjectDn,
    DateTime NotBefore,
    DateTime NotAfter,
    string Status,
    string IssuedVia,
    string TemplateName,
    Guid? TemplateId,
    Guid? DeviceId,
    string? UserPrincipalName,
    string? MachineFqdn,
    string KeyAlgorithm,
    int KeySizeBits,
    IReadOnlyList<SubjectAlternativeNameDto> SubjectAlternativeNames,
    DateTime IssuedAt,
    DateTime? RevokedAt,
    string? RevocationReason,
    string? RevocationComment);

public sealed record CertificateDetailResponse(
    CertificateResponse Summary,
    string CertificatePem);

public sealed record RevokeCertificateRequest
{
    /// <summary>
    /// nameof yields the enum member's name as a string, so a body that omits Reason gets
    /// "Unspecified".
    /// </summary>
    public string Reason { get; init; } = nameof(RevocationReason.Unspecified);
    public string? Comment { get; init; }
}

public sealed record SuspendCertificateRequest
{
    public string? Comment { get; init; }
}

/// <summary>
/// TotalCount defaults to null when the caller passes only items, skip and take.
/// </summary>
public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Skip,
    int Take,
    int? TotalCount = null);
