/*
 * Request shapes for ordering a public certificate, updating its renewal settings and exporting a
 * PFX with an optional password.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record CreatePublicCertRequest(
    string CommonName,
    string[] AdditionalDomains,
    Guid AcmeAccountId,
    string ChallengeType,
    string KeyAlgorithm,
    int? RenewalTriggerDays,
    Guid? DnsProviderId);

internal sealed record ExportPfxRequest(string? Password);

/// <summary>
/// Unlike creation, the renewal trigger here is required and only the DNS provider may be null.
/// </summary>
internal sealed record UpdatePublicCertSettingsRequest(Guid? DnsProviderId, int RenewalTriggerDays);
