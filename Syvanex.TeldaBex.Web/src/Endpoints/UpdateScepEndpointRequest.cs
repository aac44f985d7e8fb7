/*
 * Holds the body for partly updating a device-enrollment endpoint. Every property is nullable, so
 * a field that the JSON body leaves out binds as null and can be told apart from a value that was
 * sent.
 */
namespace Syvanex.TeldaBex.Web.Endpoints;

internal sealed record UpdateScepEndpointRequest
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public Guid? TemplateId { get; init; }
    public Guid? IssuingCaId { get; init; }
    /// <summary>
    /// Challenge and token settings stay as raw strings and numbers here; nothing in this record
    /// checks the mode text or that the counts and minutes are positive.
    /// </summary>
    public string? ChallengeMode { get; init; }
    public string? StaticPassword { get; init; }
    public int? TokenExpiryMinutes { get; init; }
    public int? MaxTokenUses { get; init; }
    public bool? EnforceApprovalRules { get; init; }
    public bool? IsEnabled { get; init; }
    public string? DynamicChallengeUsername { get; init; }
    public string? DynamicChallengePassword { get; init; }
    public bool? DynamicChallengeNdesFormat { get; init; }
    public string? AdProvisioningMode { get; init; }
    public Guid? ProvisioningAdDomainId { get; init; }
    public string? ProvisioningOuDn { get; init; }
    public string? ProvisioningGroupDn { get; init; }
    public bool? RequireGroupMembership { get; init; }
    public bool? CleanUpProvisionedObjects { get; init; }
    public string? ProvisioningNamePrefix { get; init; }
    public int? ProvisioningMaxObjects { get; init; }
    public bool? AllowCertRenewal { get; init; }
}
