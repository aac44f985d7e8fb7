using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for creating a new deployment target.
/// </summary>
/// <param name="PublicCertificateId">Optional public certificate identifier.</param>
/// <param name="IssuedCertificateId">Optional issued certificate identifier.</param>
/// <param name="Name">Friendly name for the target.</param>
/// <param name="Type">Target type key.</param>
/// <param name="ConfigJson">JSON configuration payload for the target type.</param>
/// <param name="IsEnabled">Indicates whether the target is enabled.</param>
/// <param name="RemoveOldCertFromStore">Whether to remove the previous certificate from the store after deployment.</param>
/// <param name="CredentialId">Optional credential identifier.</param>
/// <param name="Schedule">Optional schedule definition for scheduled runs.</param>
/// <param name="LastDiscoveryJson">Optional cached discovery JSON captured at creation.</param>
internal sealed record CreateDeploymentTargetRequest(
    Guid? PublicCertificateId,
    Guid? IssuedCertificateId,
    string Name,
    string Type,
    string ConfigJson,
    bool? IsEnabled,
    bool? RemoveOldCertFromStore,
    Guid? CredentialId = null,
    DeploymentScheduleRequest? Schedule = null,
    string? LastDiscoveryJson = null);
