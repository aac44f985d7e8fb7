using System.Text.Json.Serialization;

namespace Syvanex.TeldaBex.Web.Endpoints;

/// <summary>
/// Request payload for updating an existing deployment target.
/// </summary>
/// <param name="Name">Friendly name for the target.</param>
/// <param name="ConfigJson">JSON configuration payload for the target type.</param>
/// <param name="IsEnabled">Indicates whether the target is enabled.</param>
/// <param name="RemoveOldCertFromStore">Whether to remove the previous certificate from the store after deployment.</param>
/// <param name="PublicCertificateId">Optional public certificate identifier.</param>
/// <param name="IssuedCertificateId">Optional issued certificate identifier.</param>
/// <param name="CredentialId">Optional credential identifier.</param>
/// <param name="Schedule">Optional schedule definition for scheduled runs.</param>
/// <param name="ClearCredentialId">True to explicitly clear credential association.</param>
/// <param name="LastDiscoveryJson">Optional cached discovery JSON update.</param>
internal sealed record UpdateDeploymentTargetRequest(
    string Name,
    string ConfigJson,
    bool? IsEnabled,
    bool? RemoveOldCertFromStore,
    Guid? PublicCertificateId,
    Guid? IssuedCertificateId,
    Guid? CredentialId = null,
    bool? ClearCredentialId = null,
    DeploymentScheduleRequest? Schedule = null,
    string? LastDiscoveryJson = null);
