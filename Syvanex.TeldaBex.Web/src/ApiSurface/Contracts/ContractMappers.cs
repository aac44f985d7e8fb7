/*
 * Turns domain entities into flat response records and turns client-supplied text into domain
 * enums. Each ToResponse extension copies fields one for one. Enum values become their names, so
 * responses carry text rather than numbers, and collections are exposed read-only. Every Parse
 * method uses case-insensitive Enum.TryParse and throws ArgumentException on failure, so callers
 * can report bad input as a client error instead of saving an invalid value.
 */
using Syvanex.TeldaBex.Core.Models;

namespace Syvanex.TeldaBex.Web.ApiSurface.Contracts;

internal static class ContractMappers
{
    public static CaResponse ToResponse(this CertificateAuthority ca) => new(
        ca.Id, ca.Name, ca.SubjectDn, ca.CertificatePem, ca.KeyAlgorithm.ToString(), ca.BaseUrl,
        ca.SerialNumber, ca.Thumbprint, ca.NotBefore, ca.NotAfter, ca.CreatedAt,
        ca.LastCrlGeneratedAt, ca.LastDeltaCrlGeneratedAt, ca.CrlNumber, ca.IsActive);

    /// <summary>
    /// Enum-typed settings such as key algorithm, key usage and subject mapping go out as names,
    /// and AllowedSanTypes is projected into a read-only list of names.
    /// </summary>
    public static TemplateResponse ToResponse(this CertificateTemplate t) => new(
        t.Id, t.Name, t.Description, t.ValidityDays,
        t.KeyAlgorithm.ToString(), t.MinimumKeySizeBits, t.KeyUsage.ToString(),
        t.ExtendedKeyUsageOids.AsReadOnly(),
        t.AllowedSanTypes.Select(s => s.ToString()).ToList().AsReadOnly(),
        t.SubjectMapping.ToString(), t.SubjectMappingSourceField, t.SubjectMappingExpression,
        t.AutoEnrollEnabled, t.RequiresApproval, t.RenewalThresholdDays,
        t.ValidityWarningThresholdDays, t.ValidationAdDomainId,
        t.AvailableSelfService, t.SelfServiceSubjectMode.ToString(),
        t.IsBuiltIn, t.IsActive, t.CreatedAt, t.UpdatedAt);

    /// <summary>
    /// Template name is null when the Template navigation was not loaded, and an empty TemplateId
    /// is reported as null rather than as Guid.Empty. RevocationReason?.ToString() gives null when
    /// no reason is set.
    /// </summary>
    public static CertificateResponse ToResponse(this IssuedCertificate c) => new(
        c.Id, c.SerialNumber, c.Thumbprint, c.SubjectDn,
        c.NotBefore, c.NotAfter,
        c.Status.ToString(), c.IssuedVia.ToString(),
        c.Template?.Name, c.TemplateId == Guid.Empty ? null : c.TemplateId, c.DeviceId,
        c.UserPrincipalName, c.MachineFqdn,
        c.KeyAlgorithm.ToString(), c.KeySizeBits,
        c.SubjectAlternativeNames.Select(s => new SubjectAlternativeNameDto(s.Type.ToString(), s.Value)).ToList().AsReadOnly(),
        c.IssuedAt, c.RevokedAt,
        c.RevocationReason?.ToString(), c.RevocationComment);

    public static DeviceResponse ToResponse(this Device d) => new(
        d.Id, d.Fqdn, d.Platform, d.OsVersion, d.HardwareUuid, d.Domain,
        d.RegisteredAt, d.LastHeartbeatAt, d.LastEnrollmentAt, d.IsActive, d.IsDecommissioned);

    public static ApiKeyResponse ToResponse(this ApiKey k) => new(
        k.Id, k.Name, k.KeyPrefix, k.Scope.ToString(), k.IsActive,
        k.CreatedAt, k.ExpiresAt, k.LastUsedAt, k.CreatedBy);

    public static AuditEntryResponse ToResponse(this AuditLogEntry a) => new(
        a.Id, a.EventType, a.ActorIdentity, a.ActorIpAddress,
        a.ResourceId, a.ResourceType, a.Description, a.DetailsJson, a.OccurredAt);

    public static PendingEnrollmentResponse ToResponse(this EnrollmentRequest r) => new(
        r.Id, r.TemplateId, r.Template?.Name, r.DeviceId,
        r.RequestedBy, r.RequestorIpAddress, r.Protocol.ToString(), r.RequestedAt);

    /// <summary>
    /// Any casing of a member name parses, and a string of digits only where a member has that
    /// value. Null, empty or unknown text throws ArgumentException.
    /// </summary>
    public static SanType ParseSanType(string raw)
        => Enum.TryParse<SanType>(raw, ignoreCase: true, out var t) && Enum.IsDefined(t)
            ? t
            : throw new ArgumentException($"Unknown SAN type '{raw}'.");

    /// <summary>
    /// The error text lists every name from Enum.GetNames, so the hint stays current as members are
    /// added.
    /// </summary>
    public static RevocationReason ParseRevocationReason(string raw)
        => Enum.TryParse<RevocationReason>(raw, ignoreCase: true, out var r) && Enum.IsDefined(r)
            ? r
            : throw new ArgumentException($"Unknown revocation reason '{raw}'. Expected one of: {string.Join(", ", Enum.GetNames<RevocationReason>())}");

    public static KeyAlgorithm ParseKeyAlgorithm(string raw)
        => Enum.TryParse<KeyAlgorithm>(raw, ignoreCase: true, out var a)
            ? a
            : throw new ArgumentException($"Unknown key algorithm '{raw}'. Expected one of: {string.Join(", ", Enum.GetNames<KeyAlgorithm>())}");

    public static KeyStorageProvider ParseKeyStorageProvider(string raw)
        => Enum.TryParse<KeyStorageProvider>(raw, ignoreCase: true, out var p)
            ? p
            : throw new ArgumentException($"Unknown key storage provider '{raw}'. Expected one of: {string.Join(", ", Enum.GetNames<KeyStorageProvider>())}");

    public static SubjectMappingMode ParseSubjectMapping(string raw)
        => Enum.TryParse<SubjectMappingMode>(raw, ignoreCase: true, out var m)
            ? m
            : throw new ArgumentException($"Unknown subject mapping mode '{raw}'. Expected one of: {string.Join(", ", Enum.GetNames<SubjectMappingMode>())}");

    /// <summary>
    /// Flags are parsed from comma-separated names and OR-ed together, so "DigitalSignature,
    /// KeyEncipherment" yields a value with both bits set.
    /// </summary>
    public static KeyUsageFlags ParseKeyUsage(string raw)
        => Enum.TryParse<KeyUsageFlags>(raw, ignoreCase: true, out var f)
            ? f
            : throw new ArgumentException($"Invalid key usage '{raw}'. Combine flags with comma + space: e.g. 'DigitalSignature, KeyEncipherment'.");

    public static ApiKeyScope ParseApiKeyScope(string raw)
        => Enum.TryParse<ApiKeyScope>(raw, ignoreCase: true, out var s)
            ? s
            : throw new ArgumentException($"Invalid scope '{raw}'. Use one of: ReadOnly, Enroll.");
}
