/*
 * Carries the fields for creating a SCEP endpoint as an immutable record whose properties are set
 * only at initialization. Required text fields start empty rather than null, and nullable members
 * stay null when a value is left out, so consumers can tell an omitted value from an explicit one.
 */
using Microsoft.AspNetCore.Mvc;

namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record CreateScepEndpointRequest
{
    public string Slug { get; init; } = "";
    public string Name { get; init; } = "";
    public string? Description { get; init; }
    public Guid TemplateId { get; init; }
    public Guid? IssuingCaId { get; init; }
    /// <summary>
    /// Defaults to "Otp", but being nullable, an explicit null replaces that default.
    /// </summary>
    public string? ChallengeMode { get; init; } = "Otp";
    public string? StaticPassword { get; init; }
    public int? TokenExpiryMinutes { get; init; }
    public int? MaxTokenUses { get; init; }
    public bool EnforceApprovalRules { get; init; }
    public bool IsEnabled { get; init; } = true;

    // DYNAMIC mode credentials
    public string? DynamicChallengeUsername { get; init; }
    public string? DynamicChallengePassword { get; init; }
    /// <summary>
    /// Nullable, so a value left out stays distinct from false.
    /// </summary>
    public bool? DynamicChallengeNdesFormat { get; init; }

    // AD provisioning
    public string? AdProvisioningMode { get; init; }
    public Guid? ProvisioningAdDomainId { get; init; }
    public string? ProvisioningOuDn { get; init; }
    public string? ProvisioningGroupDn { get; init; }
    public bool? RequireGroupMembership { get; init; }
    public bool? CleanUpProvisionedObjects { get; init; }
    public string? ProvisioningNamePrefix { get; init; }
    public int? ProvisioningMaxObjects { get; init; }

    // Certificate renewal
    public bool? AllowCertRenewal { get; init; }
}
